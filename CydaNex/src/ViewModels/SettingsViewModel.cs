using CydaNex.Dialogs;
using CydaNex.Helpers;
using CydaNex.Models;
using CydaNex.Resources;
using CydaNex.Services;
using CydaNex.Services.Permissions;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CydaNex.ViewModels
{
	/// <summary>
	/// View-model for the Settings page.
	/// </summary>
	internal class SettingsViewModel : Bases.BindableObjectBase
	{
		private const String LANLAVIO_WEBSITE = "https://www.maker-site.example";
		private const String TickImageName = "TickIcon.png";
		private const String CrossImageName = "CrossIcon.png";

		private readonly UserCredentials credentials;

		private String _locationSource;
		private String _storageSource;
		private String _serverUrl;
		private String _serverVersion;
		private String _appVersion;
		private String _appBuildDate;

		/// <summary>
		/// Gets the path to the image that indicates whether the location permission is enabled or not.
		/// </summary>
		public String LocationSource
		{
			get => _locationSource;
			private set => SetProperty(ref _locationSource, value);
		}

		/// <summary>
		/// Gets the path to the image that indicates whether the storage permission is enabled or not.
		/// </summary>
		public String StorageSource
		{
			get => _storageSource;
			private set => SetProperty(ref _storageSource, value);
		}

		/// <summary>
		/// Gets the string representing the server URL on which this is configured.
		/// </summary>
		public String ServerUrl
		{
			get => _serverUrl;
			private set => SetProperty(ref _serverUrl, value);
		}

		/// <summary>
		/// Gets the version of server matching <see cref="ServerUrl"/>
		/// </summary>
		public String ServerVersion
		{
			get => _serverVersion;
			private set => SetProperty(ref _serverVersion, value);
		}

		private Boolean _uploadByData;
		/// <summary>
		/// Gets a flag that indicates whether mobile data connections are allowed to be used or not.
		/// </summary>
		public Boolean UploadByData
		{
			get => _uploadByData;
			private set => SetProperty(ref _uploadByData, value);
		}

		/// <summary>
		/// Gets the application version.
		/// </summary>
		public String AppVersion
		{
			get => _appVersion;
			private set => SetProperty(ref _appVersion, value);
		}

		/// <summary>
		/// Gets the application build date.
		/// </summary>
		public String AppBuildDate
		{
			get => _appBuildDate;
			private set => SetProperty(ref _appBuildDate, value);
		}

		/// <summary>
		/// Gets a command that can be executed to start the user data server url process.
		/// </summary>
		public ICommand ServerUrlTapped { get => new Command(OnServerUrlTapped); }

		/// <summary>
		/// Gets a command that can be executed to start the upload by data process.
		/// </summary>
		public ICommand UploadByDataTapped { get => new Command(isToggled => { OnUploadByMobileDataTapped(isToggled); }); }

		/// <summary>
		/// Gets a command that can be executed to start the test connection of the server process.
		/// </summary>
		public ICommand TestConnectionTapped { get => new Command(OnTestConnectionTapped); }

		/// <summary>
		/// Gets a command that can be executed to attempt to open the web browser to the LANLAVIO website.
		/// </summary>
		public ICommand VisitWebsiteTapped { get => new Command(OnVisitWebsiteTapped); }

		/// <summary>
		/// Gets a command that can be executed to attempt to open the web browser to the privacy policy page.
		/// </summary>
		public ICommand ViewPrivacyPolicyTapped { get => new Command(OnViewPrivacyPolicyTapped); }

		/// <summary>Initializes a new instance of the <see cref="SettingsViewModel"/> class.</summary>
		public SettingsViewModel()
		{
			this.credentials = new UserCredentials();
			this.credentials.Load();
			this.ServerUrl = GetValueOrNotSet(this.credentials.Server);
			this.ServerVersion = GetValueOrNotSet(this.credentials.ServerVersion);
			this.UploadByData = Settings.SettingsUploadByMobileData;

			this.AppVersion = "v" + LANLAVIO.AppVersion.AppVersion.VersionString;
			this.AppBuildDate = String.Format("(#{0} - {1})", LANLAVIO.AppVersion.AppVersion.Build, App.GetBuildDate());
		}

		/// <summary>
		/// Called when the parent <see cref="Page"/> has disappeared.
		/// </summary>
		internal void OnDisappearing()
		{
			// Credentials are only persisted when the page disappears, so a server change made
			// here is not stored until then.
			this.credentials.Save();
		}

		/// <summary>
		/// Called when the parent <see cref="Page"/> has appeared.
		/// </summary>
		internal async Task OnAppearing()
		{
			// Permissions are checked in sequence; each query passes a single flag so only that
			// permission's state is tested.
			LocationSource = GetPermissionIconSource(await GetLocationPermission());
			StorageSource = GetPermissionIconSource(await GetStoragePermission());
		}

		/// <summary>
		/// Task that queries whether the location permission is granted and enabled or not.
		/// </summary>
		private async Task<Boolean> GetLocationPermission()
		{
			PermissionState result = await App.ValidatePermissionsAsync(false, true, false);
			return result.HasFlag(PermissionState.LocationEnabled) == true;
		}

		/// <summary>
		/// Task that queries whether the storage permission is granted and enabled or not.
		/// </summary>
		private async Task<Boolean> GetStoragePermission()
		{
			PermissionState result = await App.ValidatePermissionsAsync(true, false, false);
			return result.HasFlag(PermissionState.StorageEnabled) == true;
		}

		/// <summary>
		/// The server cannot be edited while logged in.
		/// </summary>
		private void OnServerUrlTapped()
		{
			// Cannot change if logged in
			if (this.credentials.IsLoggedIn)
			{
				LibraryDialog.InfoDialogShow(App.GeneralNavigation.CurrentPage, AppResources.SettingsLabelServerUrl, AppResources.SettingsInfoCannotChangeUrl);
				return;
			}

			// "---" is only the display placeholder for an unset server, so it is cleared before
			// editing rather than offered as a value.
			String entryValue = (this.ServerUrl == "---") ? String.Empty : this.ServerUrl;
			LibraryDialog.ShowEntryDialog(AppResources.SettingsLabelServerUrl, entryValue, (value) =>
			{
				// Save the value specified
				if (String.IsNullOrWhiteSpace(value))
				{
					this.credentials.Server = String.Empty;
					this.ServerUrl = "---";
				}
				else
				{
					this.ServerUrl = this.credentials.Server = value.Trim();
				}
				// A cleared server clears the full URL too, rather than building one from "---".
				this.credentials.FullServerUrl = String.IsNullOrEmpty(this.credentials.Server) ? null : new UriBuilder(this.ServerUrl).Uri;
			}, false, true);
		}

		private void OnUploadByMobileDataTapped(Object isToggled)
		{
			// A null parameter toggles the current value; otherwise the bound switch state is
			// taken as-is and must be a boxed Boolean.
			this.UploadByData = (isToggled == null) ? !this.UploadByData : (Boolean)isToggled;
			Settings.SettingsUploadByMobileData = this.UploadByData;
		}

		private async void OnTestConnectionTapped()
		{
			Page currentPage = App.GeneralNavigation.CurrentPage;
			// Reads the stored server rather than ServerUrl, so an unset server is empty here
			// instead of the "---" placeholder.
			String serverUrl = this.credentials.Server;
			if (String.IsNullOrWhiteSpace(serverUrl))
			{
				LibraryDialog.InfoDialogShow(currentPage, AppResources.Connection, AppResources.HttpErrorInvalidUrl);
				return;
			}

			LibraryDialog.LoadingDialogShow(AppResources.Connection, AppResources.SettingsLabelTestingConnection);

			// The loading dialog is already shown, so every early exit from here on must dismiss
			// it before showing the message.
			if (!LibraryNetwork.IsConnected())
			{
				LibraryDialog.DismissLoadingDialog();
				LibraryDialog.InfoDialogShow(currentPage, AppResources.Connection, AppResources.PleaseConn);
				return;
			}

			// Currently testing server connection.
			// Do the connection test on a background thread.
			await Task.Run(async () =>
			{
				// Pretend we're doing some work.
				await Task.Delay(500);

				// Test the details to see whether we can connect or not.
				DataGateUrlEnumerator urls = new DataGateUrlEnumerator(serverUrl);
				String lastError = null;
				String serverVersion = null;
				IDataGate dataGate = App.CreateDataGate();
				// Candidate URLs are tried in order until one reports success; a success clears
				// any earlier error.
				foreach (Uri url in urls)
				{
					try
					{
						dataGate.BaseUrl = url;
						var result = await dataGate.GetStatusAsync();
						if (result.WasSuccess)
						{
							serverVersion = result.Result;
							lastError = null;
							break;
						}
						lastError = result.ErrorMessage;
					}
					catch { lastError = AppResources.HttpErrorGeneralError; }
				}

				// Any errors?
				Device.BeginInvokeOnMainThread(() =>
				{
					if (String.IsNullOrWhiteSpace(lastError))
					{
						this.ServerVersion = serverVersion;
						LibraryDialog.DismissLoadingDialog();
						LibraryDialog.InfoDialogShow(currentPage , AppResources.Connection, AppResources.SettingsLabelConnectionTestSuccess);
					}
					else
					{
						LibraryDialog.DismissLoadingDialog();
						LibraryDialog.InfoDialogShow(currentPage, AppResources.Connection, lastError);
					}
				});
			});
		}

		private async void OnVisitWebsiteTapped()
		{
			await Launcher.OpenAsync(new Uri(LANLAVIO_WEBSITE));
		}

		private async void OnViewPrivacyPolicyTapped()
		{
			await App.ViewPrivacyPolicy();
		}

		/// <summary>
		/// Null and empty both map to the "---" placeholder shown when a value is not set.
		/// </summary>
		private static String GetValueOrNotSet(String input)
		{
			if (!String.IsNullOrEmpty(input))
				return input;
			return "---";
		}

		private String GetPermissionIconSource(Boolean granted)
		{
			return granted == false ? CrossImageName : TickImageName;
		}
	}
}
