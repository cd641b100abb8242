using SQLite;

namespace CydaNex.Models
{
    /// <summary>
    /// One survey-mode measurement, a row of the SQLite table that PelsadexDatabase keeps until
    /// the survey is uploaded.
    /// </summary>
    public class Measurement
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        /// <summary>
        /// The phone's own number for the survey the measurement was taken in.
        /// </summary>
        public int SurveyId { get; set; }
        /// <summary>
        /// The server's survey id once the survey was created there, -1 before.
        /// </summary>
        public int DataGateSurveyId { get; set; }
        public string PelsaDexSerial { get; set; }
        public byte Min_m { get; set; }
        public byte Max_m { get; set; }
        public byte Mean_m { get; set; }
        public byte Gain_m { get; set; }
        public ushort Hp_freq { get; set; }
        public ushort Lp_freq { get; set; }
        public uint TimeUTC { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string LocationAddress { get; set; }
        public uint FileSize { get; set; }
        public string FileName { get; set; }
        public byte LeakState { get; set; }
    }
}
