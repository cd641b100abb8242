namespace CydaNex.Services
{
    /// <summary>
    /// Codes of the unit's survey-mode protocol that Diag forwards to the survey handler, and
    /// the modes and filters that Diag.SetModeOfOperation sends.
    /// </summary>
    public static class DiagService
    {
        /// <summary>The unit asks for the phone's position (0x09).</summary>
        public const byte REQUEST_GET_LOCATION = 0x09;
        /// <summary>A survey measurement is ready to be read (0x41, acknowledged by 0x42).</summary>
        public const byte REQUEST_SURVEY_DATA_READY = 0x41;
        /// <summary>The unit asks for the address bitmap (0x43, answered by 0xC3 packets).</summary>
        public const byte REQUEST_GET_LOCATION_BITMAP = 0x43;
        /// <summary>The unit reports its mode of operation (0xC0).</summary>
        public const byte RESPONSE_GET_MODE = 0xC0;

        public enum ModeOfOperation : byte
        {
            NORMAL_MODE = 0x00,
            SURVEY_MODE = 0x01,
        }

        public enum FilterType : byte
        {
            SURVEY_MODE_METAL_FILTERING = 0x01,
            SURVEY_MODE_PLASTIC_FILTERING = 0x02,
        }
    }
}
