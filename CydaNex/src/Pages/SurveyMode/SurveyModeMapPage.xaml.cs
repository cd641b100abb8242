using System;
using CydaNex.Resources;
using CydaNex.ViewModels.SurveyMode;
using fivenine.UnifiedMaps;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages.SurveyMode
{
    /// <summary>
    /// The unit waits for the user to confirm the measurement's position: the map opens on the
    /// phone's position, and Confirm hands the spot under the "x" marker to the view model.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyModeMapPage : ContentPage
    {
        readonly SurveyModeMapViewModel viewModel;
        private Position currentPosition;

        public SurveyModeMapPage(SurveyModeMapViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = this.viewModel = viewModel;
            map.MapType = MapType.Hybrid;
            Device.BeginInvokeOnMainThread(CentreOnPhone);
        }

        private async void CentreOnPhone()
        {
            LibraryDialog.LoadingDialogShow(AppResources.Location, AppResources.RetPos);
            var position = (await Diag.GetCurrentPosition()).Item1;
            LibraryDialog.DismissLoadingDialog();
            currentPosition = new Position(position.Latitude, position.Longitude);
            map.VisibleRegion = new MapRegion(currentPosition, 0.0018, 0.0018);
        }

        private async void OnConfirmClicked(object sender, EventArgs e)
        {
            // The visible region's centre is the spot under the "x" marker.
            Position position = map.VisibleRegion?.Center ?? currentPosition;
            LibraryDialog.LoadingDialogShow(AppResources.Location, AppResources.SetNewPos);
            await viewModel.Confirm(new Plugin.Geolocator.Abstractions.Position(position.Latitude, position.Longitude));
            LibraryDialog.DismissLoadingDialog();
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
