using System;
using System.Threading;
using System.Threading.Tasks;
using CydaNex.Helpers;
using CydaNex.Interfaces;
using CydaNex.Models;
using LANLAVIO.TIO;

namespace CydaNex
{
    public class ExternalDevice : ITioCallbacks
    {
        public static Action OnSuddenDisconnect { get; set; } = null;
        public static Action OnDisconnect { get; set; } = null;
        private const int CONNECT_TIMEOUT = 5000;
        private static CancellationToken cancellationToken;
        private static TaskCompletionSource<bool> connectionTaskCompletionSource;
        public static bool UserDisconnected = false;

        public ExternalDevice(string deviceName = "", string deviceUid = "", DeviceType deviceType = DeviceType.NotDefined)
        {
            Name = deviceName;
            UID = deviceUid;
            Type = deviceType;
        }

        public ExternalDevice(BleDevice device) : this(device.Name, device.UUID, DeviceType.BluetoothLE)
        {
            BleDevice = device;
        }

        public ExternalDevice(BluetoothClassicDevice device) : this(device.Name, device.Guid, DeviceType.BluetoothClassic)
        {
            BcDevice = device;
        }

        public string Name { get; set; }
        public string UID { get; set; }
        public DeviceType Type { get; set; }
        private BluetoothClassicDevice BcDevice { get; set; }
        private BleDevice BleDevice { get; set; }

        public static ExternalDevice GetLastDevice()
        {
            // Returns null while PelsaDex reports no connection, even when a device is stored in
            // Settings.
            if (!PelsaDex.IsConnected)
                return null;

            var lastDeviceTemp = new ExternalDevice(
                Settings.ConfigLastDeviceName,
                Settings.ConfigLastDeviceID,
                (DeviceType) Settings.ConfigLastDeviceType);
            // For NotDefined, for example after ClearStoredDevice, neither BcDevice nor BleDevice
            // is set.
            switch (lastDeviceTemp.Type)
            {
                case DeviceType.BluetoothClassic:
                    lastDeviceTemp.BcDevice = new BluetoothClassicDevice
                    {
                        Name = lastDeviceTemp.Name,
                        Guid = lastDeviceTemp.UID
                    };
                    break;
                case DeviceType.BluetoothLE:
                    lastDeviceTemp.BleDevice = new BleDevice(lastDeviceTemp.Name, lastDeviceTemp.UID);
                    break;
            }

            return lastDeviceTemp;
        }

        public static void StoreDeviceInfo(ExternalDevice dev)
        {
            Settings.ConfigLastDeviceName = dev.Name;
            Settings.ConfigLastDeviceID = dev.UID;
            Settings.ConfigLastDeviceType = (int) dev.Type;
        }

        public static void ClearStoredDevice()
        {
            // Stores empty name and ID with type 0 (NotDefined), so a later GetLastDevice rebuilds
            // a device with no transport object.
            StoreDeviceInfo(new ExternalDevice("", "", DeviceType.NotDefined));
        }

        public async Task<bool> Connect()
        {
            if (Type == DeviceType.BluetoothClassic)
            {
                // CloseAllCommunications and InitialiseCommunications run off the calling thread.
                // Connect returns true only when the returned string is exactly BluetoothClassic.CONNECTED.
                var result = await Task.Run(() =>
                {
                    BluetoothClassic.CloseAllCommunications();
                    return BluetoothClassic.InitialiseCommunications(Name);
                });
                if (BluetoothClassic.CONNECTED.Equals(result))
                {
                    PelsaDex.ConnectionType = DeviceType.BluetoothClassic;
                    return true;
                }
                else
                {
                    PelsaDex.ConnectionType = DeviceType.NotDefined;
                    return false;
                }
            }

            if (Type == DeviceType.BluetoothLE)
            {
                TioManager.Instance.SetListener(this);
                // A fresh source is created on every BLE attempt and stored in a static field, so
                // callbacks from the listener always complete the most recent attempt.
                connectionTaskCompletionSource = new TaskCompletionSource<bool>();

                bool result = false;
                using (var connectionCancellationSource = new CancellationTokenSource(CONNECT_TIMEOUT))
                {
                    var token = connectionCancellationSource.Token;

                    // The registration is not disposed, but the token source is disposed at the
                    // end of the using block, so the timeout cannot fire after this method has
                    // resumed.
                    token.Register(() =>
                    {
                        connectionTaskCompletionSource.TrySetResult(false);
                    });

                    // If the link is already up, the call completes at once. If a connection is
                    // already in progress, no second connect is started and the call waits for
                    // that one's callback or for the timeout.
                    if (TioManager.IsConnected)
                    {
                        connectionTaskCompletionSource?.TrySetResult(true);
                    }
                    else if (!TioManager.IsConnecting)
                    {
                        TioManager.ConnectToDevice(BleDevice);
                    }

                    // Completes on the first of three outcomes: OnDeviceConnected sets true,
                    // OnDeviceDisconnected sets false, or the 5000 ms token fires and sets false.
                    // Later TrySetResult calls on the same source are ignored.
                    result = await connectionTaskCompletionSource.Task;
                }

                if (result)
                {
                    TioManager.Instance.SetOnReceivedDataHandler(Diag.GetRawData);
                    PelsaDex.ConnectionType = DeviceType.BluetoothLE;
                    return true;
                }
            }

            PelsaDex.ConnectionType = DeviceType.NotDefined;
            return false;
        }

        public void Disconnect()
        {
            if (Type == DeviceType.BluetoothLE)
            {
                TioManager.Disconnect();
                TioManager.Instance.SetOnReceivedDataHandler(null);
            }
        }

        /// <summary>
        /// For a Classic connection the classicHandler is attached. Otherwise the bleHandler
        /// replaces OnSuddenDisconnect, and passing null restores the App fallback.
        /// </summary>
        public static void SetDisconnectionHandlers(EventHandler classicHandler, Action bleHandler = null)
        {
            if (PelsaDex.ConnectionType == DeviceType.BluetoothClassic)
            {
                BluetoothClassic.SetDisconnectionEvent(classicHandler);
            } else
            {
                OnSuddenDisconnect = bleHandler;
            }
        }

        // Listener Callbacks

        public void OnScanStopped()
        {
            Console.WriteLine(CALLBACKS_TAG + "::OnScanStopped", "Warning");
        }

        public void OnScanFailed()
        {
            Console.WriteLine(CALLBACKS_TAG + "::OnScanFailed", "Warning");
        }

        public void OnDeviceFound(BleDevice device)
        {
            Console.WriteLine(CALLBACKS_TAG + "::OnDeviceFound", "Warning");
        }

        public void OnDeviceConnected()
        {
            connectionTaskCompletionSource?.TrySetResult(true);
        }

        public void OnDeviceDisconnected(bool success)
        {
            if (success)
            {
                // If user manually disconnected Bluetooth, we shouldn't
                // forget the last device since they may manually intend
                // to reconnect rather than force reconnect.
                OnDisconnect?.Invoke();
            }
            else
            {
                // A handler set through SetDisconnectionHandlers takes precedence;
                // App.OnDeviceDisconnected is only the fallback.
                if (OnSuddenDisconnect != null)
                {
                    OnSuddenDisconnect();
                }
                else
                {
                    App.OnDeviceDisconnected();
                }
            }
            // Reset on both clean and sudden disconnects, after the handlers have run.
            UserDisconnected = false;
            // Ends any pending Connect wait with false, so a disconnect during an attempt fails
            // that attempt without waiting for the 5 s timeout.
            connectionTaskCompletionSource?.TrySetResult(false);
        }

        public void OnBluetoothStateChanged(bool enabled)
        {
            if (!enabled)
            {
                // The alert is queued on the UI thread and not awaited, so the cleanup below runs
                // first.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(
                    async () => await App.GeneralNavigation.CurrentPage.DisplayAlert(
                        Resources.AppResources.GenericDialogTitleInformation,
                        Resources.AppResources.DeviceListInfoBluetoothOff,
                        Resources.AppResources.OK));

                BluetoothClassic.CloseAllCommunications();
                Disconnect();
                PelsaDex.IsConnected = false;
                ClearStoredDevice();
                App.Instance.ConnectedDevice = null;
            }
        }

        #region reconnection

        private static readonly int RECONNECTION_ATTEMPT_DELAY = 1000;
        private static readonly double MAX_RECONNECT_DURATION = TimeSpan.FromMinutes(5).TotalSeconds;
        /// <summary>
        /// Marked volatile because it is read on the caller's thread and cleared inside Task.Run.
        /// </summary>
        private static volatile bool _attemptingToReconnect = false;
        private static CancellationTokenSource cancellationSource = null;
        private static readonly string CALLBACKS_TAG = "TioCallbacks";

        internal static async Task StartReconnection(IDXmicReconnection callback)
        {
            // If we're already trying to reconnect, don't start another task.
            if (_attemptingToReconnect)
            {
                return;
            }

            // If bluetooth is unavailable, we can't reconnect, cancel.
            if (!TioManager.IsBluetoothEnabled() && !await BluetoothClassic.IsBluetoothEnabled())
            {
                OnReconnectionFailed();
                callback?.OnPelsaDexReconnected(false);
                return;
            }

            Console.WriteLine("## Device disconnected, start to attempt to reconnect");
            _attemptingToReconnect = true;

            // This token is used to cancel the background reconnection loop.
            // We cancel early if the user opts out of a reconnection attempt.
            cancellationSource = new CancellationTokenSource();
            cancellationToken = cancellationSource.Token;

            // Do all the communications work on a background thread.
            await Task.Run(async () =>
            {
                bool connectionStatus = false;

                // If device disconnects while a reconnection attempt is already in progress (while the loop is running),
                // we'll cancel the background loop immediately if we've run out of time to attempt another connection.
                bool reconnectionWhileLoopInProgress = false;

                int reconnectionStartTimeUnix = 0;

                // Because we can't tell whether the device disconnects while attempting to reconnect or not,
                // we temporarily override the OnDisconnect callback. It will be set back when reconnection ends.
                var backupHandler = OnDisconnect;
                // The replacement handler cancels the loop once 300 s have passed since the loop
                // started. An earlier disconnect only makes the current Connect return false, and
                // the loop then retries.
                OnDisconnect = () =>
                {
                    if (reconnectionWhileLoopInProgress)
                    {
                        Console.WriteLine("=== disconnect occurred while trying to reconnect...");

                        // If less than 300 seconds have passed, we can attempt to reconnect while we're
                        // already attempting to reconnect.
                        if (Utility.GetDateTimeNowUnix() - reconnectionStartTimeUnix >= MAX_RECONNECT_DURATION)
                        {
                            Console.WriteLine("...and we've run out of time ===");
                            cancellationSource.Cancel();
                        }
                    }
                };
                reconnectionWhileLoopInProgress = true;
                reconnectionStartTimeUnix = Utility.GetDateTimeNowUnix();
                connectionStatus = await ConnectionLoop(reconnectionStartTimeUnix);
                reconnectionWhileLoopInProgress = false;

                PelsaDex.IsConnected = connectionStatus;
                if (connectionStatus)
                {
                    // Reconnection attempt succeeded.
                    Console.WriteLine("Reconnected successfully.");
                    // Persists the device so that GetLastDevice can rebuild it later.
                    StoreDeviceInfo(App.Instance.ConnectedDevice);
                }
                else
                {
                    // Reconnection attempt failed.
                    Console.WriteLine("Reconnection failed.");
                    OnReconnectionFailed();
                }

                // Restore the OnDisconnect callback from earlier.
                OnDisconnect = backupHandler;
                callback?.OnPelsaDexReconnected(connectionStatus);

                // Reconnection has finished, allow another reconnection attempt.
                _attemptingToReconnect = false;
            }, cancellationToken);
        }

        /// <summary>
        /// Repeatedly tries to connect the current device until it connects, the attempt is
        /// cancelled or the maximum reconnection duration has passed.
        /// </summary>
        private static async Task<bool> ConnectionLoop(int startTime)
        {
            // Continuously retry for 5 minutes or until service is connected.
            bool connected = false;
            do
            {
                Console.WriteLine(">>> ConnectionLoop - start");
                try
                {
                    // Wait before retrying connection again.
                    Console.WriteLine(String.Format("Wait for {0} milliseconds.", RECONNECTION_ATTEMPT_DELAY));
                    // Waits 1000 ms before every attempt, including the first. Cancellation during
                    // this wait ends the loop without trying to connect again.
                    await Task.Delay(RECONNECTION_ATTEMPT_DELAY, cancellationToken);
                }
                catch (OperationCanceledException e)
                {
                    Console.WriteLine(e.ToString());
                    break;
                }

                Console.WriteLine(">>> ConnectionLoop - after wait");
                // A Bluetooth-off callback sets App.Instance.ConnectedDevice to null, which ends
                // the loop without a connection.
                var device = App.Instance.ConnectedDevice;
                if (device == null)
                {
                    break;
                }
                bool cResult = await device.Connect();
                Console.WriteLine(">>> ConnectionLoop - after connect");
                if (cResult)
                {
                    Console.WriteLine(">>> ConnectionLoop - connect success");
                    connected = true;
                }
                else
                {
                    Console.WriteLine(">>> ConnectionLoop - connect failure");
                }
            } while (!cancellationToken.IsCancellationRequested && !connected && Utility.GetDateTimeNowUnix() - startTime < MAX_RECONNECT_DURATION);

            return connected;
        }

        public static async void ReconnectCancelCallback()
        {
            // Throws if no reconnection has ever started, because cancellationSource is still
            // null. Because the method is async void, such an exception is not returned to the
            // caller.
            cancellationSource.Cancel();
            // Forces an in-flight BLE Connect to return false at once instead of waiting for its
            // timeout; there is none when only Bluetooth Classic was ever connected.
            connectionTaskCompletionSource?.TrySetResult(false);
            PelsaDex.IsConnected = false;
            await LibraryDialog.LoadingDismissAsync();
        }

        private static void OnReconnectionFailed()
        {
            // We couldn't reconnect, close communications like we normally would.
            BluetoothClassic.CloseAllCommunications();
            // ConnectedDevice is already null after a Bluetooth-off callback.
            App.Instance.ConnectedDevice?.Disconnect();
            PelsaDex.IsConnected = false;
            ClearStoredDevice();
            App.Instance.ConnectedDevice = null;
        }

        #endregion

        public enum DeviceType
        {
            /// <summary>
            /// The numeric values are persisted in Settings, so they must not be renumbered.
            /// </summary>
            NotDefined = 0,
            BluetoothClassic = 1,
            BluetoothLE = 2
        }
    }
}
