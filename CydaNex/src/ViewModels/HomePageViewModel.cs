using CydaNex.Models;
using CydaNex.Pages;
using LANLAVIO.TIO;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Messaging;
using SQLite;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace CydaNex.ViewModels
{
    class HomePageViewModel : Bases.BindableObjectBase
    {
        private const string STORAGE_FOLDER    = "PelsaDex";
        private const string RECORDINGS_FOLDER = "Recordings";

        HomePageFunctions surveyModeFunction;
        HomePageFunctions measurementsFunction;
        HomePageFunctions connectFunction;
        HomePageFunctions deviceInfoFunction;
        HomePageFunctions appSettingsFunction;

        ExternalDevice connectedDevice;

        bool isConnected;

        Xamarin.Forms.NavigationPage navigation;

        bool storagePermission;
        bool locationAvailable;

        bool isNotFirstRun;

        public ICommand OptionTappedCommand
        {
            get { return new Command(OnOptionTapped); }
        }

        public ObservableCollection<HomePageFunctions> HomePageItems { get; private set; }

        #region Constructor
       /// <summary>
       /// Constructor      /// 
       /// </summary>

        public HomePageViewModel()
        {
            connectedDevice = null;
            HomePageItems = new ObservableCollection<HomePageFunctions>();

            CreateFunctions();
        }
        #endregion

        /// <summary>
        /// Called when the home page window appears on the screen.    /// 
        /// </summary>
        public async Task OnAppearing()
        {
            // Obtain a reference to the current page.
            navigation = App.GeneralNavigation;
            
            // Check for a valid Bluetooth Serial (Classic) connection and configure as required.
            #region Bluetooth_Classic

            // Determine if there is no connection already established.                    
            if (!TioManager.IsConnected)
            {
                // Configure Xamarin.Forms iOS Bluetooth.
                if (!TioManager.InitialiseBluetooth())
                {
                    // Initialise Bluetooth Classic communications.
                    BluetoothClassic.Init();
                }
            }
            #endregion

            // Ensure external device disconnection is handled correctly.
            #region Bluetooth

            // Define a handler to be called in the event of a Bluetooth peripheral disconnection.
            ExternalDevice.OnDisconnect = OnDeviceDisconnected;
            
            // Define the handlers to be called in the event of Bluetooth Classic peripheral disconnection.
            ExternalDevice.SetDisconnectionHandlers(BtClassicDisconnectHandler, () => OnDeviceDisconnected());
            #endregion

            // Determine if there is a previously connected device with which to establish a connection.          
            connectedDevice = ExternalDevice.GetLastDevice();
            
            UpdateFunctionsList();

            // Everything after this point runs once per view model: permissions, folder setup, the
            // privacy-policy check and the crash-report prompt. Later appearances only refresh the
            // menu.
            if (isNotFirstRun)
                return;

            // Set before the awaits below, so a second OnAppearing that arrives while permissions
            // are still pending returns early and does not prompt again.
            isNotFirstRun = true;

            // Location is requested before storage, and each request is awaited, so the two
            // permission dialogs never overlap.
            await GetLocationPermission();
            await GetStoragePermission();

            App.Instance.CheckPrivacyPolicy();

            // Assess if a crash report is available and notify the user if so. 
            Task.Factory.StartNew(() => {
                // The flag is read on a worker task, while the alert must be shown on the main
                // thread. The flag is cleared whether the user sends the report or skips it, so
                // the prompt appears at most once per crash.
                if (Helpers.Settings.CrashReport)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Determine if the crash report is to be sent.
                        if (await navigation.CurrentPage.DisplayAlert(Resources.AppResources.UnexpectedError, Resources.AppResources.UnexpectedErrorMess, Resources.AppResources.UnexpectedErrorSend, Resources.AppResources.Skip))
                        {
                            // This does nothing unless storage permission was granted above and
                            // the crash folder exists.
                            SendCrashEmail();
                        }

                        // Reset the crash report key.
                        Helpers.Settings.CrashReport = false;
                    });
                }
            });
        }

        #region Permissions_Methods
        /// <summary>
        /// Get the Location permission.      /// 
        /// </summary>
        async Task<bool> GetLocationPermission()
        {
            Services.Permissions.PermissionState permStatus = await App.ValidatePermissionsAsync(false, true);

            if (permStatus.HasFlag(Services.Permissions.PermissionState.LocationEnabled))
            {
                GetPositionStatus();
                return true;
            }
            else
            {
                LibraryDialog.InfoDialogShow(navigation.CurrentPage, Resources.AppResources.Location, Resources.AppResources.LocationEnableString);
                return false;
            }
        }

        /// <summary>
        /// Get the storage permission.      /// 
        /// </summary>
        async Task<bool> GetStoragePermission()
        {
            Services.Permissions.PermissionState permStatus = await App.ValidatePermissionsAsync(true, false);

            storagePermission = permStatus.HasFlag(Services.Permissions.PermissionState.StorageEnabled);

            if (storagePermission)
            {
                CheckFileSystem();
                return true;
            }
            else
            {
                LibraryDialog.InfoDialogShow(navigation.CurrentPage, Resources.AppResources.Storage, Resources.AppResources.StorageEnableString);
                return false;
            }
        }
        #endregion

        #region Home_Screen_Functions_Methods

        /// <summary>
        /// Create the all the Home page functions       /// 
        /// </summary>
        void CreateFunctions()
        {
            // Configure the route to survey mode. 
            surveyModeFunction = new HomePageFunctions(Resources.AppResources.SurveyModeLabel, async () => 
            {
                await navigation.PushAsync(new SurveyModeStartPage()); 
            }, true);

            // Configure the route to measurements. 
            measurementsFunction = new HomePageFunctions(Resources.AppResources.GenericMeasurements, async () =>
            {
                await navigation.PushAsync(new MeasurementsPage(connectedDevice));
            }, false);

            // Configure the route to device connection. 
            connectFunction = new HomePageFunctions(Resources.AppResources.HomePageLabelConnect, async () =>
            {
                await navigation.PushAsync(new DeviceListPage());
            }, true);

            // Configure the route to device information. 
            deviceInfoFunction = new HomePageFunctions(Resources.AppResources.DeviceInfoTitle, async () =>
            {
                await navigation.PushAsync(new DeviceInfoPage(connectedDevice));
            }, true);

            // Configure the route to mobile device application settings. 
            appSettingsFunction = new HomePageFunctions(Resources.AppResources.HomePageLabelSettings, async () =>
            {
                await navigation.PushAsync(new SettingsPage()); 
            }, true);
        }

        /// <summary>
        /// Updates the Home page functional buttons. 
        /// </summary>
        async void UpdateFunctionsList()
        {
            // The first-run flag is read before the await, since OnAppearing sets it meanwhile.
            bool listBuilt = isNotFirstRun;

            // Ensure the update to function states tracks the device connection state.
            bool deviceIsConnected = (connectedDevice != null) ? await PelsaDex.IsBluetoothConnected() : false;

            // Cancel update if no changes.
            if (deviceIsConnected == isConnected && listBuilt)
                return;

            // This is async void, so the flag and the list are updated only after the Bluetooth
            // check completes, which may be after OnAppearing has moved on.
            isConnected = deviceIsConnected;

            // The list is cleared and rebuilt in full so the order stays survey mode,
            // measurements, connect or device info, then settings.
            HomePageItems.Clear();

            AddToList(HomePageItems, surveyModeFunction);

            // Measurements stays in the menu when no device is connected but is disabled.
            // OnOptionTapped ignores disabled items.
            measurementsFunction.IsEnabled = isConnected;
            AddToList(HomePageItems, measurementsFunction);

            // Device info and connect take the same position in the menu, and only one of them is
            // shown, depending on the connection state.
            if (isConnected)
                AddToList(HomePageItems, deviceInfoFunction);
            else
                AddToList(HomePageItems, connectFunction);

            AddToList(HomePageItems, appSettingsFunction);
        }
        #endregion

        /// <summary>
        /// Adds an option to the list if it is not already present. 
        /// </summary>
        void AddToList(ObservableCollection<HomePageFunctions> list, HomePageFunctions function)
        {
            // Items are matched by header text, so two functions with the same header would be
            // treated as duplicates. SingleOrDefault throws if the list already holds more than
            // one match.
            var existing = list.SingleOrDefault(item => item.FunctionHeader.Equals(function.FunctionHeader));
            
            if (existing == null)
                list.Add(function);
        }

        /// <summary>
        /// Called when the user taps an option.     /// 
        /// </summary>
        void OnOptionTapped(object option)
        {
            if (!(option is HomePageFunctions op))
                return;

            if (op.IsEnabled)
            {
                op.FunctionAction?.Invoke();
            }
        }

        /// <summary>
        /// Get the device's GPS and network location status        /// 
        /// </summary>
        /// <remarks>Display an appropriate message if options are disabled</remarks>
        void GetPositionStatus()
        {
            // Call into CrossGeolocator to assess whether the device position is available.
            IGeolocator locator = CrossGeolocator.Current;

            locationAvailable = locator.IsGeolocationAvailable;

            // Location counts as usable only if the hardware supports it and the user has it
            // switched on. Either condition being false triggers the alert.
            if (locationAvailable == true)
                locationAvailable = locator.IsGeolocationEnabled;

            if (locationAvailable == false)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await navigation.CurrentPage.DisplayAlert(Resources.AppResources.Location, Resources.AppResources.LocationEnableString1, Resources.AppResources.OK);
                });
            }
        }

        /// <summary>
        /// Checks and manages file system. 
        /// </summary>
        void CheckFileSystem()
        {
            // First get the *actual* directory root's location:
            if (LANLAVIO.MobileStorage.CrossMobileStorage.Current.RequiresMigration(STORAGE_FOLDER))
                LANLAVIO.MobileStorage.CrossMobileStorage.Current.Migrate(STORAGE_FOLDER, false);

            // Then get the path
            App.DXDir = LANLAVIO.MobileStorage.CrossMobileStorage.Current.GetFolderPath(STORAGE_FOLDER, false);

            // Declare the other constant directories:
            App.RecDir   = Path.Combine(App.DXDir, RECORDINGS_FOLDER);
            App.TempDir  = Path.Combine(App.DXDir, "Temp");
            App.RepDir   = Path.Combine(App.DXDir, "Reports");
            App.CrashDir = Path.Combine(App.DXDir, "Crash");

            // The parent folder is created first so the subfolders below have somewhere to go.
            // Folders that already exist are left as they are.
            if (!Directory.Exists(App.DXDir))
            {
                Directory.CreateDirectory(App.DXDir);
            }

            if (!Directory.Exists(App.RecDir))
            {
                Directory.CreateDirectory(App.RecDir);
            }

            if (!Directory.Exists(App.TempDir))
            {
                Directory.CreateDirectory(App.TempDir);
            }

            if (!Directory.Exists(App.RepDir))
            {
                Directory.CreateDirectory(App.RepDir);
            }

            if (!Directory.Exists(App.CrashDir))
            {
                Directory.CreateDirectory(App.CrashDir);
            }

            // Now we migrate away from the old "Recordings" directory structure.

            if (LANLAVIO.MobileStorage.CrossMobileStorage.Current.RequiresMigration(RECORDINGS_FOLDER))
                LANLAVIO.MobileStorage.CrossMobileStorage.Current.Migrate(RECORDINGS_FOLDER, false);

            string oldRecordingsPath = LANLAVIO.MobileStorage.CrossMobileStorage.Current.GetFolderPath(RECORDINGS_FOLDER, false);

            if (Directory.Exists(oldRecordingsPath))
            {
                // Move all files from this directory into the new one

                foreach (string oldRecordingFile in Directory.GetFiles(oldRecordingsPath))
                {
                    // The file name is found by removing the folder prefix with a "/" separator.
                    // If the path does not contain that exact prefix, the full path is kept, and
                    // Path.Combine then returns it unchanged. File.Move throws if a file with the
                    // same name already exists in RecDir.
                    string fileName = oldRecordingFile.Replace(oldRecordingsPath + "/", "");
                    string newRecordingFile = Path.Combine(App.RecDir, fileName);
                    File.Move(oldRecordingFile, newRecordingFile);
                }

                Directory.Delete(oldRecordingsPath, recursive: true);
            }
        }

        /// <summary>
        /// Sends  Crash Report email       /// 
        /// </summary>
        void SendCrashEmail()
        {
            // First check to see if we even have permission and a valid directory to read from
            if (storagePermission && Directory.Exists(App.CrashDir))
            {
                string[] crashReportFiles = Directory.GetFiles(App.CrashDir);
                string crashText = "";

                // If a crash report is available
                foreach (var crashFileName in crashReportFiles)
                {
                    // Directory.GetFiles already returns full paths, so Path.Combine gives back
                    // crashFileName as it is.
                    string crashFilePath = Path.Combine(App.CrashDir, crashFileName); 

                    if (LibraryErrorLog.IsFileThere(crashFilePath))
                    {
                        string crashReport = LibraryErrorLog.ReadFromFile(crashFilePath, false);

                        // If there is nothing actually in the crash file, delete the file
                        if (string.IsNullOrWhiteSpace(crashReport))
                        {
                            LibraryErrorLog.DeleteFile(crashFilePath);
                            continue;
                        }
                        else
                            crashText = crashText + crashReport + "\n\n\n";
                    }
                }

                // Reports are joined with three newlines between them. If every file was empty, no
                // e-mail is sent.
                if (!string.IsNullOrWhiteSpace(crashText))
                {
                    var email = Email.CreateEmailMessenger();
                    if (email != null)
                    {
                        #pragma warning disable CA1308 // Normalize strings to uppercase
                        string strSubject = "[AppCrash][" + "CydaNex" + "]";
                        var emailMessage = new EmailMessageBuilder().To("appsupport@support.example").Subject(strSubject).Body(crashText).Build();
                        #pragma warning restore CA1308 // Normalize strings to uppercase
                
                        email.SendEmail(emailMessage);
                    }
                    else
                        return;
                }

                // Delete crash reports upon completion of the send; they are kept when no
                // messenger could send them.
                foreach(var crashReport in crashReportFiles)
                    File.Delete(crashReport);
            }
        }

        /// <summary>
        /// Called in the event of a disconnection.    /// 
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="args">Event arguments</param>
        /// <remarks>Intended for the iOS client only</remarks>
        void BtClassicDisconnectHandler(object sender, EventArgs args)
        {
            // Transfer handling to the catch all local event awareness.
            OnDeviceDisconnected();
        }

        /// <summary>
        /// Called in the event of a disconnection.     /// 
        /// </summary>
        internal void OnDeviceDisconnected()
        {
            // The app-level handler runs before the device reference is cleared. Clearing the
            // reference then makes the menu update below treat the device as disconnected without
            // asking Bluetooth.
            App.OnDeviceDisconnected();

            connectedDevice = null;

            UpdateFunctionsList();
        }
    }
}
