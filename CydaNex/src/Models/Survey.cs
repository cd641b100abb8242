using System.Collections.Generic;
using System.Linq;

namespace CydaNex.Models
{
    /// <summary>
    /// A survey as sent to DataGate: its details and the measurements it holds. SurveyId is 0
    /// until the server has created it.
    /// </summary>
    public class Survey
    {
        public Survey(IEnumerable<AudioMeasurement> measurements)
        {
            Measurements = measurements.ToList();
        }

        public int SurveyId { get; set; }
        public string Name { get; set; }
        public string PelsaDexSerial { get; set; }
        public string Notes { get; set; }
        public IReadOnlyList<AudioMeasurement> Measurements { get; }
    }
}
