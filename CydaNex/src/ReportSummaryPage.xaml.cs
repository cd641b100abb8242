using System;
using System.Linq;
using CydaNex.Helpers;
using CydaNex.Resources;
using CydaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex
{
    /// <summary>
    /// Report details before the PDF report of the selected measurements is emailed: site name
    /// (the session name of the measurements page), operator name (kept in the settings for the
    /// next report) and a comment.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportSummaryPage : ContentPage
    {
        public ReportSummaryPage()
        {
            InitializeComponent();
            var measurementsPage = App.GeneralNavigation?.Navigation.NavigationStack.OfType<MeasurementsPage>().LastOrDefault();
            SiteNameEntry.Text = (measurementsPage?.BindingContext as MeasurementsViewModel)?.SessionName;
            OperatorEntry.Text = Settings.SettingsOperatorName;
        }

        async void OnEmailClicked(object sender, EventArgs e)
        {
            Settings.SettingsOperatorName = OperatorEntry.Text ?? string.Empty;

            EmailButton.IsEnabled = false;
            ResultInfo result = await Email.ComposeReportEmail(SiteNameEntry.Text ?? string.Empty, CommentEntry.Text ?? string.Empty);
            EmailButton.IsEnabled = true;
            if (result.Bool)
            {
                await Navigation.PopAsync();
            }
            else
            {
                await DisplayAlert(result.Title ?? AppResources.Error, result.Message ?? AppResources.EmailError, AppResources.OK);
            }
        }
    }
}
