/*
 * The home screen is a function list bound to HomePageViewModel. The page passes on its appearing
 * and the App's disconnect notice, and sends each tapped option to OptionTappedCommand.
 */
using CydaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage
    {
        readonly HomePageViewModel viewModel;

        public HomePage()
        {
            InitializeComponent();
            BindingContext = viewModel = new HomePageViewModel();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await viewModel.OnAppearing();
        }

        /// <summary>
        /// Called by App when the unit disconnects while this page is showing.
        /// </summary>
        public void OnDeviceDisconnected()
        {
            viewModel.OnDeviceDisconnected();
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Clearing the selection before running the command keeps the tapped row from staying
            // highlighted.
            FunctionsList.SelectedItem = null;
            viewModel.OptionTappedCommand.Execute(e.Item);
        }
    }
}
