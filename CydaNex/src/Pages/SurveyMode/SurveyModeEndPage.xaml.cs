/*
 * This is the summary after a survey. The count is read from SurveyModeHelper.NewMeasurementCount
 * once, at construction. View data opens the latest survey's measurements, and both Back and Done
 * return to the survey start page.
 */
using System;
using System.Threading.Tasks;
using CydaNex.Resources;
using CydaNex.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages.SurveyMode
{
    /// <summary>
    /// After a survey: how many measurements were stored, their list, and back to the survey
    /// start page (where the upload is offered).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyModeEndPage : ContentPage
    {
        public SurveyModeEndPage()
        {
            InitializeComponent();
            CountLabel.Text = string.Format(AppResources.SurveyModeEndMeasurementCount, SurveyModeHelper.NewMeasurementCount);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the default pop; the navigation back is queued on the main
            // thread instead.
            Device.BeginInvokeOnMainThread(async () => await GoToStartPage());
            return true;
        }

        async void OnViewDataClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SurveyModeDataPage(false));
        }

        async void OnDoneClicked(object sender, EventArgs e)
        {
            await GoToStartPage();
        }

        static async Task GoToStartPage()
        {
            // When NavigateBackTo reports false, the stack is popped to the root page, so the user
            // still leaves the survey pages.
            if (!await new NavigationService().NavigateBackTo<SurveyModeStartPage>())
            {
                await App.GeneralNavigation.PopToRootAsync();
            }
        }
    }
}
