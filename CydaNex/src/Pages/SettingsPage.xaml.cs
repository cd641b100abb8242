/*
 * SettingsViewModel loads when the page appears and is told when the page leaves. The mobile-data
 * upload switch reaches the view model through the Toggled handler.
 */
using CydaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages
{
    /// <summary>
    /// Permissions, DataGate server, upload by mobile data, and the app's version.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        readonly SettingsViewModel viewModel;

        public SettingsPage()
        {
            InitializeComponent();
            BindingContext = viewModel = new SettingsViewModel();
        }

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

        void OnUploadByDataToggled(object sender, ToggledEventArgs e)
        {
            // Toggled also fires when the switch is set from code, so only a value that differs
            // from UploadByData is passed on. Without this check, the view model's own updates
            // would run the command again.
            if (e.Value != viewModel.UploadByData)
            {
                viewModel.UploadByDataTapped.Execute(e.Value);
            }
        }
    }
}
