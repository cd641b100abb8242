/*
 * Holds one recorded measurement: level bytes, filter frequencies, gain, a UTC time as a uint,
 * coordinates and address, the audio file's name and size, and selection, download and flag
 * states. FileDuration derives the playback length from FileSize.
 */
using System;
using Plugin.Geolocator.Abstractions;

namespace CydaNex.Models
{
    public class AudioMeasurement
    {
        /// <summary>
        /// Used only by FileDuration.
        /// </summary>
        private const int AUDIO_SAMPLE_RATE = 44117;
        private const int AUDIO_BYTES_PER_SAMPLE = 2;

        public int Index { get; set; }
        public byte Min_m { get; set; }
        public byte Max_m { get; set; }
        public byte Mean_m { get; set; }
        public ushort Hp_freq { get; set; }
        public ushort Lp_freq { get; set; }
        public byte Gain_m { get; set; }
        public uint TimeUTC { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public Address Address { get; set; }
        public string LocationAddress { get; set; }
        public uint FileSize { get; set; }
        public string FileName { get; set; }
        public bool Selected { get; set; }
        public bool SelectedForDownload { get; set; }
        public bool Flag { get; set; }
        public string Comment { get; set; }
        public int SiteID { get; set; }
        public bool FileDownloaded { get; set; }
        
        public TimeSpan FileDuration
        {
            get
            {
                // A FileSize of 0 returns TimeSpan.Zero without doing the arithmetic.
                if (FileSize == 0)
                    return TimeSpan.Zero;

                // Integer arithmetic: FileSize * 2 is divided by the rate in uint before it
                // reaches the double, so whole seconds only, e.g. 88234 * 2 / 44117 = 4. The
                // product wraps past uint range for sizes over about 2.1e9.
                double fileDuration = FileSize
                                   * AUDIO_BYTES_PER_SAMPLE
                                  / AUDIO_SAMPLE_RATE;

                // Whole seconds only; for example, a FileSize of 44117 yields 2 seconds.
                return TimeSpan.FromSeconds(fileDuration);
            }
        }

    }
}
