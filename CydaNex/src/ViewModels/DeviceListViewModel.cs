/*
 * Drives the device-picker page. OnAppearing registers disconnection handlers and starts a scan.
 * TIO callbacks then add the devices they find to AvailableDevices on the main thread. When the
 * scan stops or fails, ScanComplete adds classic Bluetooth devices on Android, re-enables refresh
 * and closes the loading dialog. Picking a list item arms the connect button; OnConnectTapped
 * connects, reads the device and goes back once the firmware major type matches. isScanning and
 * IsConnecting together gate RefreshCommand, so UpdateCanRefresh has to follow every change to
 * either flag.
 */
using CydaNex.Bases;
using CydaNex.Models;
using CydaNex.Services;
using LANLAVIO.MobileDialog;
using LANLAVIO.TIO;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
namespace CydaNex.ViewModels
{
    /// <summary>
    /// Lists nearby devices whose names contain "PelsaDex", found by BLE scan and, on Android, by
    /// classic Bluetooth pairing, and connects to the one the user picks.
    /// </summary>
    class DeviceListViewModel : BindableObjectBase, ITioCallbacks
    {
        private const string NAME_FILTER = "PelsaDex";
        /// <summary>
        /// Compared with PelsaDex.typemaj after a successful connect; OnConnectTapped leaves the
        /// page only on a match.
        /// </summary>
        private const int PELSADEX_FIRMWARE_TYPE_MAJOR = 150;
        /// <summary>
        /// Kept so OnSuddenDisconnect can clear the list's highlighted item.
        /// </summary>
        private readonly ListView devicesList;
        /// <summary>
        /// Set by OnDeviceSelected and cleared by refresh or a sudden disconnect; OnConnectTapped
        /// does nothing while it is null.
        /// </summary>
        private ExternalDevice selectedDevice;

        private bool _isConnectAvailable = false;

        private bool _isConnecting = false;

        /// <summary>
        /// Written by scan callbacks and by UI code, hence volatile.
        /// </summary>
        private volatile bool isScanning;

        private Command refreshCommand;

        public ObservableCollection<ExternalDevice> AvailableDevices { get; private set; }

        /// <summary>
        /// Computed, so it raises no change notice of its own; code that alters AvailableDevices
        /// raises OnPropertyChanged for it explicitly.
        /// </summary>
        public bool IsListVisible
        {
            get
            {
                return AvailableDevices != null && AvailableDevices.Count > 0;
            }
        }

        public bool IsConnectAvailable
        {
            get => _isConnectAvailable;
            private set => SetProperty(ref _isConnectAvailable, value);
        }

        private bool IsConnecting
        {
            get => _isConnecting;
            // When SetProperty reports a change, RefreshCommand's CanExecute is re-evaluated.
            set
            {
                if (SetProperty(ref _isConnecting, value))
                {
                    UpdateCanRefresh();
                }
            }
        }

        /// <summary>
        /// Refresh is allowed only when no scan is running and no connect is in progress, so during
        /// a connect it stays false even after the scan has ended.
        /// </summary>
        private bool IsRefreshAvailable
        {
            get
            {
                return !isScanning && !IsConnecting;
            }
        }

        /// <summary>
        /// A new Command is built on every read; it only records the tapped item and keeps no
        /// CanExecute state.
        /// </summary>
        public ICommand SelectCommand
        {
            get
            {
                return new Command(OnDeviceSelected);
            }
        }

        public ICommand ConnectCommand
        {
            get
            {
                return new Command(OnConnectTapped);
            }
        }

        public ICommand RefreshCommand
        {
            get
            {
                // Built once, so ChangeCanExecute in UpdateCanRefresh reaches the bound instance.
                return refreshCommand ?? (refreshCommand = new Command(OnRefreshTapped, () => IsRefreshAvailable));
            }
        }

        /// <summary>
        /// AvailableDevices starts empty and is filled only by scans started from OnAppearing or
        /// refresh.
        /// </summary>
        public DeviceListViewModel(ListView list)
        {
            devicesList = list;
            AvailableDevices = new ObservableCollection<ExternalDevice>();
        }

        internal void OnAppearing()
        {
            // Blocks the calling thread for 100 ms before the handlers are registered and the scan
            // starts.
            System.Threading.Thread.Sleep(100);
            // The classic Bluetooth event handler and the direct callback both lead to
            // OnSuddenDisconnect.
            ExternalDevice.SetDisconnectionHandlers(BtClassicDisconnect, OnSuddenDisconnect);
            ScanForDevices();
        }

        internal async System.Threading.Tasks.Task OnDisappearing()
        {
            // Tells MessagingCenter subscribers whether a Bluetooth link is up when the page goes
            // away, however it was left.
            if (await PelsaDex.IsBluetoothConnected())
            {
                MessagingCenter.Send(this, Events.DEVICE_CONNECTED);
            }
            else
            {
                MessagingCenter.Send(this, Events.DEVICE_NOT_CONNECTED);
            }

            // Stops a scan that is still running so it does not outlive the page.
            if (isScanning)
            {
                TioManager.StopScan();
            }
        }
        /// <summary>
        /// Without ChangeCanExecute, the bound refresh button would keep its old enabled state.
        /// </summary>
        private void UpdateCanRefresh()
        {
            OnPropertyChanged(nameof(IsRefreshAvailable));
            (RefreshCommand as Command).ChangeCanExecute();
        }

        /// <summary>
        /// When Bluetooth is on, this also initialises the classic Bluetooth layer and returns
        /// true. Otherwise it asks TioManager to enable Bluetooth and returns false, so
        /// ScanForDevices stops without scanning. Only iOS shows an explanatory popup.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> CheckBluetooth()
        {
            if (TioManager.IsBluetoothEnabled())
            {
                BluetoothClassic.Init();
                return true;
            }
            TioManager.EnableBluetooth(true);
            if (App.Instance.IsOnIOS)
            {
                await ShowInfoPopup(Resources.AppResources.GenericDialogTitleInformation, Resources.AppResources.DeviceListInfoBluetoothOff);
            }
            return false;
        }

        /// <summary>
        /// The list is cleared before Bluetooth is checked, so a refresh with Bluetooth off leaves
        /// an empty list. TioManager is reinitialised on each scan, with this view model as its
        /// callback sink.
        /// </summary>
        internal async void ScanForDevices()
        {
            AvailableDevices.Clear();
            OnPropertyChanged(nameof(IsListVisible));
            if (!await CheckBluetooth()) return;
            TioManager.Initialise(true, 5000, this);
            // If StartScan fails, isScanning stays false, no loading dialog is shown and refresh
            // becomes available at once.
            isScanning = TioManager.StartScan(null);
            UpdateCanRefresh();

            if (isScanning)
            {
                // Cancel only calls StopScan. The dialog is otherwise closed by ScanComplete once
                // the scan stops or fails.
                await LibraryDialog.LoadingShowAsync(Resources.AppResources.DeviceListScanWaitTitle, 
                    Resources.AppResources.DeviceListScanWaitMessage, 
                    Resources.AppResources.Cancel, 
                    () => TioManager.StopScan());
            }
        }

        /// <summary>
        /// Skips a device already in the list by ExternalDevice's own equality; callers add their
        /// own name-based checks on top of this.
        /// </summary>
        private void AddDeviceToList(ExternalDevice device)
        {
            if (!AvailableDevices.Contains(device))
            {
                AvailableDevices.Add(device);
            }
        }
        #region TioCallbacks
        public void OnDeviceConnected()
        {
            System.Console.WriteLine("DeviceListViewModel:OnDeviceConnected");
            // Dialog dismissal and navigation are marshalled to the main thread, because this is a
            // library callback.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await LibraryDialog.LoadingDismissAsync();
                await GoHome();
            });
        }

        public void OnDeviceDisconnected(bool success)
        {
            System.Console.WriteLine("DeviceListViewModel:OnDeviceDisconnected");
            // Disconnects the selected device on this callback, then leaves the page just as a
            // successful connect does.
            selectedDevice?.Disconnect();
            Device.BeginInvokeOnMainThread(async () =>
            {
                await LibraryDialog.LoadingDismissAsync();
                await GoHome();
            });
        }

        public void OnDeviceFound(BleDevice device)
        {
            System.Console.WriteLine("OnDeviceFound");
            Device.BeginInvokeOnMainThread(() =>
            {
                // Accepts a BLE device only if its name contains the filter and no listed device
                // has the same name and UID. For example, a second report from the same advertiser
                // is dropped.
                if (device.Name.Contains(NAME_FILTER) && AvailableDevices.SingleOrDefault(item => item.Name.Equals(device.Name) && item.UID.Equals(device.UUID)) == null)
                {
                    AddDeviceToList(new ExternalDevice(device));
                    OnPropertyChanged(nameof(IsListVisible));
                }
            });
        }

        /// <summary>
        /// Both scan-ending callbacks share ScanComplete.
        /// </summary>
        public void OnScanFailed()
        {
            System.Console.WriteLine("OnScanFailed");
            ScanComplete();
        }

        public void OnScanStopped()
        {
            System.Console.WriteLine("OnScanStopped");
            ScanComplete();
        }

        /// <summary>
        /// Only a switch to off reaches the user, as a popup on the main thread; a switch to on is
        /// just logged.
        /// </summary>
        public void OnBluetoothStateChanged(bool enabled)
        {
            if (enabled)
            {
                System.Console.WriteLine("Bluetooth enabled");
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ShowInfoPopup(Resources.AppResources.GenericDialogTitleInformation, Resources.AppResources.DeviceListInfoBluetoothOff);
                });
            }
        }
        #endregion TioCallbacks

        /// <summary>
        /// Clears isScanning before marshalling. On the main thread it then merges classic devices,
        /// raises IsListVisible only if something was added, re-enables refresh and closes the scan
        /// dialog.
        /// </summary>
        private void ScanComplete()
        {
            isScanning = false;
            Device.BeginInvokeOnMainThread(async () =>
            {
                var gotBtcDevices = AddBtcDevicesToTheList();
                if (gotBtcDevices)
                {
                    OnPropertyChanged(nameof(IsListVisible));
                }
                UpdateCanRefresh();
                await LibraryDialog.LoadingDismissAsync();
            });
        }

        /// <summary>
        /// Android only: classic Bluetooth devices are merged after the BLE scan. Duplicates are
        /// detected by the last five characters of the name. For example, "PelsaDex 01234" is
        /// skipped if any listed name contains "01234". Because the filter requires the
        /// eight-character "PelsaDex", Substring always has at least five characters to take.
        /// </summary>
        private bool AddBtcDevicesToTheList()
        {
            bool deviceAdded = false;
            if (App.Instance.IsOnAndroid)
            {
                foreach(var btcDevice in BluetoothClassic.ScanDevices())
                {
                    if (btcDevice.Name.Contains(NAME_FILTER))
                    {
                        var serialNumber = btcDevice.Name.Substring(btcDevice.Name.Length - "00000".Length);
                        if (!AvailableDevices.Any(device => device.Name.Contains(serialNumber)))
                        {
                            AddDeviceToList(new ExternalDevice(btcDevice));
                            deviceAdded = true;
                        }
                    }
                }
            }
            return deviceAdded;
        }

        /// <summary>
        /// Anything that is not an ExternalDevice is ignored, so a null selection leaves the
        /// previous choice armed.
        /// </summary>
        private void OnDeviceSelected(object item)
        {
            if (item is ExternalDevice device)
            {
                selectedDevice = device;
                IsConnectAvailable = true;
            }
        }

        /// <summary>
        /// Connect and refresh are disabled and the dialog is shown before any connection attempt.
        /// This keeps a second tap or a rescan from starting mid-connect.
        /// </summary>
        private async void OnConnectTapped()
        {
            if (selectedDevice == null)
            {
                return;
            }
            if (!TioManager.IsBluetoothEnabled())
            {
                await ShowInfoPopup(Resources.AppResources.Bluetooth, Resources.AppResources.BluetoothEnableRequest);
                return;
            }

            IsConnectAvailable = false;
            IsConnecting = true;
            await LibraryDialog.LoadingShowAsync(Resources.AppResources.ConnTitle, Resources.AppResources.PleaseWait, null, null);

            // The device is recorded as current and its info stored before connecting, so both
            // stay set even if connecting fails.
            App.Instance.ConnectedDevice = selectedDevice;
            ExternalDevice.StoreDeviceInfo(selectedDevice);
            if (await Connect())
            {
                if (PelsaDex.typemaj == PELSADEX_FIRMWARE_TYPE_MAJOR)
                {
                    await LibraryDialog.LoadingDismissAsync();
                    await GoHome();
                    PelsaDex.reconnect = true;
                }
            }
            else
            {
                selectedDevice?.Disconnect();

                await LibraryDialog.LoadingDismissAsync();
                await ShowInfoPopup(Resources.AppResources.ConnErr, Resources.AppResources.ConnErrString);

                // Re-arms connect only if a sudden disconnect has not cleared selectedDevice in
                // the meantime. Clearing IsConnecting also re-enables refresh.
                IsConnectAvailable = selectedDevice != null;
                IsConnecting = false;
            }
        }

        /// <summary>
        /// Drops the current selection, so connect stays disabled until a device from the new scan
        /// is picked.
        /// </summary>
        private void OnRefreshTapped()
        {
            IsConnectAvailable = false;
            selectedDevice = null;
            ScanForDevices();
        }

        /// <summary>
        /// Succeeds only when both the connection and the initial read succeed; the result also
        /// sets PelsaDex.IsConnected.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> Connect()
        {
            bool connected = false;
            if (await selectedDevice.Connect())
            {
                System.Console.WriteLine("Device connected, now read from it.");
                connected = await PelsaDex.ReadDevice();
                if (!connected)
                {
                    System.Console.WriteLine("Reading from the device failed.");
                }
            }
            PelsaDex.IsConnected = connected;
            return connected;
        }

        /// <summary>
        /// Adapts the classic Bluetooth event signature to OnSuddenDisconnect.
        /// </summary>
        private void BtClassicDisconnect(object sender, EventArgs args)
        {
            OnSuddenDisconnect();
        }

        /// <summary>
        /// Closes any loading dialog, forgets the selection and clears the list highlight on the
        /// main thread, so the next connect needs a fresh pick.
        /// </summary>
        private async void OnSuddenDisconnect()
        {
            await LibraryDialog.LoadingDismissAsync();
            selectedDevice = null;
            Device.BeginInvokeOnMainThread(() => devicesList.SelectedItem = null);
        }

        private async System.Threading.Tasks.Task ShowInfoPopup(string title, string message)
        {
            await App.GeneralNavigation.CurrentPage.DisplayAlert(title, message, Resources.AppResources.OK);
        }

        /// <summary>
        /// Pops one page off the shared navigation stack.
        /// </summary>
        static async System.Threading.Tasks.Task GoHome()
        {
            await App.GeneralNavigation.Navigation.PopAsync();
        }
    }
}
