// Stand-in for the PelsaDex measuring unit: the JSON data file that describes the unit and its memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PelsaDexDevice
{
    public class DeviceData
    {
        public UnitData Device { get; set; } = new UnitData();
        public SurveyData Survey { get; set; } = new SurveyData();
        public List<MeasurementData> Measurements { get; set; } = new List<MeasurementData>();

        /// <summary>
        /// Reads the data file and the WAV files it names (paths relative to the data file).
        /// </summary>
        public static DeviceData Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            DeviceData data = JsonSerializer.Deserialize<DeviceData>(File.ReadAllText(path), options) ?? new DeviceData();
            string baseDir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (MeasurementData m in data.Measurements)
            {
                if (!string.IsNullOrEmpty(m.Recording))
                {
                    m.RecordingBytes = File.ReadAllBytes(Path.Combine(baseDir, m.Recording));
                    if (string.IsNullOrEmpty(m.FileName))
                    {
                        m.FileName = Path.GetFileName(m.Recording);
                    }
                }
            }
            return data;
        }
    }

    public class UnitData
    {
        public string Name { get; set; } = "PelsaDex 10042";
        /// <summary>Serial number; when absent, the last 5 characters of Name.</summary>
        public int? Serial { get; set; }
        public int TypeMajor { get; set; } = 150;
        public int TypeMinor { get; set; } = 1;
        public int FirmwareMajor { get; set; } = 1;
        public int FirmwareMinor { get; set; } = 12;
        public uint BatteryMilliVolts { get; set; } = 3900;
        public uint ChargerMilliVolts { get; set; }
        public double BatteryPercent { get; set; } = 87;
        /// <summary>Seconds the unit clock is ahead of the local time (negative: behind).</summary>
        public long ClockOffsetSeconds { get; set; }
        /// <summary>Bytes per second at which the unit sends a recording, as over its radio (0: at once).</summary>
        public int FileBytesPerSecond { get; set; }

        public int SerialNumber
        {
            get
            {
                if (Serial.HasValue)
                {
                    return Serial.Value;
                }
                string name = Name ?? string.Empty;
                return int.TryParse(name.Length >= 5 ? name.Substring(name.Length - 5) : name, out int serial) ? serial : 0;
            }
        }
    }

    public class SurveyData
    {
        /// <summary>Index the app sends with 0x17/0x0A for the current survey measurement (Diag.MeasurementType.AUDIO_MEASUREMENT).</summary>
        public int MeasurementIndex { get; set; } = 0xFFFF;
        /// <summary>Byte the app sends with 0x18 for the current survey recording (Diag.FileSelected.AUDIO_RECORDING).</summary>
        public int RecordingIndex { get; set; } = 0xFF;
        /// <summary>Mode value of DiagService.ModeOfOperation.NORMAL_MODE, sent by the 'normal' command.</summary>
        public int NormalMode { get; set; }
    }

    public class MeasurementData
    {
        public byte Min { get; set; }
        public byte Max { get; set; }
        public byte Mean { get; set; }
        public ushort HpHz { get; set; }
        public ushort LpHz { get; set; }
        public byte Gain { get; set; }
        /// <summary>Local wall-clock time of the measurement, e.g. "2025-06-02T09:14:05".</summary>
        public DateTime Time { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Address { get; set; }
        /// <summary>Leak state sent with the survey data-ready request.</summary>
        public byte LeakState { get; set; }
        /// <summary>Name the unit reports for the recording; default: the file name of Recording.</summary>
        public string FileName { get; set; }
        /// <summary>WAV file path relative to the data file; absent: no recording.</summary>
        public string Recording { get; set; }
        /// <summary>Size the unit reports for the recording; default: the length of the WAV file.</summary>
        public uint? FileSize { get; set; }

        internal byte[] RecordingBytes { get; set; }

        /// <summary>Seconds since 1970-01-01 00:00 local wall-clock, as the unit counts time.</summary>
        public uint LocalSeconds => (uint)(Time - new DateTime(1970, 1, 1)).TotalSeconds;
    }
}
