using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using AndroidApp = Android.App.Application;

namespace LANLAVIO.TIO
{
    /// <summary>
    /// TIO implementation for Android
    /// </summary>
    public class BleImplementation : IBle
    {
        /// <summary>
        /// All state is static, so every BleImplementation instance shares one service binding, one
        /// callback target and one connection flag.
        /// </summary>
        static readonly string TAG = nameof(BleImplementation);
        static ServiceBinder serviceBinder = null;
        static ServiceConnection serviceConnection = null;
        static bool isBoundToService = false;
        static IManagerCallbacks callbacks = null;
        static Activity mainActivity = null;
        static bool Connected { get; set; } = false;
        /// <summary>
        /// Receives the asynchronous result of BindService in Initialise.
        /// </summary>
        class ServiceConnection : Java.Lang.Object, IServiceConnection
        {
            public void OnServiceConnected(ComponentName name, IBinder binder)
            {
                Log.Debug(TAG, "OnServiceConnected " + name.ClassName);
                // A repeated connect notice while already bound is ignored. A null binder leaves
                // isBoundToService false, so every forwarding method stays a no-op.
                if (!isBoundToService)
                {
                    isBoundToService = binder != null;
                    if (isBoundToService)
                    {
                        // The cast relies on BtService.OnBind returning its in-process
                        // ServiceBinder.
                        serviceBinder = (ServiceBinder)binder;
                        Log.Info(TAG, "Valid connection to the BtService");
                    }
                    else
                    {
                        Log.Error(TAG, "Not Connected to BtService");
                    }
                }
            }

            public void OnServiceDisconnected(ComponentName name)
            {
                Log.Verbose(TAG, "OnServiceDisconnected");
                // From here until the service binds again, all forwarding methods silently do
                // nothing.
                isBoundToService = false;
                serviceBinder = null;
            }
        }

        /// <summary>
        /// Initialise the BLE environment for Android
        /// </summary>
        public static void Initialise(Activity activity)
        {
            Log.Verbose(TAG, "Initialise");
            // The activity is kept for registering the state receiver and for starting the enable
            // request.
            mainActivity = activity;
            serviceConnection = new ServiceConnection();
            Intent serviceIntent = new Intent(AndroidApp.Context, typeof(BtService));
            // AutoCreate starts the service if needed. Binding completes later in
            // OnServiceConnected, and calls made before then are dropped because isBoundToService
            // is still false.
            AndroidApp.Context.BindService(serviceIntent, serviceConnection, Bind.AutoCreate);
            // InitialiseBluetooth registers this receiver on mainActivity, so Initialise must run
            // before it.
            stateChangeListener = new BluetoothStateChangeListener();
            isReceiverRegistered = false;
        }

        /// <summary>
        /// Destroy the BLE environment
        /// </summary>
        public static void Destroy()
        {
            Log.Verbose(TAG, "Destroy");
            // serviceConnection is assigned only in Initialise, so Destroy must follow Initialise.
            AndroidApp.Context.UnbindService(serviceConnection);
            // Unbinding brings no OnServiceDisconnected, so the binding is cleared here; a later
            // Initialise binds again.
            isBoundToService = false;
            serviceBinder = null;
            if (isReceiverRegistered)
            {
                mainActivity.UnregisterReceiver(stateChangeListener);
                isReceiverRegistered = false;
            }
        }

        private static BluetoothStateChangeListener stateChangeListener;
        private static bool isReceiverRegistered = false;

        /// <summary>
        /// Check if Bluetooth connection is enabled
        /// </summary>
        public bool IsBluetoothEnabled()
        {
            var bm = (BluetoothManager)AndroidApp.Context.GetSystemService(Context.BluetoothService);
            var ba = bm?.Adapter;
            // Also false when there is no Bluetooth manager or adapter, not only when the radio is
            // off.
            return ba != null && ba.IsEnabled;
        }

        /// <summary>
        /// Initialises the Bluetooth environment
        /// </summary>
        /// <returns>A boolean indicating whether the environment has been properly initialized</returns>
        public bool InitialiseBluetooth()
        {
            // Order matters: the BLE feature is checked first, then the radio state. The state
            // receiver is registered only when both pass.
            if (!IsBleCompatible())
            {
                return false;
            }

            if (!IsBluetoothEnabled())
            {
                // Returns false after asking the user. The caller has to call again once Bluetooth
                // is on before the state receiver is registered.
                RequestBluetoothEnable();
                return false;
            }

            // Adapter on/off changes are forwarded to the app through OnBluetoothStateChanged. The
            // receiver is registered once, and unregistered in Destroy.
            if (!isReceiverRegistered)
            {
                mainActivity.RegisterReceiver(stateChangeListener, new IntentFilter(BluetoothAdapter.ActionStateChanged));
                isReceiverRegistered = true;
            }
            return true;
        }

        /// <summary>
        /// Check if the device is Bluetooth Low Energy compatible
        /// </summary>
        bool IsBleCompatible()
        {
            return AndroidApp.Context.PackageManager.HasSystemFeature(PackageManager.FeatureBluetoothLe);
        }

        /// <summary>
        /// Request the Bluetooth to be enable from the Settings
        /// </summary>
        void RequestBluetoothEnable()
        {
            using (Intent enableBtIntent = new Intent(BluetoothAdapter.ActionRequestEnable))
            {
                // The user's answer goes to the activity's result handler under request code 1 and
                // is not read here. With no activity, nothing is shown.
                mainActivity?.StartActivityForResult(enableBtIntent, TioManager.BLE_REQUEST_CODE);
            }
        }

        /// <summary>
        /// Enable Bluetooth in the Device
        /// </summary>
        /// <param name="enable">Boolean to enable or disable Bluetooth</param>
        public void EnableBluetooth(bool enable)
        {
            if (enable)
            {
                RequestBluetoothEnable();
            }
            else
            {
                var bm = (BluetoothManager)AndroidApp.Context.GetSystemService(Context.BluetoothService);
                var ba = bm?.Adapter;
                // Switches the adapter off directly, without asking the user. Does nothing when
                // there is no adapter.
                ba?.Disable();
            }
        }

        /// <summary>
        /// Check if there is a device that has been connected
        /// </summary>
        /// <returns>A boolean indicating whether a device exists or not</returns>
        public bool IsDeviceConnected()
        {
            // Connected is changed only by OnDeviceConnected and OnDeviceDisconnected, so it
            // reflects the last connection event the service reported.
            return Connected;
        }

        /// <summary>
        /// Sets the BLE callbacks, to communicate with the TIO library
        /// </summary>
        public void SetManagerCallbacks(IManagerCallbacks managerCallbacks)
        {
            Log.Verbose(TAG, "SetManagerCallbacks");
            callbacks = managerCallbacks;
        }

        /// <summary>
        /// Start scanning for Devices
        /// 
        /// </summary>
        public void StartScan(string deviceName = null, string serviceUuid = null)
        {
            Log.Verbose(TAG, "StartScan");
            // Like the other forwarding methods, this does nothing while the service is not bound.
            if (isBoundToService)
            {
                serviceBinder.Service.StartScan(deviceName, serviceUuid);
            }
        }

        /// <summary>
        /// Stop scanning for devices
        /// </summary>
        public void StopScan()
        {
            Log.Verbose(TAG, "StopScan");
            if (isBoundToService)
            {
                serviceBinder.Service.StopScan();
            }
        }

        /// <summary>
        /// Connect To Device by its address
        /// </summary>
        /// <param name="device">Valid device</param>
        public bool ConnectToDevice(BleDevice device)
        {
            Log.Verbose(TAG, "ConnectToDevice");
            if (isBoundToService)
            {
                // The device's UUID field carries the address that OnDeviceFound stored. A null
                // device passes a null address, which matches no scanned device.
                return serviceBinder.Service.Connect(device?.UUID);
            }
            return false;
        }

        /// <summary>
        /// Discover all the Services available in the BLE device
        /// </summary>
        public void DiscoverServices()
        {
            Log.Verbose(TAG, "DiscoverServices");
            if (isBoundToService)
            {
                serviceBinder.Service.DiscoverServices();
            }
        }

        /// <summary>
        /// Check if there's any ongoing Bluetooth connections and disconnects it.
        /// </summary>
        public void Disconnect()
        {
            Log.Verbose(TAG, "Disconnect");
            if (isBoundToService)
            {
                serviceBinder.Service.Disconnect();
            }
        }

        /// <summary>
        /// Writes data to the TIO device
        /// </summary>
        /// <param name="id">Characteristic identifier</param>
        /// <param name="data">Bytes array to be writter in the BLE device</param>
        public void WriteCharacteristic(int id, byte[] data)
        {
            Log.Verbose(TAG, "WriteCharacteristic");
            if (isBoundToService)
            {
                serviceBinder.Service.WriteCharacteristic(id, data);
            }
        }

        /// <summary>
        /// Subscribes for notifications on a characteristic
        /// </summary>
        public void SubscribeToCharacteristic(int id)
        {
            Log.Verbose(TAG, "SubscribeToCharacteristic");
            if (isBoundToService)
            {
                serviceBinder.Service.SubscribeToCharacteristic(id);
            }
        }

        /// <summary>
        /// Callback for when a new TIO device is found
        /// </summary>
        /// <param name="device">New device</param>
        /// <param name="rssi">Radio Signal Strength</param>
        public static void OnDeviceFound(BluetoothDevice device, int rssi)
        {
            Log.Verbose(TAG, "OnDeviceFound, name:" + device?.Name + ", address:" + device?.Address);
            // The address is stored as the UUID, which is what ConnectToDevice hands back to the
            // service.
            callbacks?.OnDeviceFound(new BleDevice(device.Name, device.Address) { RSSI = rssi });
        }

        /// <summary>
        /// Callback for when scannig failed 
        /// </summary>
        public static void OnScanFailed()
        {
            Log.Verbose(TAG, "OnScanFailed");
            callbacks?.OnScanFailed();
        }

        /// <summary>
        /// Callback for when scan stopped
        /// </summary>
        public static void OnScanStopped()
        {
            Log.Verbose(TAG, "OnScanStopped");
            callbacks?.OnScanStopped();
        }

        /// <summary>
        /// Callback for when a device is connected
        /// </summary>
        public static void OnDeviceConnected()
        {
            Log.Verbose(TAG, "OnDeviceConnected");
            // The flag is set before the app is notified, so IsDeviceConnected is already true
            // inside the app's handler.
            Connected = true;
            callbacks?.OnDeviceConnected();
        }

        /// <summary>
        /// Callback for when a device is disconnected
        /// </summary>
        public static void OnDeviceDisconnected(int status)
        {
            Log.Verbose(TAG, "OnDeviceDisconnected");
            Connected = false;
            callbacks?.OnDeviceDisconnected(status);
        }

        /// <summary>
        /// Callback for when services are discovered
        /// </summary>
        public static void OnServicesDiscovered(bool success)
        {
            Log.Verbose(TAG, "OnServicesDiscovered");
            callbacks?.OnServicesDiscovered(success);
        }

        /// <summary>
        /// Callback for when a characterisit has been changed
        /// </summary>
        public static void OnCharacteristicChanged(int id, byte[] data)
        {
            // Runs once for every incoming notification.
            callbacks?.OnCharacteristicChanged(id, data);
        }

        /// <summary>
        /// Callback for when a characterisit has been written
        /// </summary>
        public static void OnCharacteristicWritten(int id, bool success)
        {
            Log.Verbose(TAG, "OnCharacteristicWritten");
            callbacks?.OnCharacteristicWritten(id, success);
        }

        /// <summary>
        /// Callback for when a device has been succesfuly subscribed for notifications
        /// </summary>
        public static void OnDescriptorWritten(int id, bool success)
        {
            Log.Verbose(TAG, "OnDescriptorWritten: " + success);
            // A failed subscription reaches the app as a disconnection with status 0. The link
            // itself is not closed here.
            if (success)
            {
                callbacks?.OnCharacteristicSubscribed(id);
            }
            else
            {
                callbacks?.OnDeviceDisconnected(0);
            }
        }

        /// <summary>
        /// Only the final On and Off states are forwarded; the transitional states are just logged.
        /// </summary>
        public class BluetoothStateChangeListener : BroadcastReceiver
        {
            public override void OnReceive(Context context, Intent intent)
            {
                if (BluetoothAdapter.ActionStateChanged.Equals(intent.Action))
                {
                    // int.MinValue is the default when the extra is absent, so a missing state
                    // matches no case.
                    switch (intent.GetIntExtra(BluetoothAdapter.ExtraState, int.MinValue))
                    {
                        case (int)State.Off:
                            System.Console.WriteLine("Bluetooth state has changed: STATE_OFF");
                            callbacks?.OnBluetoothStateChanged(false);
                            break;
                        case (int)State.TurningOn:
                            System.Console.WriteLine("Bluetooth state has changed: STATE_TURNING_ON");
                            break;
                        case (int)State.On:
                            System.Console.WriteLine("Bluetooth state has changed: STATE_ON");
                            callbacks?.OnBluetoothStateChanged(true);
                            break;
                        case (int)State.TurningOff:
                            System.Console.WriteLine("Bluetooth state has changed: STATE_TURNING_OFF");
                            break;
                    }
                }
            }
        }
    }
}
