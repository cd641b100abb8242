using CydaNex.Resources;

namespace CydaNex.Models
{
    /// <summary>
    /// A list row for one stored survey measurement.
    /// </summary>
    public class MeasurementListItem
    {
        public MeasurementListItem(int measurementId, int surveyId, string locationAddress, byte level, byte leakState, bool hasRecording = false)
        {
            MeasurementId = measurementId;
            SurveyId = surveyId;
            LocationAddress = locationAddress;
            Level = level;
            LeakState = leakState;
            HasRecording = hasRecording;
        }

        public int MeasurementId { get; }
        public int SurveyId { get; }
        public string LocationAddress { get; }
        public byte Level { get; }
        public byte LeakState { get; }
        public bool HasRecording { get; }

        /// <summary>
        /// The row's main line, e.g. "Level: 42, Leak state: 1, Recording".
        /// </summary>
        public string Description => $"{AppResources.Level}: {Level}, {AppResources.SurveyModeLeakState}: {LeakState}"
            + (HasRecording ? ", " + AppResources.SurveyModeRecording : string.Empty);
    }
}
