using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CydaNex.Interfaces;
using CydaNex.Models;
using CydaNex.Pages.SurveyMode;
using CydaNex.Bases;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using SkiaSharp;
using Xamarin.Forms;
using CydaNex.Resources;

namespace CydaNex.ViewModels.SurveyMode
{
    /// <summary>
    /// Drives the survey progress screen. The constructor takes over the incoming-request handler,
    /// the disconnect handlers and the screen-state listener, and GotoEndSurveyPage hands them
    /// back.
    /// </summary>
    class SurveyModeProgressViewModel : BindableObjectBase, IScreenStateListener, IDXmicReconnection
    {
        /// <summary>
        /// Byte count asked for in each ReadFile call while downloading a recording, so an
        /// 8192-byte chunk is fetched per loop.
        /// </summary>
        const uint FILE_CHUNK_SIZE = 8192;

        // string to save the previously displayed label when disconnection occurs
        string previousStatusLabel = string.Empty;
        // bool to inform if the unit has asked if location confirmation has been requested
        bool hasLocationConfirmationBeenRequested = false;
        // bool to inform if the unit has asked for the bitmap of the selected position
        bool hasBitmapBeenRequested = false;
        // bool to inform that the 5th phase of survey mode has been received
        bool haveReceivedDataReadyFlag = false;
        // bool to indicate if D‑Xmic is being reconnected
        bool reconnecting = false;

        private string _status;
        private string _statusAttribute;
        private bool _isEndButtonEnabled;

        public string Status
        {
            get { return _status; }
            private set { SetProperty(ref _status, value); }
        }
        public string StatusAttribute
        {
            get { return _statusAttribute; }
            private set { SetProperty(ref _statusAttribute, value); }
        }
        public bool IsEndButtonEnabled
        {
            get { return _isEndButtonEnabled; }
            private set { SetProperty(ref _isEndButtonEnabled, value); }
        }

        internal ICommand EndButtonCommand => new Command(EndSurvey);

        internal SurveyModeProgressViewModel()
        {
            // Every survey request coming from the device is routed to this instance until
            // GotoEndSurveyPage clears the handler.
            SurveyModeHelper.IncomingRequestHandler = HandleIncomingMessages;
            Status = AppResources.SurveyModeProgressLabelWaiting;
            StatusAttribute = string.Empty;
            IsEndButtonEnabled = true;

            ExternalDevice.OnDisconnect = OnDeviceDisconnected;
            ExternalDevice.SetDisconnectionHandlers(BtClassicDisconnectHandler, () => OnDeviceDisconnected());

            App.ScreenStateListener = this;
        }

        public async void OnEnterBackground()
        {
            SurveyModeHelper.AppIsInBackground = true;

            // Android skips the plugin listener here, so PositionChanged is only hooked on other
            // platforms.
            if (App.Instance.IsOnAndroid)
                return;

            if (await BackgroundLocationViewModel.TellPluginToStartListening())
            {
                // While in the background, each position update overwrites
                // SurveyModeHelper.Location with an empty second item, so no bitmap string is
                // kept.
                CrossGeolocator.Current.PositionChanged += Current_PositionChanged;
            }
        }
        public async void OnEnterForeground()
        {
            SurveyModeHelper.AppIsInBackground = false;

            if (App.Instance.IsOnAndroid)
                return;

            if (await BackgroundLocationViewModel.TellPluginToStopListening())
            {
                // Unhooked only if the plugin reports it stopped, the same condition that hooked
                // it, so the handler is not removed twice.
                CrossGeolocator.Current.PositionChanged -= Current_PositionChanged;
            }
        }

        private void Current_PositionChanged(object sender, PositionEventArgs args)
        {
            SurveyModeHelper.Location = (args.Position, string.Empty);
        }

        private void BtClassicDisconnectHandler(object sender, EventArgs args)
        {
            OnDeviceDisconnected();
        }

        /// <summary>
        /// To check and start <see cref="ExternalDevice.StartReconnection(IDXmicReconnection)"/> when D-Xmic is disconnected.
        /// </summary>
        private async void OnDeviceDisconnected()
        {
            // reset the flags of the unit's requests
            hasLocationConfirmationBeenRequested = false;
            // The flags are cleared so that requests repeated by the device after reconnection are
            // handled again, not dropped as duplicates.
            hasBitmapBeenRequested = false;
            haveReceivedDataReadyFlag = false;

            // Several disconnect sources can fire for one drop. This guard starts only one
            // reconnection and keeps the saved status from being overwritten by the disconnected
            // label.
            if (!reconnecting)
            {
                reconnecting = true;
                previousStatusLabel = Status;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    Status = AppResources.SurveyModeDeviceDisconnected;

                    // The loading dialog is only shown in the foreground. OnPelsaDexReconnected
                    // dismisses it under the same check.
                    if (!SurveyModeHelper.AppIsInBackground)
                    {
                        await LibraryDialog.LoadingShowAsync(AppResources.SurveyModeDeviceDisconnected, AppResources.AttemptingToReconnect, AppResources.Cancel, ExternalDevice.ReconnectCancelCallback);
                    }
                });

                await ExternalDevice.StartReconnection(this);
            }
        }

        /// <summary>
        /// Callback method for <see cref="ExternalDevice.StartReconnection(IDXmicReconnection)"/>.
        /// </summary>
        public async void OnPelsaDexReconnected(bool connected)
        {
            System.Console.WriteLine("OnPelsaDexReconnected " + (connected ? "connected" : "not connected"));
            // Cleared before the UI update so a new drop can start another reconnection.
            reconnecting = false;

            // Dismiss the loading dialog
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!SurveyModeHelper.AppIsInBackground)
                {
                    await LibraryDialog.LoadingDismissAsync();
                }
                if (connected) // Display previous status
                    Status = previousStatusLabel;
            });

            // Asks the device to send its last command again, so a request missed during the drop
            // arrives again through HandleIncomingMessages.
            if (connected) // Retrieve any flags that notify of data available 
                await Diag.SendRequestForLastCommand();
        }

        /// <summary>
        /// To send request for survey mode stop.
        /// </summary>
        private async void EndSurvey()
        {
            SurveyModeHelper.HasUserTerminated = true;
            // Short-circuits: with no Bluetooth link or no device connection, the end page opens
            // without sending the mode change; otherwise it opens only if the device accepts
            // NORMAL_MODE.
            if (!await PelsaDex.IsBluetoothConnected() || !PelsaDex.IsConnected || await Diag.SetModeOfOperation((byte)CydaNex.Services.DiagService.ModeOfOperation.NORMAL_MODE, 0)) // because the user has terminated the mode, there is no need to check against previous state.
                GotoEndSurveyPage();
        }
        private void GotoEndSurveyPage()
        {
            System.Console.WriteLine($"{nameof(GotoEndSurveyPage)} in progress:{SurveyModeHelper.IsInProgress}");
            // Both EndSurvey and a RESPONSE_GET_MODE reporting NORMAL_MODE can get here, so
            // IsInProgress makes sure the end page is pushed only once.
            if (!SurveyModeHelper.IsInProgress)
                return;

            SurveyModeHelper.IsInProgress = false;

            // Update view model's event handlers
            SurveyModeHelper.IncomingRequestHandler = null;
            // Gives the disconnection handlers back to SurveyModeHelper, because this view model
            // stops handling drops once the survey ends.
            SurveyModeHelper.SetDeviceDisconnectionHandlers();
            App.ScreenStateListener = null;

            Device.BeginInvokeOnMainThread(async () =>
            {
                await App.GeneralNavigation.PushAsync(new SurveyModeEndPage());
            });
        }
        internal void HandleIncomingMessages(byte request, byte[] data)
        {
            Console.WriteLine($"{nameof(HandleIncomingMessages)}, request:0x{request:X}");
            switch (request)
            {
                case CydaNex.Services.DiagService.REQUEST_GET_LOCATION:
                    // Each flag makes a request act once per round, even when the device repeats
                    // it. GetDataFromPelsaDex or a disconnect clears the flags.
                    if (!hasLocationConfirmationBeenRequested)
                    {
                        hasLocationConfirmationBeenRequested = true;
                        Console.WriteLine("GET_LOCATION");
                        // The end button stays off from the location prompt until data handling
                        // finishes and turns it back on.
                        Device.BeginInvokeOnMainThread(() => IsEndButtonEnabled = false);

                        GetLocationFromUser();
                    }
                    break;
                case CydaNex.Services.DiagService.REQUEST_GET_LOCATION_BITMAP:
                    if (!hasBitmapBeenRequested)
                    {
                        hasBitmapBeenRequested = true;
                        Console.WriteLine("GET_LOCATION_BITMAP");

                        SendLocationBitmap();
                    }
                    break;
                case CydaNex.Services.DiagService.REQUEST_SURVEY_DATA_READY:
                    if (!haveReceivedDataReadyFlag)
                    {
                        haveReceivedDataReadyFlag = true;
                        Console.WriteLine("SURVEY_DATA_READY");
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Status = AppResources.SurveyModeProgressLabelGettingData;
                            IsEndButtonEnabled = false;
                        });

                        // Expects data to hold at least 4 bytes: index 2 is the leak state and
                        // index 3 equal to 1 means filtering is active.
                        GetDataFromPelsaDex(data[2], data[3] == 1);
                    }
                    break;
                case CydaNex.Services.DiagService.RESPONSE_GET_MODE:
                    // Index 1 holds the reported mode. Returning to NORMAL_MODE ends the survey
                    // even if the user did not press end.
                    if (data[1] == (byte)CydaNex.Services.DiagService.ModeOfOperation.NORMAL_MODE)
                    {
                        if (SurveyModeHelper.IsInProgress) GotoEndSurveyPage();
                    }
                    break;
                default:
                    Console.WriteLine($"UNKNOWN REQUEST: {request:X}");
                    break;
            }
        }

        /// <summary>
        /// Method to start <see cref="SurveyModeMapPage"/> to get user location.
        /// </summary>
        private void GetLocationFromUser()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Configure confirmation button's action
                SurveyModeMapViewModel mapViewModel = new SurveyModeMapViewModel()
                {
                    ConfirmLocationAction = async (position, address) =>
                    {
                        await App.GeneralNavigation.PopAsync();
                        // The position is sent only if Bluetooth is still connected when the user
                        // confirms, after the map page has been popped.
                        if (await PelsaDex.IsBluetoothConnected()) Diag.SendUserPosition(position, address);
                    }
                };
                SurveyModeMapPage mapPage = new SurveyModeMapPage(mapViewModel);

                await App.GeneralNavigation.PushAsync(mapPage);
            });
        }

        /// <summary>
        /// Method to send the bitmap of the position chosen by the user.
        /// </summary>
        private async void SendLocationBitmap()
        {
            // Item2 ends with a comma followed by the coordinates when the user confirmed it on the
            // map. A string with no comma is drawn whole, and an empty one leaves nothing to send.
            string bitmapString = SurveyModeHelper.Location.Item2;
            if (string.IsNullOrEmpty(bitmapString))
                return;

            // Remove latitude and longitude corrdinates from end of the string
            int lastCommaIndex = bitmapString.LastIndexOf(",");
            if (lastCommaIndex >= 0)
                bitmapString = bitmapString.Substring(0, lastCommaIndex);

            SKBitmap bitmap = Utility.StringToBitmap(bitmapString);

            if (await PelsaDex.IsBluetoothConnected())
                await Diag.SendLocationBitmap(bitmap);
        }

        /// <summary>
        /// Method to consecutively request for measurement info and audio file from D-Xmic, and then save result to database.
        /// </summary>
        /// <param name="leakState">int stored at index 2 of <paramref name="data"/></param>
        /// <param name="surveyModeFilteringActive">bool stored at index 3 of <paramref name="data"/></param>
        private async void GetDataFromPelsaDex(byte leakState, bool surveyModeFilteringActive)
        {
            // Update view model's text
            Device.BeginInvokeOnMainThread(() => StatusAttribute = AppResources.SurveyModeProgressLabelGettingMeasurement);

            // Get audio measurement
            AudioMeasurement measurement = await Diag.FetchMeasurement((ushort)Diag.MeasurementType.AUDIO_MEASUREMENT);
            // If no measurement is fetched, the flags are reset and the status goes back to
            // waiting, as at the end of this method.
            if (measurement == null)
            {
                hasLocationConfirmationBeenRequested = false;
                hasBitmapBeenRequested = false;
                haveReceivedDataReadyFlag = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    Status = AppResources.SurveyModeProgressLabelWaiting;
                    StatusAttribute = string.Empty;
                    IsEndButtonEnabled = true;
                });
                return;
            }

            // Update view model's text
            Device.BeginInvokeOnMainThread(() => StatusAttribute = AppResources.SurveyModeProgressLabelGettingLocation);

            // Get measurement's location
            var (position, addr) = await Diag.FetchMeasurementsLocation((ushort)Diag.MeasurementType.AUDIO_MEASUREMENT, requestExtended: true);

            bool gotLocation = position != null;
            if (gotLocation)
            {
                measurement.Latitude = position.Latitude;
                measurement.Longitude = position.Longitude;
                measurement.LocationAddress = System.Text.Encoding.UTF8.GetString(addr);
                // The pipe characters are stripped from the decoded address before it is stored.
                measurement.LocationAddress = measurement.LocationAddress.Replace("|", "");
            }

            // Update view model's text
            Device.BeginInvokeOnMainThread(() => StatusAttribute = AppResources.SurveyModeProgressLabelGettingAudio);

            // Get audio recording, if measurement has one
            bool gotAudioFile = true;
            // A recording is only downloaded when filtering is active. Otherwise gotAudioFile
            // stays true, and the saved row gets FileSize 0 and no file name.
            if (measurement.FileSize != 0 && surveyModeFilteringActive)
            {
                gotAudioFile = await GetAudioFile(measurement);
            }
            if (gotLocation && gotAudioFile)
            {
                // Save measurement to database
                Console.WriteLine("audio download complete");
                // The device is told it may clear the measurement only after the local save wrote
                // its row, so a failed save leaves the measurement on the device.
                int result = await PelsadexDatabase.Instance.SaveMeasurementAsync(new Measurement()
                {
                    PelsaDexSerial = PelsaDex.PelsaDexSerial,
                    SurveyId = SurveyModeHelper.SurveyId,
                    Min_m = measurement.Min_m,
                    Max_m = measurement.Max_m,
                    Mean_m = measurement.Mean_m,
                    Hp_freq = measurement.Hp_freq,
                    Lp_freq = measurement.Lp_freq,
                    Gain_m = measurement.Gain_m,
                    TimeUTC = measurement.TimeUTC,
                    Latitude = measurement.Latitude,
                    Longitude = measurement.Longitude,
                    LocationAddress = measurement.LocationAddress,
                    FileSize = surveyModeFilteringActive ? measurement.FileSize : 0,
                    FileName = surveyModeFilteringActive ? measurement.FileName : string.Empty,
                    DataGateSurveyId = -1,
                    LeakState = leakState
                });
                // The new-measurement count only rises when the database reports a row was
                // written.
                if (result > 0)
                {
                    SurveyModeHelper.NewMeasurementCount++;
                    await Diag.SendGotAllSurveyData(); // Let the pelsadex know it can clear the measurement
                }
            }

            // These are reset whether or not the save succeeded, so the next DATA_READY,
            // GET_LOCATION or GET_LOCATION_BITMAP is handled.
            hasLocationConfirmationBeenRequested = false;
            hasBitmapBeenRequested = false;
            haveReceivedDataReadyFlag = false;

            // Update view model's text
            Device.BeginInvokeOnMainThread(() =>
            {
                Status = AppResources.SurveyModeProgressLabelWaiting;
                StatusAttribute = string.Empty;
                IsEndButtonEnabled = true;
            });
        }

        /// <summary>
        /// Method to download and store a wav file provided in <paramref name="measurement"/>, returning
        /// whether or not the operation was successful.
        /// </summary>
        private async Task<bool> GetAudioFile(AudioMeasurement measurement)
        {
            bool success = true;

            // Create empty file at path stored in measurement
            string path = System.IO.Path.Combine(App.RecDir, measurement.FileName);
            // The file name comes from the device, so the combined path must stay inside the
            // recordings folder before anything is written.
            if (!IsInsideRecDir(path))
                return false;
            // Create truncates an existing file, so a longer one keeps no trailing bytes past the
            // new data.
            var file = new System.IO.FileStream(path, System.IO.FileMode.Create);

            string gettingAudioLabel = AppResources.SurveyModeProgressLabelGettingAudio;

            if (await Diag.OpenFile((ushort)Diag.FileSelected.AUDIO_RECORDING))
            {
                // Update view model's text
                Device.BeginInvokeOnMainThread(() => StatusAttribute = gettingAudioLabel + "0%");

                // Continuously read untill all bytes have been read
                uint data_count = 0;
                // Loops until FileSize bytes have arrived. A null or empty read ends the download
                // as failed.
                while (data_count < measurement.FileSize)
                {
                    Diag.Reset();

                    byte[] data = await Diag.ReadFile(data_count, FILE_CHUNK_SIZE);
                    if (data != null && data.Length != 0)
                    {
                        file.Write(data, 0, data.Length);
                        data_count += (uint)data.Length;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Example: 16384 of 40000 bytes gives 40.96, shown as 41%. The value
                            // is capped at 100 because the final chunk can go past FileSize.
                            float percentage = (float)data_count / (float)measurement.FileSize * 100.0f;
                            percentage = Math.Min(percentage, 100);
                            StatusAttribute = $"{gettingAudioLabel}{percentage:0}%";
                        });
                    }
                    else
                    {
                        success = false;
                        break;
                    }
                }
                // Can be false when the last chunk goes past FileSize. Then the 100% label is
                // skipped, but success is still true.
                if (data_count == measurement.FileSize)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Console.WriteLine("audio download complete");
                        StatusAttribute = gettingAudioLabel + "100%";
                    });
                }
            }
            else
            {
                success = false;
            }

            // Closed before CloseFile so the local handle is released even when OpenFile failed.
            file.Close();

            if (success)
            {
                success = await Diag.CloseFile();
            }

            if (success)
            {
                measurement.FileDownloaded = true;
                measurement.SelectedForDownload = false;
            }

            return success;
        }

        /// <summary>
        /// Returns whether <paramref name="path"/> resolves to a location inside the recordings folder.
        /// </summary>
        private static bool IsInsideRecDir(string path)
        {
            // An empty RecDir resolves against the current directory. A trailing separator is
            // added so a sibling folder with a matching prefix, such as "rec2" for "rec", does not
            // pass.
            string baseDir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(App.RecDir) ? "." : App.RecDir);
            if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                baseDir += System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(path);
            // The length check rejects the folder itself, so the path has to name something inside
            // it.
            return fullPath.StartsWith(baseDir, StringComparison.Ordinal) && fullPath.Length > baseDir.Length;
        }
    }
}
