using CydaNex.ViewModels.SurveyMode;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages.SurveyMode
{
    /// <summary>
    /// The unit waits for the user to confirm the measurement's position; the page closes through
    /// the view model's ConfirmLocationAction.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyModeMapPage : ContentPage
    {
        readonly SurveyModeMapViewModel viewModel;

        public SurveyModeMapPage(SurveyModeMapViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = this.viewModel = viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await viewModel.OnAppearing();
        }

        /// <summary>
        /// The unit waits for an answer, so the page only closes by Confirm.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
