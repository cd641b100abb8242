using System.Collections.Generic;

namespace CydaNex.Models
{
    /// <summary>
    /// The stored measurements of one survey, with the survey's date as its title (also the group
    /// header of a grouped list).
    /// </summary>
    public class SurveyMeasurementsList : List<MeasurementListItem>
    {
        public const string DATE_FORMAT = "dd/MM/yyyy HH:mm";

        public SurveyMeasurementsList(string title, List<MeasurementListItem> items) : base(items)
        {
            Title = title;
        }

        public string Title { get; }
    }
}
