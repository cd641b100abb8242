// Stand-in for the DataGate server's storage: surveys with their measurements and recordings, kept
// in memory and under <DataDir>/surveys/<id>/ (survey.json + recordings/<timestamp>.<ext>), and
// read back from there when the server starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANLAVIO.DataCore.Resources.PelsaDex;
using System.Text.Json;

namespace WebServices
{
    public class StoredSurvey
    {
        public int SurveyId { get; set; }

        public string Name { get; set; }

        public string DeviceSerial { get; set; }

        public string Notes { get; set; }

        public string Username { get; set; }

        public int AccountId { get; set; }

        public DateTimeOffset Created { get; set; }

        public List<MeasurementValue> Measurements { get; set; } = new List<MeasurementValue>();

        public List<StoredRecording> Recordings { get; set; } = new List<StoredRecording>();
    }

    public class StoredRecording
    {
        public long Timestamp { get; set; }

        public string FileName { get; set; }

        public string ContentType { get; set; }

        public long Size { get; set; }
    }

    public class DataGateStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };

        private readonly object _lock = new object();
        private readonly Dictionary<int, StoredSurvey> _surveys = new Dictionary<int, StoredSurvey>();
        private readonly string _folder;

        public DataGateStore(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(folder, "survey.json", SearchOption.AllDirectories))
            {
                StoredSurvey survey = JsonSerializer.Deserialize<StoredSurvey>(File.ReadAllText(file), JsonOptions);
                _surveys[survey.SurveyId] = survey;
            }
        }

        public StoredSurvey CreateSurvey(string name, string deviceSerial, string notes, string username, int accountId)
        {
            lock (_lock)
            {
                var survey = new StoredSurvey
                {
                    SurveyId = _surveys.Count == 0 ? 1 : _surveys.Keys.Max() + 1,
                    Name = name,
                    DeviceSerial = deviceSerial,
                    Notes = notes,
                    Username = username,
                    AccountId = accountId,
                    Created = DateTimeOffset.UtcNow
                };
                _surveys[survey.SurveyId] = survey;
                Save(survey);
                return Copy(survey);
            }
        }

        /// <summary>A copy of the survey, or null.</summary>
        public StoredSurvey Find(int surveyId)
        {
            lock (_lock)
            {
                return _surveys.TryGetValue(surveyId, out StoredSurvey survey) ? Copy(survey) : null;
            }
        }

        public List<StoredSurvey> All()
        {
            lock (_lock)
            {
                return _surveys.Values.OrderBy(s => s.SurveyId).Select(Copy).ToList();
            }
        }

        /// <summary>Adds the measurements; one sent again for the same time replaces the stored one.</summary>
        public int AddMeasurements(int surveyId, IReadOnlyList<MeasurementValue> measurements)
        {
            lock (_lock)
            {
                StoredSurvey survey = _surveys[surveyId];
                foreach (MeasurementValue measurement in measurements)
                {
                    survey.Measurements.RemoveAll(m => m.TimeUTC == measurement.TimeUTC);
                    survey.Measurements.Add(measurement);
                }
                survey.Measurements.Sort((a, b) => a.TimeUTC.CompareTo(b.TimeUTC));
                Save(survey);
                return measurements.Count;
            }
        }

        /// <summary>Stores the recording's bytes; one sent again for the same timestamp replaces it.</summary>
        public StoredRecording AddRecording(int surveyId, long timestamp, string originalName, string contentType, byte[] bytes)
        {
            lock (_lock)
            {
                StoredSurvey survey = _surveys[surveyId];
                string extension = Path.GetExtension(originalName ?? "").ToLowerInvariant();
                if (extension.Length < 2 || extension.Length > 6 || !extension.Skip(1).All(char.IsLetterOrDigit))
                {
                    extension = ".wav";
                }
                var recording = new StoredRecording
                {
                    Timestamp = timestamp,
                    FileName = timestamp + extension,
                    ContentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType,
                    Size = bytes.Length
                };

                StoredRecording old = survey.Recordings.FirstOrDefault(r => r.Timestamp == timestamp);
                if (old != null)
                {
                    File.Delete(RecordingPath(surveyId, old));
                    survey.Recordings.Remove(old);
                }
                string path = RecordingPath(surveyId, recording);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, bytes);
                survey.Recordings.Add(recording);
                Save(survey);
                return recording;
            }
        }

        public string RecordingPath(int surveyId, StoredRecording recording)
        {
            return Path.Combine(_folder, surveyId.ToString(), "recordings", recording.FileName);
        }

        private void Save(StoredSurvey survey)
        {
            string folder = Path.Combine(_folder, survey.SurveyId.ToString());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "survey.json");
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(survey, JsonOptions));
            File.Move(file + ".tmp", file, overwrite: true);
        }

        private static StoredSurvey Copy(StoredSurvey survey)
        {
            return JsonSerializer.Deserialize<StoredSurvey>(JsonSerializer.Serialize(survey, JsonOptions), JsonOptions);
        }
    }
}
