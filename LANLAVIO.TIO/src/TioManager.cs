/*
 * Manages one Bluetooth LE link to a TIO peripheral through the platform IBle service that
 * Xamarin.Forms DependencyService resolves. Connecting is a step-by-step state machine:
 * ConnectToDevice starts the GATT connection, and each platform callback in ManagerCallbacks moves
 * it on. The steps are service discovery, subscribing to TX_CREDITS then TX, granting local
 * credits, and waiting for remote credits before the listener hears the device is connected. Data
 * flow is credit based: SendData spends one remote credit per chunk of up to 20 bytes, and each
 * received packet spends a local credit that is topped back up to 255. Static fields and
 * TaskCompletionSource objects are shared between the awaiting code and the callbacks that
 * complete them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LANLAVIO.TIO
{
    public class TioManager
    {
        public const int BLE_REQUEST_CODE = 1;

        /// <summary>
        /// True only when the stored flag is set and the platform also reports a connected device,
        /// so a link dropped at the platform level reads as false even before OnDeviceDisconnected
        /// runs.
        /// </summary>
        public static bool IsConnected
        {
            get { return Instance._isConnected && DependencyService.Get<IBle>().IsDeviceConnected(); }
            private set { Instance._isConnected = value; }
        }

        /// <summary>
        /// Set by ConnectToDevice and cleared by Connected or by a final disconnect, so it covers
        /// the whole multi-step connection flow.
        /// </summary>
        public static bool IsConnecting { get; private set; } = false;
        /// <summary>
        /// The setter ignores new values while a scan is running, so a scan in progress keeps the
        /// mode it started with.
        /// </summary>
        public static bool ScanOnce 
        { 
            get { return scanOnce; }
            set { if (!isScanning) { scanOnce = value; } }
        }

        internal static short ScanTimeout { get; set; } = SCAN_TIMEOUT;
        internal static bool IsScanCancelled { get; set; } = false;
        /// <summary>
        /// Kept so OnScanEnded can restart a repeating scan with the same name filter; cleared once
        /// a device connects.
        /// </summary>
        private static string searchDeviceName = null;


        #region Private Fields
        private bool _isConnected;
        private static TioManager _instance = null;
        private static BleDevice Device { get; set; } = null;
        private readonly ManagerCallbacks managerCallbacks;
        private ITioCallbacks uiListener;
        private Action<byte[], int> onDataReceivedHandler;
        /// <summary>
        /// Local credits are how many packets the peripheral may still send to us; remote credits
        /// are how many chunks we may still write to it.
        /// </summary>
        private static volatile int mLocalCredits = 0;
        private static volatile int mRemoteCredits = 0;
        /// <summary>
        /// Set by the RX_CREDITS write callback and read when the 200 ms grant timeout fires.
        /// </summary>
        private static volatile bool mRxCreditsGranted = false;
        /// <summary>
        /// Set when a direct connect fails in repeating-scan mode, so OnDeviceFound reconnects once
        /// the same device shows up in a scan.
        /// </summary>
        private static bool waitingForDevice = false;
        private static bool scanOnce = true;

        /// <summary>
        /// Counts reconnect attempts after status 133 during CONNECT_TO_GATT; reset by each
        /// ConnectToDevice call.
        /// </summary>
        private int numberOfConnectionRetries = 0;
        private static bool isScanning = false;

        /// <summary>
        /// Local credits are always topped up to this value, which also fits in the single byte
        /// written to RX_CREDITS.
        /// </summary>
        private const int MAX_RX_CREDITS_COUNT = 255;
        private const int DEFAULT_MIN_RX_CREDITS_COUNT = 0;
        /// <summary>
        /// Chunk size used by SendData; each chunk costs one remote credit.
        /// </summary>
        private const int MAX_TX_DATA_SIZE = 20;
        private const int TX_TIMEOUT_MS = 2000;
        private const int CREDITS_TIMEOUT_MS = 200;

        private const int NUMBER_OF_CONNECTION_RETRIES = 3;

        /// <summary>
        /// Steps run in declaration order; callbacks compare the current state before advancing, so
        /// events that arrive out of step are ignored.
        /// </summary>
        private enum ConnectionProcessState { DEFAULT, CONNECT_TO_GATT, DISCOVER_SERVICES, SUB_TO_TX_CREDITS, SUB_TO_TX, GRANT_CREDITS, WAIT_FOR_REMOTE_CREDITS, CONNECTED }
        private static ConnectionProcessState connectionProcessState = ConnectionProcessState.DEFAULT;
        /// <summary>
        /// Each of these is created just before an await and completed either by a callback or by a
        /// timeout, whichever comes first.
        /// </summary>
        private static TaskCompletionSource<bool> creditsCompletion = null;
        private static TaskCompletionSource<bool> creditsGranted = null;
        private static TaskCompletionSource<bool> writeCompletion = null;
        #endregion

        #region Constants

        internal const int SCAN_TIMEOUT = 10000;
        internal const int SERVICE_DISCOVERY_TIMEOUT = 3000;
        internal const string TIO_SERVICE_UUID = "0000FEFB-0000-1000-8000-00805F9B34FB";
        internal const string CCC_BITS_UUID = "00002902-0000-1000-8000-00805F9B34fB";

        #endregion

        #region Constructors
        /// <summary>
        /// Private so only Instance creates it; registering the callbacks here means platform
        /// events reach this manager as soon as the singleton exists.
        /// </summary>
        private TioManager()
        {
            managerCallbacks = new ManagerCallbacks();
            DependencyService.Get<IBle>().SetManagerCallbacks(managerCallbacks);
        }
        #endregion

        #region Static Start Functions

        /// <summary>
        /// Created on first use; the static members all route through this single instance.
        /// </summary>
        public static TioManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new TioManager();

                return _instance;
            }
        }

        /// <summary>
        /// The scan mode only changes if no scan is running, because the ScanOnce setter is used.
        /// </summary>
        public static void Initialise(bool scanOnce = true, short scanTimeout = SCAN_TIMEOUT, ITioCallbacks listener = null)
        {
            ScanOnce = scanOnce;
            ScanTimeout = scanTimeout;
            Instance.uiListener = listener;
        }

        public static bool IsBluetoothEnabled()
        {
            return DependencyService.Get<IBle>().IsBluetoothEnabled();
        }

        public static bool InitialiseBluetooth()
        {
            return DependencyService.Get<IBle>().InitialiseBluetooth();
        }

        public static void EnableBluetooth(bool enable)
        {
            DependencyService.Get<IBle>().EnableBluetooth(enable);

        }

        public static string GetConnectedDeviceName()
        {
            return Device?.Name;
        }

        public void SetListener(ITioCallbacks listener)
        {
            uiListener = listener;
        }

        /// <summary>
        /// Returns false without scanning while connected; OnScanEnded relies on this to stop
        /// restarting scans once a link is up.
        /// </summary>
        public static bool StartScan(string deviceName = null)
        {
            if (IsConnected)
            {
                return false;
            }

            IsScanCancelled = false;

            // In single-scan mode the remembered device and the pending reconnect are cleared, so
            // an earlier target cannot trigger a connect from this scan's results.
            if (ScanOnce)
            {
                //If scanning for only one device, remove all device data from the start
                Device = null;
                waitingForDevice = false;
            }

            searchDeviceName = deviceName;
            Console.WriteLine("Start scan for device named: " + deviceName);
            //Start BLE scanning
            DependencyService.Get<IBle>().StartScan(deviceName, TioManager.TIO_SERVICE_UUID);
            isScanning = true;
            return true;
        }

        /// <summary>
        /// Setting the cancel flag first stops OnScanEnded from starting a new scan when the
        /// platform reports the stop.
        /// </summary>
        public static void StopScan()
        {
            IsScanCancelled = true;
            DependencyService.Get<IBle>().StopScan();
        }

        /// <summary>
        /// Resets both credit counts and the retry counter, then starts the state machine at
        /// CONNECT_TO_GATT, which returns the platform's connect result.
        /// </summary>
        public static bool ConnectToDevice(BleDevice device)
        {
            mLocalCredits = 0;
            mRemoteCredits = 0;

            //sets retryCount to 0
            Instance.numberOfConnectionRetries = 0;

            //sets connected state to false
            IsConnected = false;
            Device = device;

            //start the connection process flow
            IsConnecting = Instance.HandleConnectionProcess(ConnectionProcessState.CONNECT_TO_GATT);
            // In repeating-scan mode a failed direct connect is still reported as connecting, and
            // the device is connected later when OnDeviceFound sees its UUID.
            if (!IsConnecting && !ScanOnce)
            {
                IsConnecting = waitingForDevice = true;
            }
            return IsConnecting;
        }

        public static void Disconnect()
        {
            DependencyService.Get<IBle>().Disconnect();
        }
        #endregion

        #region Public Functions

        public void SetOnReceivedDataHandler(Action<byte[], int> handler)
        {
            onDataReceivedHandler = handler;
        }

        /// <summary>
        /// Returns false for null or empty input, when no remote credit arrives within 2000 ms, or
        /// when a write fails or goes unconfirmed within 2000 ms; earlier chunks may already have
        /// been sent.
        /// </summary>
        public static async Task<bool> SendData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            // split data into 20-byte chunks
            int modulo = data.Length % MAX_TX_DATA_SIZE;
            var newDataToTransmit = new byte[data.Length];
            Array.Clear(newDataToTransmit, 0, newDataToTransmit.Length);
            Array.Copy(data, newDataToTransmit, data.Length);

            int numberOfTransmissions = data.Length / MAX_TX_DATA_SIZE;
            var buffer = new byte[MAX_TX_DATA_SIZE];
            for (int i = 0; i < numberOfTransmissions; i++)
            {
                // OnCreditsReceived completes this with true; if no credits arrive, the timeout
                // completes it with whether any remote credits exist by then.
                creditsCompletion = new TaskCompletionSource<bool>();
                if (mRemoteCredits <= 0)
                {
                    using CancellationTokenSource ct = new CancellationTokenSource(TX_TIMEOUT_MS);
                    ct.Token.Register(() => creditsCompletion?.TrySetResult(mRemoteCredits > 0));

                    if (!await creditsCompletion.Task)
                    {
                        return false;
                    }
                }

                // The same 20-byte buffer is reused for every full chunk.
                Array.Copy(newDataToTransmit, i * MAX_TX_DATA_SIZE, buffer, 0, MAX_TX_DATA_SIZE);

                writeCompletion = new TaskCompletionSource<bool>();
                DependencyService.Get<IBle>().WriteCharacteristic(TioCharacteristics.RX, buffer);

                using CancellationTokenSource cancelWriteSource = new CancellationTokenSource(TX_TIMEOUT_MS);
                // OnCharacteristicWritten for RX completes this with the write result; otherwise
                // it becomes false after 2000 ms.
                cancelWriteSource.Token.Register(() => writeCompletion?.TrySetResult(false));

                if (!await writeCompletion.Task)
                {
                    return false;
                }
                // One credit is spent only after the write is confirmed.
                mRemoteCredits--; //decrease the remote credits by 1
            }

            if (modulo != 0)
            {
                creditsCompletion = new TaskCompletionSource<bool>();

                if (mRemoteCredits <= 0)
                {
                    using CancellationTokenSource ct = new CancellationTokenSource(TX_TIMEOUT_MS);
                    ct.Token.Register(() => creditsCompletion?.TrySetResult(mRemoteCredits > 0));

                    if (!await creditsCompletion.Task)
                    {
                        return false;
                    }
                }

                // The tail gets its own buffer sized to the remainder, so no padding bytes are
                // sent.
                buffer = new byte[modulo];
                Array.Copy(newDataToTransmit, numberOfTransmissions * MAX_TX_DATA_SIZE, buffer, 0, modulo);

                writeCompletion = new TaskCompletionSource<bool>();
                DependencyService.Get<IBle>().WriteCharacteristic(TioCharacteristics.RX, buffer);

                using CancellationTokenSource cancelWriteSource = new CancellationTokenSource(TX_TIMEOUT_MS);
                cancelWriteSource.Token.Register(() => writeCompletion?.TrySetResult(false));

                if (!await writeCompletion.Task)
                {
                    return false;
                }
                mRemoteCredits--; //decrease the remote credits by 1
            }
            return true;
        }
        #endregion

        #region Connection Process Functions

        /// <summary>
        /// Returns false only when the platform's GATT connect call fails; every other step returns
        /// true and waits for a callback to move to the next state.
        /// </summary>
        private bool HandleConnectionProcess(ConnectionProcessState newState)
        {
            connectionProcessState = newState;

            switch (connectionProcessState)
            {
                case ConnectionProcessState.CONNECT_TO_GATT:
                    bool result = DependencyService.Get<IBle>().ConnectToDevice(Device);

                    // A scan still running when the connect succeeds is stopped.
                    if (result && isScanning)
                    {
                        StopScan();
                    }
                    return result;

                case ConnectionProcessState.DISCOVER_SERVICES:
                    DependencyService.Get<IBle>().DiscoverServices();
                    break;

                case ConnectionProcessState.SUB_TO_TX_CREDITS:
                    DependencyService.Get<IBle>().SubscribeToCharacteristic(TioCharacteristics.TX_CREDITS);
                    break;

                case ConnectionProcessState.SUB_TO_TX:
                    DependencyService.Get<IBle>().SubscribeToCharacteristic(TioCharacteristics.TX);
                    break;

                case ConnectionProcessState.GRANT_CREDITS:
                    // The returned task is not awaited here; the RX_CREDITS write callback is what
                    // moves the flow to WAIT_FOR_REMOTE_CREDITS.
                    GrantLocalCredits();
                    break;

                //Wait until the Remote credits count becomes more than zero
                case ConnectionProcessState.WAIT_FOR_REMOTE_CREDITS:
                    // Credits may already have arrived before this step, so the flow connects at
                    // once; otherwise OnCreditsReceived moves it to CONNECTED later.
                    if (mRemoteCredits > 0)
                    {
                        connectionProcessState = ConnectionProcessState.CONNECTED;
                        Connected();
                    }
                    break;
                case ConnectionProcessState.CONNECTED:
                    Connected();
                    break;
            }
            return true;
        }

        private void Connected()
        {
            IsConnected = true;
            IsConnecting = false;
            if (uiListener != null)
            {
                uiListener.OnDeviceConnected();
            }
        }

        /// <summary>
        /// Tops local credits up to 255 and writes the new total to RX_CREDITS, then waits up to
        /// 200 ms for the write result. Example: with 3 credits left it adds 252. It returns false
        /// when already full or when the grant is not confirmed.
        /// </summary>
        private static async Task<bool> GrantLocalCredits()
        {
            int localDesireCredits = MAX_RX_CREDITS_COUNT - mLocalCredits;
            if (localDesireCredits == 0)
            {
                return false;
            }

            mLocalCredits += localDesireCredits;
            mRxCreditsGranted = false;

            // The total never exceeds 255, so the mask keeps the whole value in one byte.
            byte[] creditsData = { (byte)(mLocalCredits & 0xFF) };

            DependencyService.Get<IBle>().WriteCharacteristic(TioCharacteristics.RX_CREDITS, creditsData);

            creditsGranted = new TaskCompletionSource<bool>();
            using (CancellationTokenSource ct = new CancellationTokenSource(CREDITS_TIMEOUT_MS))
            {
                // On timeout the result is whatever the write callback last stored, so a write
                // confirmed before the timeout still counts.
                ct.Token.Register(() => creditsGranted?.TrySetResult(mRxCreditsGranted));

                if (!await creditsGranted.Task)
                {
                    // The peripheral got no credits, so the count goes back and a later call grants
                    // them again.
                    mLocalCredits -= localDesireCredits;
                    return false;
                }
                return true;
            }
        }
        #endregion

        #region Class Implementing IManagerCallbacks
        private class ManagerCallbacks : IManagerCallbacks
        {
            /// <summary>
            /// Routes notifications by characteristic id; TX carries data and TX_CREDITS carries
            /// credit grants from the peripheral, and any other id is dropped.
            /// </summary>
            public void OnCharacteristicChanged(int id, byte[] data)
            {
                switch (id)
                {
                    case TioCharacteristics.TX:
                        OnByteDataReceived(data);
                        break;
                    case TioCharacteristics.TX_CREDITS:
                        OnCreditsReceived(data);
                        break;

                    default:
                        break;
                }

            }

            /// <summary>
            /// Data is delivered only while connected; packets that arrive during setup are dropped
            /// and cost no credit.
            /// </summary>
            private static async void OnByteDataReceived(byte[] rxData)
            {
                if (IsConnected)
                {
                    // Each packet spends one local credit; at zero or below, new credits are
                    // granted before the data goes to the handler.
                    if (--mLocalCredits <= 0)
                    {
                        await Task.Run(async () =>
                        {
                            return await GrantLocalCredits();
                        });
                    }
                    // The handler receives the packet and its length.
                    Instance.onDataReceivedHandler?.Invoke(rxData, rxData.Length);
                }
            }

            /// <summary>
            /// Completing creditsCompletion wakes a SendData call that is waiting for credits.
            /// </summary>
            private static void OnCreditsReceived(byte[] crData)
            {
                // The first byte is the number of new credits, 0 to 255, added to the current
                // count.
                mRemoteCredits += crData[0];
                creditsCompletion?.TrySetResult(true);

                // The remote credits that finish the connection flow arrive here.
                if (mRemoteCredits > 0 && connectionProcessState == ConnectionProcessState.WAIT_FOR_REMOTE_CREDITS)
                {
                    Instance.HandleConnectionProcess(ConnectionProcessState.CONNECTED);
                }
            }

            /// <summary>
            /// TX_CREDITS is subscribed before TX; each confirmation moves the flow only from the
            /// matching state.
            /// </summary>
            public void OnCharacteristicSubscribed(int id)
            {
                switch (id)
                {
                    case TioCharacteristics.TX:
                        if (connectionProcessState == ConnectionProcessState.SUB_TO_TX)
                        {
                            Instance.HandleConnectionProcess(ConnectionProcessState.GRANT_CREDITS);
                        }
                        break;
                    case TioCharacteristics.TX_CREDITS:
                        if (connectionProcessState == ConnectionProcessState.SUB_TO_TX_CREDITS)
                        {
                            Instance.HandleConnectionProcess(ConnectionProcessState.SUB_TO_TX);
                        }
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// RX results complete SendData's pending write; RX_CREDITS results complete
            /// GrantLocalCredits and, during setup, advance the flow.
            /// </summary>
            public void OnCharacteristicWritten(int id, bool success)
            {
                switch (id)
                {
                    case TioCharacteristics.RX:
                        writeCompletion?.TrySetResult(success);
                        break;

                    case TioCharacteristics.RX_CREDITS:
                        // Stored as well as signalled so the 200 ms timeout in GrantLocalCredits
                        // can read it.
                        mRxCreditsGranted = success;
                        creditsGranted?.TrySetResult(success);
                        if (success && connectionProcessState == ConnectionProcessState.GRANT_CREDITS)
                        {
                            Instance.HandleConnectionProcess(ConnectionProcessState.WAIT_FOR_REMOTE_CREDITS);
                        }
                        break;

                    default:
                        break;
                }
            }

            /// <summary>
            /// The GATT link is up, so the flow moves to service discovery and the pending
            /// reconnect target is cleared.
            /// </summary>
            public void OnDeviceConnected()
            {
                Instance.HandleConnectionProcess(ConnectionProcessState.DISCOVER_SERVICES);
                searchDeviceName = null;
                waitingForDevice = false;
            }

            /// <summary>
            /// Status 133 during CONNECT_TO_GATT is retried while the counter is below 3, which
            /// allows three retries. Reaching the listener, clearing state and forgetting the
            /// device only happen when a listener is set.
            /// </summary>
            public void OnDeviceDisconnected(int status)
            {
                IsConnected = false;
                if (Instance.uiListener != null)
                {

                    //if the status is "Error: 133" (GATT 133) and previous connection state is connectToGatt, retry the connection
                    if (status == 133 && (connectionProcessState == ConnectionProcessState.CONNECT_TO_GATT))
                    {
                        // Post-increment: counts 0, 1 and 2 retry, and a fourth status 133 falls
                        // through to a disconnect.
                        if (Instance.numberOfConnectionRetries++ < NUMBER_OF_CONNECTION_RETRIES)
                        {
                            Instance.HandleConnectionProcess(ConnectionProcessState.CONNECT_TO_GATT);
                            return;
                        }
                    }
                    IsConnecting = false;
                    waitingForDevice = false;

                    // The listener gets true only when the status is 0.
                    Instance.uiListener.OnDeviceDisconnected(status == 0);
                    Device = null;
                }
            }

            public void OnDeviceFound(BleDevice device)
            {
                Instance.uiListener?.OnDeviceFound(device);

                // Reconnects only when a reconnect is pending and the found device's UUID matches
                // the remembered device.
                if (waitingForDevice && Device != null && Device.UUID.Equals(device.UUID))
                {
                    StopScan();
                    ConnectToDevice(Device);
                }
            }

            /// <summary>
            /// Notifies the listener, then starts another scan with the same name filter unless
            /// ScanOnce is set or the scan was cancelled. StartScan returns false while connected,
            /// which leaves isScanning false.
            /// </summary>
            private void OnScanEnded(bool failed = false)
            {
                if (failed)
                {
                    Instance.uiListener?.OnScanFailed();
                }
                else
                {
                    Instance.uiListener?.OnScanStopped();
                }

                if (!ScanOnce && !IsScanCancelled)
                {
                    isScanning = StartScan(searchDeviceName);
                }
                else
                {
                    isScanning = false;
                }
            }

            public void OnScanFailed()
            {
                OnScanEnded(true);
            }

            public void OnScanStopped()
            {
                OnScanEnded();
            }

            /// <summary>
            /// A failed discovery disconnects, which reaches the listener through
            /// OnDeviceDisconnected.
            /// </summary>
            public void OnServicesDiscovered(bool success)
            {
                if (success)
                {
                    Instance.HandleConnectionProcess(ConnectionProcessState.SUB_TO_TX_CREDITS);
                }
                else
                {
                    Disconnect();
                }
            }

            public void OnBluetoothStateChanged(bool enabled)
            {
                Instance.uiListener?.OnBluetoothStateChanged(enabled);
            }

        }

        #endregion
    }
}
