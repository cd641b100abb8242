/*
 * On each appearance, the page reads stored measurements from PelsadexDatabase, either all of them
 * or only those for SurveyModeHelper.SurveyId, and builds one list section per SurveyId.
 */
using System.Collections.Generic;
using System.Linq;
using CydaNex.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages.SurveyMode
{
    /// <summary>
    /// The survey measurements stored on the phone, grouped by survey under the survey's date:
    /// all stored surveys, or only the latest survey's measurements.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyModeDataPage : ContentPage
    {
        readonly bool showAllSurveys;

        public SurveyModeDataPage(bool showAllSurveys)
        {
            InitializeComponent();
            this.showAllSurveys = showAllSurveys;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            var database = PelsadexDatabase.Instance;
            List<Measurement> rows = showAllSurveys
                ? await database.GetAllMeasurementsAsync()
                : await database.GetSurveyMeasurementsAsync(SurveyModeHelper.SurveyId);

            // Each section's title is the earliest TimeUTC of its survey, formatted with
            // DATE_FORMAT, and its rows are sorted by TimeUTC. Min_m is shown as the level, and a
            // non-zero FileSize marks a recording. For example, survey 3 with TimeUTC 500 and 200
            // gives one section titled from 200, listing 200 then 500.
            var surveys = rows
                .GroupBy(x => x.SurveyId)
                .Select(survey => new SurveyMeasurementsList(
                    Utility.UnixTimestampToString(survey.Min(x => x.TimeUTC), SurveyMeasurementsList.DATE_FORMAT, true),
                    survey.OrderBy(x => x.TimeUTC)
                        .Select(x => new MeasurementListItem(x.ID, x.SurveyId, x.LocationAddress, x.Min_m, x.LeakState, x.FileSize != 0))
                        .ToList()))
                .ToList();

            SurveysList.ItemsSource = surveys;
            // An empty result shows the empty label instead of the list.
            EmptyLabel.IsVisible = surveys.Count == 0;
            SurveysList.IsVisible = surveys.Count != 0;
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Rows only display data, so the selection is cleared at once.
            SurveysList.SelectedItem = null;
        }
    }
}
