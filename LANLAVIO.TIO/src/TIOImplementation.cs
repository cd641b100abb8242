/*
 * Android implementation of the BLE contract that forwards nearly every call to the static
 * Connection class. Init must run first, because the compatibility check and the enable request
 * use the stored activity, and InitialiseBluetooth passes the stored context to
 * Connection.Initialise. The handler setters write into Connection's static members, except the
 * scan-complete handler, which is kept on this instance and passed along each time StartScan runs.
 */
using Android.Bluetooth;
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Android.Content.PM;
using Android;
using Android.Content;
using Android.Support.V4.App;
using Android.Support.Design.Widget;
using Android.App;

namespace LANLAVIO.TIO
{
    public class TIOImplementation : ITIO
    {
        /// <summary>
        /// Request code given to StartActivityForResult for the enable-Bluetooth prompt, so the
        /// activity's result callback can recognise that reply.
        /// </summary>
        public static readonly int BleRequestCode = 1;

        /// <summary>
        /// These are set only by Init and stay null until then, so members that use them throw a
        /// NullReferenceException if Init was skipped.
        /// </summary>
        static Xamarin.Forms.Platform.Android.FormsAppCompatActivity activity = null;
        static Context appContext = null;

        public static Action onDisconnectHandler = null;

        public const bool USE_UI_THREAD = false;
        private static readonly int SCAN_INTERVAL = 5000;

        /// <summary>
        /// Held per instance, so a handler set on one instance is not used by scans started from
        /// another.
        /// </summary>
        Action onScanComplete;

        public static void Init(Xamarin.Forms.Platform.Android.FormsAppCompatActivity current, Context thisContext)
        {
            activity = current;
            appContext = thisContext;

        }

        public Task<bool> ConnectToDevice(IBLEDevice device)
        {
            
            // device.UUID is looked up as an address in Connection's device list, so only devices
            // found there can connect, and an unknown one yields false.
            return Task.Run(async () => {
                BluetoothDevice connectingDevice = Connection.RetrieveDeviceFromListByAddress(device.UUID);

                if (connectingDevice == null)
                    return false;
                
                // Any exception from CreateConnection is reported as false, so callers see failure
                // as a result value rather than a faulted task.
                try
                {
                    return await Connection.CreateConnection(connectingDevice);
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        public async Task<bool> Disconnect()
        {
            return await Connection.Disconnect();
        }

        public string GetConnectedDeviceName()
        {
            return Connection.ConnectedDevice.Name;
        }

        public bool InitialiseBluetooth() {
            // Without BLE support, Connection is never initialised and false is returned.
            if (!IsBleCompatible()) // If BLE is not supported by the device, initialisation fails
                return false;
            
            STTrace.SetTraceEnable(false);
            Connection.Initialise(appContext);
            
            // False here can also mean BLE works but Bluetooth is switched off, which
            // SetBluetooth(true) can ask the user to change.
            return IsBluetoothEnabled(); // Return if BLE is enabled on the device
        }

        public bool IsBleCompatible() {
            return  activity.PackageManager.HasSystemFeature(PackageManager.FeatureBluetoothLe); // Checks if device supports BLE compatibility
        }

        public bool IsBluetoothEnabled() {
            return Connection.Adapter.IsEnabled; 
        }

        public bool IsConnected() {
            return Connection.IsConnected;
        }

        void RequestBluetoothEnable() {
            Intent enableBluetoothIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
            // The user answers in a system dialog, and the outcome arrives later in the activity's
            // result callback tagged with BleRequestCode, not as a return value here.
            activity.StartActivityForResult(enableBluetoothIntent, BleRequestCode);
        }

        // Request or disable the use of bluetooth
        public void SetBluetooth(bool enable) {
            // Enabling asks the user, while disabling turns the adapter off directly with no
            // prompt.
            if (enable)
                RequestBluetoothEnable();
            else
                Connection.Adapter.Disable();
        }

        public void SetOnDeviceFoundHandler(Action<IBLEDevice> handler) {
            Connection.OnDeviceFound = handler;
        }

        public void SetOnReceivedDataHandler(Action<byte[], int> handler) {
            Connection.OnDataReceived = handler;
        }

        public void SetOnScanCompleteHandler(Action handler) {
            this.onScanComplete = handler;
        }

        public void StartScan() {
            // The handler is read at call time, so SetOnScanCompleteHandler must run before
            // StartScan to take effect for that scan.
            Connection.StartScan(SCAN_INTERVAL, this.onScanComplete);
        }

        public void StopScan() {
            Connection.StopScan();
        }

        public async Task<bool> TransmitData(byte[] data)
        {
            return await Connection.SendData(data);
        }

        public void SetOnDeviceFoundHandler(Action<object> handler)
        {
            Connection.OnDeviceFound = handler;
        }

        public void SetOnSuddenDisconnectHandler(Action handler)
        {
            Connection.OnSuddenDisconnect = handler;
        }

        public void SetOnConnect(Action handler) {
            Connection.OnConnect = handler;
        }

        public void SetOnDisconnect(Action handler) {
            Connection.OnDisconnect = handler;
        }

        /// <summary>
        /// Being async void, callers cannot await or observe the credit grant, and it may finish
        /// after this method returns.
        /// </summary>
        public async void ResetCreditsCount()
        {
            await Connection.GrantLocalCredits();
        }
    }
}
