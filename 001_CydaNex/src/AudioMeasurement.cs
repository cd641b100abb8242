using System;
using Plugin.Geolocator.Abstractions;

namespace CydaNex
{
    public class AudioMeasurement
    {
        /// <summary>
        /// Rate in samples per second used for the duration estimate.
        /// </summary>
        private const int AUDIO_SAMPLE_RATE = 44117;
        private const int AUDIO_BYTES_PER_SAMPLE = 2;

        public int index { get; set; }
        public byte min_m { get; set; }
        public byte max_m { get; set; }
        public byte mean_m { get; set; }
        public ushort hp_freq { get; set; }
        public ushort lp_freq { get; set; }
        public byte gain_m { get; set; }
        public uint timeUTC { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
        public Address address { get; set; }
        public string locationAddress { get; set; }
        public uint fileSize { get; set; }
        public string fileName { get; set; }
        public bool selected { get; set; }
        public bool selectedForDownload { get; set; }
        public bool flag { get; set; }
        public string comment { get; set; }
        public int siteID { get; set; }
        public bool fileDownloaded { get; set; }
        
        public TimeSpan FileDuration
        {
            get
            {
                // Zero size marks a measurement with no stored recording.
                if (fileSize == 0)
                    return TimeSpan.Zero;

                // Integer arithmetic: fileSize * 2 is divided by the rate in uint before it
                // reaches the double, so whole seconds only, e.g. 88234 * 2 / 44117 = 4. The
                // product wraps past uint range for sizes over about 2.1e9.
                double fileDuration = fileSize
                                   * AUDIO_BYTES_PER_SAMPLE
                                  / AUDIO_SAMPLE_RATE;

                return TimeSpan.FromSeconds(fileDuration);
            }
        }

    }
}
