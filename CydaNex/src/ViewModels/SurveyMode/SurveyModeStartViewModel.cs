using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CydaNex.Bases;
using CydaNex.Pages.SurveyMode;
using Xamarin.Essentials;
using Xamarin.Forms;
using CydaNex.Services.Permissions;
using CydaNex.Resources;
using CydaNex.Models;
using System.Linq;
using System.Collections.Generic;

namespace CydaNex.ViewModels.SurveyMode
{
    /// <summary>
    /// Start screen: checks the connection and location permission, asks for the fitting type, and
    /// starts survey mode on the device.
    /// </summary>
    class SurveyModeStartViewModel : BindableObjectBase
    {
        /// <summary>
        /// Stops the DeviceListViewModel messages from being subscribed twice when start is pressed
        /// again.
        /// </summary>
        bool isSubscribed = false;
        bool isGoingToDevicesPage = false;
        NavigationPage navigationPage = null;

        private bool _isUploadBannerVisible;
        public bool IsUploadBannerVisible
        {
            get { return _isUploadBannerVisible; }
            private set { SetProperty(ref _isUploadBannerVisible, value); }
        }

        internal ICommand StartButtonCommand => new Command(OnStartButtonPressed);
        internal ICommand ViewDataCommand => new Command(async () => await App.GeneralNavigation.PushAsync(new SurveyModeDataPage(true)));
        internal ICommand UploadCommand => new Command(async () => await UploadData());

        internal async Task OnAppearing()
        {
            int count = await PelsadexDatabase.Instance.GetCount();
            IsUploadBannerVisible = count > 0;

            isGoingToDevicesPage = false;
            SurveyModeHelper.SetDeviceDisconnectionHandlers();

            // save the navigation page Navigation.PushAsync for some reason crashes sometimes
            navigationPage = App.GeneralNavigation;
        }

        internal void OnDisappearing()
        {
            // if user exits the survey mode within this view model, unsubscribe from the messaging center
            if (!isGoingToDevicesPage)
            {
                // These unsubscribes are skipped while the device list is open, so its connected
                // or not-connected message still reaches this page.
                MessagingCenter.Unsubscribe<DeviceListViewModel>(this, Events.DEVICE_NOT_CONNECTED);
                MessagingCenter.Unsubscribe<DeviceListViewModel>(this, Events.DEVICE_CONNECTED);
                isSubscribed = false;
            }
        }

        private async void OnStartButtonPressed()
        {
            if (await PelsaDex.IsBluetoothConnected() && PelsaDex.IsConnected)
            {
                await CheckLocationPermission();
            }
            else
            {
                if (!isSubscribed)
                {
                    isSubscribed = true;
                    MessagingCenter.Subscribe<DeviceListViewModel>(this, Events.DEVICE_CONNECTED, async (DeviceListViewModel page) =>
                    {
                        await CheckLocationPermission();
                    });
                    MessagingCenter.Subscribe<DeviceListViewModel>(this, Events.DEVICE_NOT_CONNECTED, async (DeviceListViewModel page) =>
                    {
                        await ShowConnectionWarning();
                    });
                }

                // setting this to true stops the messages from being unsubscribed when the device connection page opens
                // because this page becomes invisible
                isGoingToDevicesPage = true;
                // Uses the NavigationPage saved in OnAppearing rather than reading
                // App.GeneralNavigation again.
                await navigationPage.Navigation.PushAsync(new DeviceListPage());
            }
        }

        /// <summary>
        /// A helper method to see if always location permission has been asked and denied,
        /// and to ask permission again. Invokes <see cref="ShowWarningOrFilters"/> at the end.
        /// </summary>
        private async Task CheckLocationPermission()
        {
            // check always location permission
            PermissionState state = (PermissionState)(byte)Preferences.Get(Constants.LOC_ALWAYS_PERMISSION, (byte)PermissionState.None);

            // If LocationAlwaysRequested state is NOT present in SharedPreference, that means the initial request for always location permission was denied and should be asked again.
            if (!state.HasFlag(PermissionState.LocationAlwaysRequested))
            {
                bool accepted = await LibraryDialog.InfoDialogShow(navigationPage.CurrentPage, AppResources.Location, AppResources.LocationAlwaysMessage, AppResources.OK, AppResources.Cancel);
                if (accepted)
                {
                    // The flags returned by the permission request are merged into the stored
                    // state, so the check below sees a newly granted LocationAlwaysEnabled.
                    state |= await App.ValidatePermissionsAsync(false, false, true);
                }
            }

            // If permission has not been enabled, show informational pop up in survey mode
            if (!state.HasFlag(PermissionState.LocationAlwaysEnabled))
            {
                // This is information only: the survey still goes on without always-on location.
                await LibraryDialog.InfoDialogShowAsync(navigationPage.CurrentPage, AppResources.Location, AppResources.LocationAlwaysMessage);
            }

            await ShowWarningOrFilters();
        }

        /// <summary>
        /// To show <see cref="ShowFilterChoice"/> or <see cref="ShowConnectionWarning"/> depending on 
        /// value of <see cref="SurveyModeHelper.IsSurveyModeSupported"/>.
        /// </summary>
        private async Task ShowWarningOrFilters()
        {
            if (SurveyModeHelper.IsSurveyModeSupported)
            {
                await ShowFilterChoice();
            }
            else
            {
                await ShowConnectionWarning();
            }
        }

        /// <summary>
        /// A helper method to show pop up of <see cref="AppResources.SurveyModeConnectionWarning"/>.
        /// </summary>
        private async Task ShowConnectionWarning()
        {
            await navigationPage.DisplayAlert(AppResources.GenericDialogTitleInformation, AppResources.SurveyModeConnectionWarning, AppResources.OK);
        }

        /// <summary>
        /// A helper method to show pop up of AppResources.SurveyModeFittingTypeTitle
        /// </summary>
        private async Task ShowFilterChoice()
        {
            string metal = AppResources.SurveyModeFittingTypeMetal;
            string plastic = AppResources.SurveyModeFittingTypePlastic;
            string choice = await navigationPage.DisplayActionSheet(
                AppResources.SurveyModeFittingTypeTitle,
                AppResources.Cancel,
                null,
                new[] { metal, plastic });

            // A cancel or an outside tap gives a choice that matches neither, and then nothing
            // starts.
            if (metal.Equals(choice))
            {
                await StartSurveyMode((byte)CydaNex.Services.DiagService.FilterType.SURVEY_MODE_METAL_FILTERING);
            }
            else if (plastic.Equals(choice))
            {
                await StartSurveyMode((byte)CydaNex.Services.DiagService.FilterType.SURVEY_MODE_PLASTIC_FILTERING);
            }
        }

        private async Task StartSurveyMode(byte filterType)
        {
            // The progress page opens only if the device accepts survey mode.
            if (await Diag.SetModeOfOperation((byte)CydaNex.Services.DiagService.ModeOfOperation.SURVEY_MODE, filterType))
            {
                // Start progress page
                await navigationPage.PushAsync(new SurveyModeProgressPage());
            }
        }

        private async Task UploadData()
        {
            if (!SurveyModeHelper.IsDataUploadAllowed(true))
                return;

            // Get DATA ready to package
            var measurements = await PelsadexDatabase.Instance.GetAllMeasurementsAsync();

            // Organize measurements by survey
            var sortedSurveyList = new List<SurveyMeasurementsList>();
            // One group is made per SurveyId. Title dates come from the first measurement in each
            // group, in the order the database returned them.
            foreach (var surveyMeasurements in measurements.GroupBy(m => m.SurveyId, (m) => m))
            {
                // Put measurements into a ListView item
                var measurementsList = new List<MeasurementListItem>();
                foreach (var measurement in surveyMeasurements)
                {
                    measurementsList.Add(new MeasurementListItem(measurement.ID, measurement.SurveyId, null, 0, 0));
                }

                // Package the list of measurements together, and set it for a fancy header
                Measurement firstSurveyMeasurement = surveyMeasurements.First();
                sortedSurveyList.Add(new SurveyMeasurementsList(Utility.UnixTimestampToString(firstSurveyMeasurement.TimeUTC, SurveyMeasurementsList.DATE_FORMAT, true), measurementsList));
            }

            // Create new modal page
            SurveyModeUploadPage surveyModeUploadPage = new SurveyModeUploadPage(sortedSurveyList, false);
            await navigationPage.PushAsync(surveyModeUploadPage);

            // Runs once the upload page has been pushed, which is before any upload on it has
            // finished.
            int count = await PelsadexDatabase.Instance.GetCount();
            IsUploadBannerVisible = count > 0;
        }
    }
}
