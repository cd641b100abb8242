/*
 * The survey start screen is backed by SurveyModeStartViewModel. The view model is told when the
 * page appears and when it leaves, and each of the three buttons runs one of its commands: start,
 * view data or upload.
 */
using System;
using CydaNex.ViewModels.SurveyMode;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages
{
    /// <summary>
    /// Survey mode's first page: start a survey, view stored data, upload stored surveys.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyModeStartPage : ContentPage
    {
        readonly SurveyModeStartViewModel viewModel;

        public SurveyModeStartPage()
        {
            InitializeComponent();
            BindingContext = viewModel = new SurveyModeStartViewModel();
        }

        /// <summary>
        /// This runs again each time the page returns to the top, for example after
        /// SurveyModeEndPage navigates back to it.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await viewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            viewModel.OnDisappearing();
        }

        void OnStartClicked(object sender, EventArgs e)
        {
            viewModel.StartButtonCommand.Execute(null);
        }

        void OnViewDataClicked(object sender, EventArgs e)
        {
            viewModel.ViewDataCommand.Execute(null);
        }

        void OnUploadClicked(object sender, EventArgs e)
        {
            viewModel.UploadCommand.Execute(null);
        }
    }
}
