/*
 * Acts as the application root. The constructor reads version and platform details, hooks global
 * exception handlers that write crash reports, wraps one home page in a single navigation page,
 * and registers the navigation and HTTP client services that CreateDataGate resolves later.
 * Lifecycle callbacks start App Center on start, stop audio on sleep and check privacy acceptance
 * again on resume. Static helpers let other code return to the home page, react to a device
 * disconnect, and check or request storage and location permissions while remembering earlier
 * requests in Preferences.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using LANLAVIO.AppVersion;
using CydaNex.Models;
using CydaNex.Pages;
using CydaNex.Services;
using CydaNex.Services.Permissions;
using CydaNex.Helpers;
using CydaNex.Properties;
using System.Net.Http;
using CydaNex.Interfaces;

namespace CydaNex
{
    public partial class App : Xamarin.Forms.Application
    {
        public const string NOT_SET = "---";

        public static NavigationPage GeneralNavigation { get; set; }
        public static TaskCompletionSource<bool> DownloadComplete { get; set; }

        /// <summary>
        /// Set only in the constructor, and only on iOS when the model string matches; it stays
        /// false everywhere else.
        /// </summary>
        public bool IPhoneX { get; }

        /// <summary>
        /// Uses an as-cast, so this is null whenever Current is not an App.
        /// </summary>
        public static App Instance => Current as App;

        public string Version { get; }
        public string OSVersion { get; }

        public bool IsOnAndroid { get; }
        public bool IsOnIOS { get; }

        public static IScreenStateListener ScreenStateListener { get; set; }
        const string FIRST_USE_KEY = "FirstUse";
        const string STORAGE_KEY = "storage_permission";
        const string LOCATION_KEY = "location_permission";
        public const string LOCATION_ALWAYS_KEY = "location_always_permission";
        const string PRIVACY_POLICY = "https://www.vendor.example/privacy-policy-mobile-apps/";
        const string BUILD_DATE_FORMAT = "dd MMM yyyy, HH:mm";
        /// <summary>
        /// A single instance is created in the constructor and reused by GotoHomePage, so the same
        /// page object is pushed back rather than rebuilt.
        /// </summary>
        static HomePage homePage;

        public static bool DownloadCompletedInBackground { get; set; } = false;

        public static string DXDir { get; set; } = "";
        public static string RecDir { get; set; } = "";
        public static string TempDir { get; set; } = "";
        public static string RepDir { get; set; } = "";
        public static string CrashDir { get; set; } = "";


        public Color PrimaryColour
        {
            // Reads from the resource dictionary filled by InitializeComponent, which is why the
            // constructor builds the navigation bar only after that call.
            get => (Color)Instance.Resources["PrimaryColour"];
        }

        public Color DisabledImageColour
        {
            get => (Color)Instance.Resources["DisabledImage"];
        }
        public ExternalDevice ConnectedDevice { get; set; }

        public App()
        {
            Version = AppVersion.VersionString;
            OSVersion = DeviceInfo.VersionString;
            IsOnAndroid = DeviceInfo.Platform == DevicePlatform.Android;
            IsOnIOS = DeviceInfo.Platform == DevicePlatform.iOS;

            // Registered before any page is built, so exceptions that escape the later setup steps
            // still reach the crash-report handlers.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            InitializeComponent();

            if (IsOnIOS)
            {
                string model = DeviceInfo.Model;
                // Contains is a substring test, so any model string that holds one of these
                // identifiers matches, not only an exact value.
                if (model.Contains("iPhone10,3") || model.Contains("iPhone10,6") || model.Contains("iPhone11"))
                {
                    IPhoneX = true;
                }
            }
            homePage = new HomePage();
            GeneralNavigation = new NavigationPage(homePage) { BarBackgroundColor = Instance.PrimaryColour, BarTextColor = Color.White };
            MainPage = GeneralNavigation;
            // Registration only has to happen before anything calls DependencyService.Get, such as
            // CreateDataGate.
            ConfigureDependencyService();
        }

        protected override void OnStart()
        {
            ConfigureAppCenter();
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            AudioPlayer.StopAudio();
        }

        protected override void OnResume()
        {
            // The notice comes back on every resume until it is accepted, because
            // CheckPrivacyPolicy tests only the stored flag.
            CheckPrivacyPolicy();
        }

        private void ConfigureDependencyService()
        {
            DependencyService.Register<INavigationService, NavigationService>();
            DependencyService.Register<IHttpClientFactory, HttpClientFactory>();
        }

        private void ConfigureAppCenter()
        {
            AppCenter.Start("android=<android-app-secret>;" + "ios=<ios-app-secret>;",
                              typeof(Analytics), typeof(Crashes));
        }

        public void CheckPrivacyPolicy()
        {
            // The flag defaults to true when absent, so a fresh install shows the dialog. Only
            // acceptPolicy clears it, so choosing to view the policy leaves it set.
            if (Preferences.Get(FIRST_USE_KEY, true))
            {
                Action viewPolicy = async () =>
                {
                    await ViewPrivacyPolicy();
                };
                Action acceptPolicy = () =>
                {
                    Preferences.Set(FIRST_USE_KEY, false);
                };
                // The dialog is marshalled to the main thread so this method can be called from
                // any thread, and it is shown over whichever page is current.
                Device.BeginInvokeOnMainThread(() =>
                {
                    LibraryDialog.ActionDialogShow(GeneralNavigation.CurrentPage, CydaNex.Resources.AppResources.MainPagePrivacyNoticeTitle, CydaNex.Resources.AppResources.MainPagePrivacyNoticeText,
                        CydaNex.Resources.AppResources.ButtonAccept, CydaNex.Resources.AppResources.ButtonViewPolicy, acceptPolicy, viewPolicy);
                });
            }
        }

        public static async Task ViewPrivacyPolicy()
        {
            await Launcher.OpenAsync(new Uri(PRIVACY_POLICY));
        }

        /// <summary>
        /// Sets the crash flag first, then writes a report under the saved username, or under
        /// "Unknown" when none is stored.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            Settings.CrashReport = true;
            UserCredentials credentials = new UserCredentials();
            credentials.Load();
            LibraryErrorLog.GenerateCrashReport(string.IsNullOrWhiteSpace(credentials.Username) ? "Unknown" : credentials.Username, Version, args);
        }

        /// <summary>
        /// Same report as for unobserved task exceptions, but the crash flag is set after the
        /// report is generated.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            UserCredentials credentials = new UserCredentials();
            credentials.Load();
            LibraryErrorLog.GenerateCrashReport(string.IsNullOrWhiteSpace(credentials.Username) ? "Unknown" : credentials.Username, Version, args);
            Settings.CrashReport = true;
        }

        internal static async Task GotoHomePage()
        {
            var navigation = GeneralNavigation.Navigation;
            var stack = navigation.NavigationStack;
            // There are three cases. If home is already current, it only handles the disconnect.
            // If home is deeper in the stack, it pops back to it. Otherwise home is inserted at
            // the bottom and everything is popped, so a stack of [Login, Scan] becomes [Home,
            // Login, Scan] and then [Home].
            if (stack.Contains(homePage))
            {
                if (GeneralNavigation.CurrentPage == homePage){ homePage.OnDeviceDisconnected(); }
                else { await navigation.PopToRootAsync(); }
            }
            else
            {
                // Indexing stack[0] relies on the navigation page always having a root page.
                navigation.InsertPageBefore(homePage, stack[0]);
                await navigation.PopToRootAsync();
            }
        }
        /// <summary>
        /// Clears the stored connection state first, closes Bluetooth Classic links when that
        /// transport was used, and alerts the user only when the disconnect was not user-initiated.
        /// </summary>
        public static void OnDeviceDisconnected()
        {
            PelsaDex.IsConnected = false;
            ExternalDevice.ClearStoredDevice();
            if (PelsaDex.ConnectionType == ExternalDevice.DeviceType.BluetoothClassic)
            {
                BluetoothClassic.CloseAllCommunications();
            }
            if (!ExternalDevice.UserDisconnected)
            {
                Device.BeginInvokeOnMainThread(async () => await GeneralNavigation.DisplayAlert(CydaNex.Resources.AppResources.DeviceDisconnected,
                CydaNex.Resources.AppResources.DevDisconnectedStr, CydaNex.Resources.AppResources.OK));
            }
        }

        public static async Task<PermissionState> ValidatePermissionsAsync(bool storage = false, bool location = false, bool locationAlways = false)
        {
            // Bits build up across both sections and are returned as one flag set. Each permission
            // is requested at most once, because its Requested bit is stored. For example, if
            // storage is denied on the first call, it is requested and saved as Requested|Enabled
            // when granted. If it is later revoked, Enabled is cleared with no new prompt, and
            // only Requested comes back.
            PermissionState state = PermissionState.None;
            if (storage)
            {
                state |= (PermissionState)Preferences.Get(STORAGE_KEY, (int)PermissionState.None);
                PermissionStatus storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (storageStatus != PermissionStatus.Granted)
                {
                    state &= ~PermissionState.StorageEnabled;
                    if (!state.HasFlag(PermissionState.StorageRequested))
                    {
                        storageStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                        state |= PermissionState.StorageRequested;
                    }
                }
                if (storageStatus == PermissionStatus.Granted){ state |= PermissionState.StorageEnabled; }
                Preferences.Set(STORAGE_KEY, (int)state);
            }

            // Either flag enters this section, and locationAlways decides which permission, which
            // key and which bits are used.
            if (location | locationAlways)
            {
                // When both location flags are set, only the always permission and its key are
                // checked. Storage bits saved under that key are left out, so they do not override
                // the live storage status found above.
                state |= (PermissionState)Preferences.Get(locationAlways ? LOCATION_ALWAYS_KEY : LOCATION_KEY, (int)PermissionState.None) & ~(PermissionState.StorageRequested | PermissionState.StorageEnabled);
                // Read after the stored bits are merged, so an earlier request recorded in
                // Preferences suppresses the system prompt.
                bool requested = state.HasFlag(locationAlways ? PermissionState.LocationAlwaysRequested : PermissionState.LocationRequested);
                PermissionStatus locationStatus = locationAlways ? await Permissions.CheckStatusAsync<Permissions.LocationAlways>()
                                                                 : await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                if (locationStatus != PermissionStatus.Granted)
                {
                    state &= ~(locationAlways ? PermissionState.LocationAlwaysEnabled : PermissionState.LocationEnabled);
                    if (!requested)
                    {
                        locationStatus = locationAlways ? await Permissions.RequestAsync<Permissions.LocationAlways>()
                                                        : await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                        state |= locationAlways ? PermissionState.LocationAlwaysRequested : PermissionState.LocationRequested;
                    }
                }
                if (locationStatus == PermissionStatus.Granted) { state |= locationAlways ? PermissionState.LocationAlwaysEnabled : PermissionState.LocationEnabled; }
                // Because state is cumulative, this also saves any storage bits gathered above
                // under the location key; they are not read back from it.
                Preferences.Set(locationAlways ? LOCATION_ALWAYS_KEY : LOCATION_KEY, (int)state);
            }
            // Callers test individual bits with HasFlag. None means no section ran.
            return state;
        }

        public static string GetBuildDate()
        {
            // Returns the attribute's UTC time as day, abbreviated month, year and 24-hour time,
            // or an empty string when the assembly carries no such attribute.
            BuildDateAttribute attribute = Assembly.GetExecutingAssembly().GetCustomAttribute<BuildDateAttribute>();
            if (attribute != null) { return attribute.UtcBuildTime.ToString(BUILD_DATE_FORMAT); }
            return String.Empty;
        }

        internal static IDataGate CreateDataGate()
        {
            // Depends on ConfigureDependencyService having registered the factory. Each call
            // creates a new client and a new data gate around it.
            HttpClient client = DependencyService.Get<IHttpClientFactory>().CreateClient();
            return new HttpDataGate(client, null);
        }
    }
}
