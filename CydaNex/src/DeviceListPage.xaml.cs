/*
 * Shows a device list whose logic lives in DeviceListViewModel. The page hands its list control to
 * the view model, passes on its appearing and disappearing, and sends each tapped item to
 * SelectCommand.
 */
using CydaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceListPage : ContentPage
    {
        readonly DeviceListViewModel viewModel;

        public DeviceListPage()
        {
            InitializeComponent();
            BindingContext = viewModel = new DeviceListViewModel(DevicesList);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.OnAppearing();
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            // As an async void override, this returns to Forms at the first await, so the page can
            // finish closing before the view model's work ends.
            await viewModel.OnDisappearing();
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            viewModel.SelectCommand.Execute(e.Item);
        }
    }
}
