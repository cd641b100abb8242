using System;
using CydaNex.ViewModels.SurveyMode;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages.SurveyMode
{
    /// <summary>
    /// Shows what the running survey is doing; the survey starts with this page and ends with its
    /// End button or when the unit leaves survey mode.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyModeProgressPage : ContentPage
    {
        readonly SurveyModeProgressViewModel viewModel;

        public SurveyModeProgressPage()
        {
            InitializeComponent();
            SurveyModeHelper.BeginSurvey();
            BindingContext = viewModel = new SurveyModeProgressViewModel();
        }

        /// <summary>
        /// Back is blocked while the survey runs: it ends with the End button.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return SurveyModeHelper.IsInProgress || base.OnBackButtonPressed();
        }

        void OnEndClicked(object sender, EventArgs e)
        {
            viewModel.EndButtonCommand.Execute(null);
        }
    }
}
