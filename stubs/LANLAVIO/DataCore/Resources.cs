// Stand-in for the maker's DataCore resource types (LANLAVIO.DataCore.Resources.*): the JSON
// bodies sent to and received from the DataGate (camelCase on the wire).
using System;

namespace LANLAVIO.DataCore.Resources.Status
{
    public class ServerStatus
    {
        public string Version { get; set; }
    }
}

namespace LANLAVIO.DataCore.Resources.Authentication
{
    public class LoginRequest
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }

    public class SecurityToken
    {
        public string Token { get; set; }

        public DateTimeOffset Expiry { get; set; }

        public int? AccountId { get; set; }
    }
}

namespace LANLAVIO.DataCore.Resources.PelsaDex
{
    public class SurveyCreation
    {
        public string Name { get; set; }

        public string DeviceSerial { get; set; }

        public string Notes { get; set; }
    }

    public class SurveyCreationResult
    {
        public int SurveyId { get; set; }
    }

    public class MeasurementValue
    {
        public DateTime TimeUTC { get; set; }

        public int Min { get; set; }

        public int Max { get; set; }

        public int Mean { get; set; }

        public int Gain { get; set; }

        public uint HpFrequency { get; set; }

        public uint LpFrequency { get; set; }

        public double Longitude { get; set; }

        public double Latitude { get; set; }

        public string Address { get; set; }

        public bool HasRecording { get; set; }

        public string Comment { get; set; }
    }

    /// <summary>Server's answer to a measurements upload: how many it now holds from this call.</summary>
    public class MeasurementValuesResult
    {
        public int SurveyId { get; set; }

        public int Count { get; set; }
    }

    /// <summary>Server's answer to a recording upload.</summary>
    public class RecordingResult
    {
        public int SurveyId { get; set; }

        public long Timestamp { get; set; }

        public long Size { get; set; }
    }
}
