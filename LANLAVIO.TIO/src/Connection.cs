/*
 * Manages one Bluetooth Low Energy link to a peripheral through static state, with credit-based
 * flow control in both directions. A caller runs Initialise with a context, then StartScan; the
 * scan callbacks fill a discovered-device list and raise OnDeviceFound.
 * RetrieveDeviceFromListByAddress picks a device from that list, and CreateConnection runs the
 * connect, discovery, subscription and credit steps in order. The nested GattListener takes the
 * platform callbacks and updates the shared status fields and TaskCompletionSource objects, which
 * the waiting methods poll or await. SendData splits outgoing bytes into 20-byte writes that each
 * spend one remote credit, while each incoming Tx notification spends one local credit and can
 * trigger a new grant.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Android.Content;
using Android.Bluetooth;
using Java.Util;
using System.Linq;
using Android.Bluetooth.LE;
using Android.OS;
using Android.Runtime;

namespace LANLAVIO.TIO
{
    public static class Connection
    {
        //--------------------------------------------------------
        #region Static Constants
        //--------------------------------------------------------
        static readonly UUID TIO_SERVICE_UUID = UUID.FromString("0000FEFB-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Rx is the characteristic this side writes outgoing data to, and Tx is the one whose
        /// notifications carry incoming data. The credits pair follows the same directions: this
        /// side writes Rx credits and receives Tx credits.
        /// </summary>
        static readonly UUID UART_RX_UUID = UUID.FromString("00000001-0000-1000-8000-008025000000");
        static readonly UUID UART_TX_UUID = UUID.FromString("00000002-0000-1000-8000-008025000000");
        static readonly UUID UART_RX_CREDITS_UUID = UUID.FromString("00000003-0000-1000-8000-008025000000");
        static readonly UUID UART_TX_CREDITS_UUID = UUID.FromString("00000004-0000-1000-8000-008025000000");
        /// <summary>
        /// Discovery records the two MTU characteristics when they are present, but connecting does
        /// not require them.
        /// </summary>
        static readonly UUID UART_RX_MTU_UUID = UUID.FromString("00000009-0000-1000-8000-008025000000");
        static readonly UUID UART_TX_MTU_UUID = UUID.FromString("0000000A-0000-1000-8000-008025000000");
        /// <summary>
        /// The standard Client Characteristic Configuration descriptor. Writing an enable value to
        /// it turns on notifications or indications for the characteristic that owns it.
        /// </summary>
        static readonly UUID CCC_BITS_UUID = UUID.FromString("00002902-0000-1000-8000-00805F9B34fB");
        #endregion
        //--------------------------------------------------------
        #region Static Fields
        //--------------------------------------------------------
        const int MAX_RX_CREDITS_COUNT = 255;
        const int DEFAULT_MIN_RX_CREDITS_COUNT = 0;
        /// <summary>
        /// Payload size of one outgoing write. SendData cuts data into chunks of this size, so 45
        /// bytes go out as 20, 20 and 5.
        /// </summary>
        const int MAX_TX_DATA_SIZE = 20;

        /// <summary>
        /// True on API level 23 and above. It selects the BluetoothLeScanner path in StartScan,
        /// StopScan and RetrieveDeviceFromListByAddress; otherwise the adapter's older LE scan is
        /// used.
        /// </summary>
        static readonly bool isOverLollipop = (int)Build.VERSION.SdkInt > 22;

        private static int mInstanceCount;
        private static int mInstanceId;
        private static int mAndroidVersionMain;

        /// <summary>
        /// StartScan uses this handler to post the delayed stop of a scan.
        /// </summary>
        private static Android.OS.Handler mHandler = new Android.OS.Handler();

        private static BluetoothManager mBluetoothManager;
        private static BluetoothAdapter mBluetoothAdapter;
        /// <summary>
        /// Set by CreateConnection. CreateGattConnection reads it to open the GATT client.
        /// </summary>
        private static BluetoothDevice mDevice;
        /// <summary>
        /// The current GATT client. Each callback compares its gatt argument with this field to
        /// drop events from older clients. The disconnected branch of OnConnectionStateChange sets
        /// it back to null.
        /// </summary>
        private static BluetoothGatt mGatt;

        /// <summary>
        /// GattListener callbacks write these status fields, and spin loops on pool threads read
        /// them. volatile makes each loop see the callback's write. Each request resets its field
        /// to WAITING first, so the waiter does not read a result left over from an earlier
        /// request.
        /// </summary>
        private static volatile SuccessStatus mGattConnection = SuccessStatus.WAITING;
        private static volatile SuccessStatus mGattDisconnect = SuccessStatus.WAITING;
        private static volatile SuccessStatus mGattCharacteristicsDiscovered = SuccessStatus.WAITING;

        private static volatile SuccessStatus mTxSubscribed = SuccessStatus.WAITING;
        private static volatile SuccessStatus mTxCreditsSubscribed = SuccessStatus.WAITING;
        private static volatile SuccessStatus mTxMtuSubscribed = SuccessStatus.WAITING;

        /// <summary>
        /// mLocalCredits counts the packets the peripheral may still send to this side.
        /// mRemoteCredits counts the packets this side may still write. CreateConnection resets
        /// both to 0.
        /// </summary>
        private static volatile SuccessStatus mRxCreditsGranted = SuccessStatus.WAITING;
        private static volatile int mLocalCredits = 0;
        private static volatile int mRemoteCredits = 0;

        private static bool mScanning = false;

        private static Scanner scanner = new Scanner();
        private static ScanCallbackExtended mScanCallback = new ScanCallbackExtended();
        private static object dataSendLock = new object();

        static GattListener mGattListener;
        static BluetoothGattService mGattService;
        static BroadcastReceiver mBondingReceiver;
        static BroadcastReceiver mPairingReceiver;
        static BroadcastReceiver mAclDisconnectedReceiver;
        /// <summary>
        /// Set by Initialise and null until then. CreateConnection and CreateGattConnection both
        /// dereference it.
        /// </summary>
        static Context mApplicationContext;

        public static bool IsConnected { get; private set; } = false;

        /// <summary>
        /// Invoked with each incoming Tx payload and its length. When that packet used up the last
        /// local credit, the call comes only after the new grant has finished.
        /// </summary>
        public static Action<byte[], int> OnDataReceived { get; set; } = null;
        public static Action<IBLEDevice> OnDeviceFound { get; set; } = null;
        /// <summary>
        /// OnConnectionStateChange raises this whenever a state change arrives with a non-success
        /// status, in either the connected or the disconnected branch.
        /// </summary>
        public static Action OnSuddenDisconnect { get; set; } = null;
        public static Action OnConnect { get; set; } = null;
        public static Action OnDisconnect { get; set; } = null;

        // Transmission characteristics listeners
        static TaskCompletionSource<bool> tcsGattConnection = null;
        static TaskCompletionSource<bool> tcsDisconnection = null;
        /// <summary>
        /// Each GrantLocalCredits call replaces this source. It is completed by
        /// OnCharacteristicWrite for the Rx credits characteristic, or by the 200 ms timeout.
        /// </summary>
        public static TaskCompletionSource<bool> tcsCreditGranted = null;
        /// <summary>
        /// OnCharacteristicWrite for the Rx characteristic completes writeCompletion, and
        /// OnCreditReceive completes creditsCompletion. SendData creates a new one of each for
        /// every chunk.
        /// </summary>
        static TaskCompletionSource<bool> writeCompletion = null;
        static TaskCompletionSource<bool> creditsCompletion = null;

        // Transmission Chars
        static BluetoothGattCharacteristic mTxCharacteristic;
        static BluetoothGattCharacteristic mTxCreditsCharacteristic;
        static BluetoothGattCharacteristic mRxCharacteristic;
        static BluetoothGattCharacteristic mRxCreditsCharacteristic;
        static BluetoothGattCharacteristic mRxMtuCharacteristic;
        static BluetoothGattCharacteristic mTxMtuCharacteristic;

        /// <summary>
        /// These timeouts apply as follows: connecting, disconnecting and the first wait for remote
        /// credits use ConnectionTimeoutMs; one local credit grant uses creditsTimeoutMs; each
        /// credit wait and write wait in SendData uses txTimeoutMs.
        /// </summary>
        const int ConnectionTimeoutMs = 5000;
        const int creditsTimeoutMs = 200;
        const int txTimeoutMs = 2000;
        #endregion
        //--------------------------------------------------------
        #region Public Properties
        //--------------------------------------------------------
        public static BluetoothDevice ConnectedDevice { get { return mDevice; } }
        public static BluetoothAdapter Adapter { get { return mBluetoothAdapter; } }
        /// <summary>
        /// Checks mRemoteCredits once more after the loop, so a credit that arrives right at the
        /// deadline still counts.
        /// </summary>
        public static async Task<bool> AwaitForTransmissionCredits()
        {
            return await Task.Run(() =>
            {
                int i = 0;
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(ConnectionTimeoutMs);

                // Spins on a pool thread until the peripheral has granted at least one credit
                // through a Tx credits indication, or until ConnectionTimeoutMs has passed.
                while (mRemoteCredits <= 0 && DateTime.UtcNow < deadline)
                {
                    i++;
                }

                return mRemoteCredits > 0;
            });
        }
        /// <summary>
        /// Runs link setup as a fixed sequence and stops at the first step that fails, returning
        /// false. IsConnected becomes true only after all six steps succeed. The order matters:
        /// discovery fills the characteristic fields that every later step dereferences; the
        /// credits indication must be enabled before OnCreditReceive can see remote credits; the
        /// local grant comes before the wait for remote credits.
        /// </summary>
        public static async Task<bool> CreateConnection(BluetoothDevice device)
        {
            mDevice = device;
            ++mInstanceId;
            ++mInstanceCount;

            mBondingReceiver = new BondingReceiver();
            mPairingReceiver = new PairingReceiver();
            mAclDisconnectedReceiver = new AclDisconnectedReceiver();

            // Both counts start from zero. The first GrantLocalCredits therefore grants the full
            // 255, and SendData has to wait for new remote credits.
            mLocalCredits = 0;
            mRemoteCredits = 0;

            // Takes the first character of the release string and subtracts the character code of
            // '0' (48). For release "9" this gives 57 − 48 = 9. Only the first character is read.
            mAndroidVersionMain = (int)Android.OS.Build.VERSION.Release[0] - 48;

            // Every call registers these receivers again. The disconnected branch of
            // OnConnectionStateChange unregisters the bonding and pairing receivers.
            mApplicationContext.RegisterReceiver(mBondingReceiver, new IntentFilter(BluetoothDevice.ActionBondStateChanged));
            mApplicationContext.RegisterReceiver(mPairingReceiver, new IntentFilter(BluetoothDevice.ActionPairingRequest));
            mApplicationContext.RegisterReceiver(mAclDisconnectedReceiver, new IntentFilter(BluetoothDevice.ActionAclDisconnected));

            if (!await CreateGattConnection())
            {
                STTrace.Error("Failed to establish connection to device.");
                return false;
            }

            STTrace.Line("Gatt connection established. Scanning for characteristics...");

            if (!await ScanForCharacteristics())
            {
                STTrace.Error("Failed to ScanForCharacteristics");
                return false;
            }

            STTrace.Line("Characteristics found. Subscribing to Tx Credits...");

            // Both subscriptions write the descriptor of a characteristic that discovery found.
            // Each one waits for OnDescriptorWrite, or for a disconnect that marks the
            // subscription FAIL.
            if (!await SubscribeToTxCreditsCharacteristic())
            {
                STTrace.Error("Failed to SubscribeToTxCreditsCharacteristic.");
                return false;
            }

            STTrace.Line("Tx Credits subscribed. Subscribing to Tx...");

            if (!await SubscribeToTxCharacteristic())
            {
                STTrace.Error("Failed to SubscribeToTxCharacteristic.");
                return false;
            }

            STTrace.Line("Tx subscribed. Granting local credits...");


            // Writes to the Rx credits characteristic to grant the peripheral up to 255 credits.
            if (!await GrantLocalCredits())
            {
                STTrace.Error("Failed to GrantLocalCredits.");
                return false;
            }

            STTrace.Line("Connected to BluMod. Awaiting credits...");

            // Waits up to ConnectionTimeoutMs for the peripheral's own credits to arrive through
            // the Tx credits indication.
            if (!await AwaitForTransmissionCredits())
            {
                STTrace.Error("Failed to get credtis from peripheral.");
                return false;
            }

            STTrace.Line("BlueMod connected!");

            IsConnected = true;
            return true;
        }
        /// <summary>
        /// Opens a GATT client to mDevice and waits on tcsGattConnection. OnConnectionStateChange
        /// completes that task with true on Connected or false on Disconnected. If neither event
        /// arrives within ConnectionTimeoutMs, the timeout completes it with whether
        /// mGattConnection reached SUCCESS. TrySetResult turns whichever completion comes second
        /// into a no-op.
        /// </summary>
        public static async Task<bool> CreateGattConnection()
        {
            tcsGattConnection = new TaskCompletionSource<bool>();

            mGattListener = new GattListener();
            // Reset so that the timeout fallback reads only this attempt's result.
            mGattConnection = SuccessStatus.WAITING;
            // A client left open by an earlier attempt is closed first, so its link is released.
            mGatt?.Close();
            // The false argument is Android's autoConnect flag; it requests a direct connection
            // attempt rather than background auto-connect.
            mGatt = mDevice.ConnectGatt(mApplicationContext, false, mGattListener);

            if (mGatt == null)
            {
                STTrace.Error("Failed to connect to device.");
                return false;
            }

            // The timer fires once after 5000 ms. It matters only if no connection state change
            // has already completed the task.
            CancellationToken ct = new CancellationTokenSource(ConnectionTimeoutMs).Token;
            ct.Register(() =>
            {
                tcsGattConnection?.TrySetResult(mGattConnection == SuccessStatus.SUCCESS);
            });

            return await tcsGattConnection.Task;
        }
        /// <summary>
        /// Returns true on every path. With no client it returns at once; otherwise it returns
        /// after OnConnectionStateChange reports Disconnected or 5000 ms pass, whichever comes
        /// first. The listener records the disconnect outcome in mGattDisconnect; the outcome is
        /// not returned.
        /// </summary>
        public static async Task<bool> Disconnect()
        {
            if (mGatt == null)
            {
                IsConnected = false;
                return true;
            }

            mGattDisconnect = SuccessStatus.WAITING;

            tcsDisconnection = new TaskCompletionSource<bool>();

            // The listener's Disconnected branch closes the client and sets mGatt to null, which
            // is why this method does not touch mGatt after this call.
            mGatt.Disconnect();

            CancellationToken ct = new CancellationTokenSource(ConnectionTimeoutMs).Token;
            ct.Register(() => { tcsDisconnection?.TrySetResult(true); });

            await tcsDisconnection.Task;

            IsConnected = false;

            return true;
        }
        /// <summary>
        /// Raises the local credit count back to 255 and reports it to the peripheral by writing
        /// the count as one byte to the Rx credits characteristic. From 0 credits it grants 255:
        /// mLocalCredits becomes 255 and the byte written is 0xFF. It returns false without writing
        /// when the count is already 255 or there is no client. Discovery must already have set
        /// mRxCreditsCharacteristic.
        /// </summary>
        public static async Task<bool> GrantLocalCredits()
        {
            int creditsToGrant = MAX_RX_CREDITS_COUNT - mLocalCredits;

            if (creditsToGrant == 0 || mGatt == null)
            {
                return false;
            }

            mLocalCredits += creditsToGrant;

            // After the addition the count equals MAX_RX_CREDITS_COUNT, which fits in one byte.
            // The mask keeps only that low byte.
            byte[] creditsValue = new byte[1] { (byte)(mLocalCredits & System.Byte.MaxValue) };

            mRxCreditsCharacteristic.SetValue(creditsValue);

            // Created before WriteCharacteristic, so the write callback always finds the source
            // for this grant to complete.
            tcsCreditGranted = new TaskCompletionSource<bool>();

            mRxCreditsGranted = SuccessStatus.WAITING;
            mGatt.WriteCharacteristic(mRxCreditsCharacteristic);

            // The write callback completes the task with the GATT status. If no callback arrives
            // within 200 ms, the result falls back to the mRxCreditsGranted value this write set.
            CancellationToken ct = new CancellationTokenSource(creditsTimeoutMs).Token;
            ct.Register(() => { tcsCreditGranted?.TrySetResult(mRxCreditsGranted == SuccessStatus.SUCCESS); });

            if (!await tcsCreditGranted.Task)
            {
                // The peripheral got no credits, so the count goes back and a later call grants
                // them again.
                mLocalCredits -= creditsToGrant;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Must run before scanning or CreateConnection. It stores the context that registers the
        /// receivers and opens the GATT client, and it fetches the adapter that the scan methods
        /// call.
        /// </summary>
        public static void Initialise(Context context)
        {
            mApplicationContext = context;
            mBluetoothManager = (BluetoothManager)mApplicationContext.GetSystemService(Context.BluetoothService);
            mBluetoothAdapter = mBluetoothManager.Adapter;
        }
        /// <summary>
        /// Looks up a device by exact address in the list filled by whichever scan path
        /// isOverLollipop selects. Returns null if that scan never reported the address.
        /// </summary>
        public static BluetoothDevice RetrieveDeviceFromListByAddress(string address)
        {
            List<BluetoothDevice> devices;
            if (isOverLollipop)
            {
                devices = ScanCallbackExtended.listOfDiscoveredDevices;
            }
            else
            {
                devices = Scanner.listOfDiscoveredDevices;
            }

            int index = devices.FindIndex(item => item.Address == address);

            if (index >= 0)
            {
                return devices[index];
            }

            return null;
        }
        /// <summary>
        /// Sends data as ceil(length / 20) writes to the Rx characteristic, each costing one remote
        /// credit. Before a write with no credits left, it waits up to txTimeoutMs for
        /// OnCreditReceive; after each write it waits for the Rx write callback under the same
        /// timeout. A wait that times out returns false at once, and the chunks already sent stay
        /// sent. Null or empty input returns false.
        /// </summary>
        public static async Task<bool> SendData(byte[] data)
        {
            if(data == null || data.Length == 0)
            {
                return false;
            }

            // Bytes left over after the full chunks, for example 45 % 20 = 5.
            int modulo = data.Length % MAX_TX_DATA_SIZE;
            // A separate copy of the input, so the caller's array is read only once, during the
            // copy.
            byte[] newDataToTransmit = new byte[data.Length];

            Array.Clear(newDataToTransmit, 0, newDataToTransmit.Length);
            Array.Copy(data, newDataToTransmit, data.Length);

            // Number of full 20-byte chunks: 45 / 20 = 2. For 19 bytes this is 0, and only the
            // remainder branch runs.
            int numberOfTransmissions = data.Length / MAX_TX_DATA_SIZE;
            byte[] buffer = new byte[MAX_TX_DATA_SIZE];

            bool successOfTransmission = true;

            for (int i = 0; i < numberOfTransmissions; i++)
            {
                // Reset for each chunk, so a failed wait leaves the result false.
                successOfTransmission = false;
                // Created before the credit check because OnCreditReceive completes whichever
                // source is current; that call is what wakes this wait.
                creditsCompletion = new TaskCompletionSource<bool>();

                if (mRemoteCredits <= 0)
                {
                    CancellationTokenSource cts = new CancellationTokenSource(txTimeoutMs);
                    CancellationToken token = cts.Token;
                    // On timeout the result is whether credits have arrived by then. An earlier
                    // OnCreditReceive completes the task with true first.
                    token.Register(() => { creditsCompletion?.TrySetResult(mRemoteCredits > 0); });

                    if(!await creditsCompletion.Task)
                    {
                        return false;
                    }
                    else
                    {
                        cts.Dispose();
                    }
                }

                // Move the exact amount
                Array.Copy(newDataToTransmit, i * MAX_TX_DATA_SIZE, buffer, 0, MAX_TX_DATA_SIZE);

                // Discovery set this characteristic's write type to NoResponse.
                mRxCharacteristic.SetValue(buffer);
                // A new source for each chunk. OnCharacteristicWrite for the Rx characteristic
                // completes it with true.
                writeCompletion = new TaskCompletionSource<bool>();
                // Reports only whether the platform accepted the write request, not whether the
                // data was delivered.
                successOfTransmission = await WriteToCharacteristic(mGatt, mRxCharacteristic);

                // If no write callback arrives within txTimeoutMs, the chunk counts as failed.
                CancellationToken ct = new CancellationTokenSource(txTimeoutMs).Token;
                ct.Register(() => { writeCompletion?.TrySetResult(false); });

                if (successOfTransmission)
                {
                    // Each accepted write spends one remote credit, whether or not the callback
                    // later confirms it.
                    mRemoteCredits--;
                }

                if(!await writeCompletion.Task)
                {
                    return false;
                }
            }

            // The remainder chunk goes through the same credit and callback steps. For 45 bytes it
            // sends bytes 40 to 44.
            if (modulo != 0)
            {
                successOfTransmission = false;
                creditsCompletion = new TaskCompletionSource<bool>();

                if (mRemoteCredits <= 0)
                {
                    CancellationTokenSource cts = new CancellationTokenSource(txTimeoutMs);
                    CancellationToken token = cts.Token;
                    token.Register(() => { creditsCompletion?.TrySetResult(mRemoteCredits > 0); });

                    if (!await creditsCompletion.Task)
                    {
                        return false;
                    }
                    else
                    {
                        cts.Dispose();
                    }
                }

                // A new array of exactly modulo bytes, so no leftover bytes from the 20-byte
                // buffer are sent.
                buffer = new byte[modulo];

                Array.Copy(newDataToTransmit, numberOfTransmissions * MAX_TX_DATA_SIZE, buffer, 0, modulo);

                mRxCharacteristic.SetValue(buffer);
                writeCompletion = new TaskCompletionSource<bool>();
                successOfTransmission = await WriteToCharacteristic(mGatt, mRxCharacteristic);

                CancellationToken ct = new CancellationTokenSource(txTimeoutMs).Token;
                ct.Register(() => { writeCompletion?.TrySetResult(false); });

                if (successOfTransmission)
                {
                    mRemoteCredits--;
                }

                if (!await writeCompletion.Task)
                {
                    return false;
                }
            }

            // At this point the value is whether the last write request was accepted. Any wait
            // that failed has already returned false.
            return successOfTransmission;
        }
        /// <summary>
        /// Starts service discovery and waits until OnServicesDiscovered sets SUCCESS or FAIL, or
        /// the link drops. The wait has no timeout, so it relies on one of these arriving.
        /// </summary>
        public static async Task<bool> ScanForCharacteristics()
        {
            STTrace.Line("<< discoverServicesAndCharacteristics");

            mGattCharacteristicsDiscovered = SuccessStatus.WAITING;
            // Cleared so that no field from an earlier link survives. OnServicesDiscovered clears
            // all six again and fills them from the new services.
            mTxCharacteristic = null;
            mTxCreditsCharacteristic = null;
            mTxMtuCharacteristic = null;
            mRxMtuCharacteristic = null;

            // False means discovery did not start, so no callback will come and the wait below
            // would never end.
            if (!mGatt.DiscoverServices())
            {
                STTrace.Error("Failed to DiscoverServices");
                return false;
            }

            await Task.Run(() =>
            {
                int i = 0;
                
                while (mGattCharacteristicsDiscovered == SuccessStatus.WAITING)
                {
                    i++;
                }
            });

            return mGattCharacteristicsDiscovered == SuccessStatus.SUCCESS;
        }
        /// <summary>
        /// Posts the stop first, so StopScan runs after scanPeriod ms (5000 by default) and
        /// onScanComplete is then invoked on the handler's thread. The discovered list for the
        /// chosen path is cleared, so lookups see only this scan's devices. On API 23 and above it
        /// scans in low-latency mode with an empty filter list, which reports every advertiser;
        /// below that it uses the adapter's LE scan with the Scanner callback.
        /// </summary>
        public static void StartScan(int scanPeriod = 5000, Action onScanComplete = null)
        {
            mHandler.PostDelayed(() =>
            {
                StopScan();
                mScanning = false;
                onScanComplete?.Invoke();
            }, scanPeriod);

            mScanning = true;

            if (isOverLollipop)
            {
                ScanCallbackExtended.listOfDiscoveredDevices.Clear();

                ScanSettings.Builder scanSettingsBuilder = new ScanSettings.Builder();
                scanSettingsBuilder.SetScanMode(ScanMode.LowLatency);

                ScanSettings scanSettings = scanSettingsBuilder.Build();

                List<ScanFilter> scanFilters = new List<ScanFilter>();
                mBluetoothAdapter.BluetoothLeScanner.StartScan(scanFilters, scanSettings, mScanCallback);
            }
            else
            {
                Scanner.listOfDiscoveredDevices.Clear();
                mBluetoothAdapter.StartLeScan(scanner);
            }
        }
        /// <summary>
        /// Calls the platform stop only while mScanning is set. Because the flag is then cleared, a
        /// second call does nothing.
        /// </summary>
        public static void StopScan()
        {
            if (mScanning)
            {
                if (isOverLollipop)
                {
                    mBluetoothAdapter.BluetoothLeScanner.StopScan(mScanCallback);
                }
                else
                {
                    mBluetoothAdapter.StopLeScan(scanner);
                }
            }

            mScanning = false;
        }
        /// <summary>
        /// Enables Tx notifications on both sides by writing the notification enable value to the
        /// characteristic's configuration descriptor. It then spins until OnDescriptorWrite or a
        /// disconnect sets mTxSubscribed. It returns false at once when there is no client or the
        /// descriptor write does not start. mTxCharacteristic must come from a successful
        /// discovery.
        /// </summary>
        public static async Task<bool> SubscribeToTxCharacteristic()
        {
            if (mGatt == null)
            {
                return false;
            }

            STTrace.Line("<< Subscribe to TX characteristic " + mTxCharacteristic.Uuid);

            // This call only routes notifications to OnCharacteristicChanged on this side. The
            // descriptor write below asks the peripheral to send them.
            mGatt.SetCharacteristicNotification(mTxCharacteristic, true);
            mTxCharacteristic.WriteType = GattWriteType.Default;

            BluetoothGattDescriptor descriptor = mTxCharacteristic.GetDescriptor(CCC_BITS_UUID);
            descriptor.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());

            // Reset before the write, so a fast callback's result is not hidden.
            mTxSubscribed = SuccessStatus.WAITING;
            if (mGatt.WriteDescriptor(descriptor))
            {
                return await Task.Run(() =>
                {
                    int i = 0;
                    // Ends when OnDescriptorWrite reports success or onDescriptorWriteFailed
                    // reports failure for the Tx characteristic.
                    while (mTxSubscribed == SuccessStatus.WAITING)
                    {
                        i++;
                    }
                    return mTxSubscribed == SuccessStatus.SUCCESS;
                });
            }

            return false;
        }
        /// <summary>
        /// Follows the same steps as SubscribeToTxCharacteristic, but writes the indication enable
        /// value. Credit updates then arrive as indications, which OnCreditReceive handles. It
        /// spins until mTxCreditsSubscribed leaves WAITING.
        /// </summary>
        public static async Task<bool> SubscribeToTxCreditsCharacteristic()
        {
            if (mGatt == null)
            {
                return false;
            }

            STTrace.Line("<< Subscribe to TX CREDITS characteristic " + mTxCreditsCharacteristic.Uuid);


            mGatt.SetCharacteristicNotification(mTxCreditsCharacteristic, true);
            mTxCreditsCharacteristic.WriteType = GattWriteType.Default;

            BluetoothGattDescriptor descriptor = mTxCreditsCharacteristic.GetDescriptor(CCC_BITS_UUID);
            descriptor.SetValue(BluetoothGattDescriptor.EnableIndicationValue.ToArray());

            mTxCreditsSubscribed = SuccessStatus.WAITING;
            if (mGatt.WriteDescriptor(descriptor))
            {
                return await Task.Run(() =>
                {
                    int i = 0;
                    while (mTxCreditsSubscribed == SuccessStatus.WAITING)
                    {
                        i++;
                    }
                    return mTxCreditsSubscribed == SuccessStatus.SUCCESS;
                });
            }

            return false;
        }
        /// <summary>
        /// Completes synchronously with whether the platform queued the write. The actual outcome
        /// arrives later in OnCharacteristicWrite.
        /// </summary>
        public static async Task<bool> WriteToCharacteristic(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            return gatt.WriteCharacteristic(characteristic);
        }
        #endregion

        /// <summary>
        /// Spends one local credit for each incoming Tx packet. When the count reaches 0, for
        /// example after 255 packets, it grants up to 255 again before passing the data on. A
        /// failed grant restores the count to 0 or below, so the next packet decrements it again
        /// and retries the grant.
        /// </summary>
        static async void OnByteDataReceived(byte[] rxData)
        {
            mLocalCredits--;
            if(mLocalCredits <= 0)
            {
                await Task.Run(async () => { await GrantLocalCredits(); });
            }

            OnDataReceived?.Invoke(rxData, rxData.Length);
        }
        /// <summary>
        /// Adds the first byte of an indication to the remote credit count, so one indication adds
        /// between 0 and 255 credits. It then completes the current creditsCompletion with true,
        /// which wakes a waiting SendData.
        /// </summary>
        static void OnCreditReceive(byte[] crData)
        {
            mRemoteCredits += crData[0];
            creditsCompletion?.TrySetResult(true);
        }

        /// <summary>
        /// Three-state result shared between the GATT callbacks and the loops or timeouts that wait
        /// on them. WAITING means no callback has answered yet.
        /// </summary>
        enum SuccessStatus
        {
            WAITING,
            SUCCESS,
            FAIL
        }
        /// <summary>
        /// Receives every callback for the client opened in CreateGattConnection and turns each one
        /// into updates of the shared status fields, credit counts and task sources. Most overrides
        /// first compare gatt with mGatt and drop events from a client that has since been replaced
        /// or closed; OnServicesDiscovered instead records FAIL for such a client.
        /// </summary>
        public class GattListener : BluetoothGattCallback
        {
            public GattListener() { }

            /// <summary>
            /// Dispatches incoming values by UUID: Tx carries data and Tx credits carries a credit
            /// count. Values from other characteristics are only traced.
            /// </summary>
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                if (gatt != mGatt)
                {
                    return;
                }

                STTrace.Line("Characteristic changed: " + characteristic.Uuid);

                if (characteristic.Uuid.Equals(UART_TX_UUID))
                {
                    OnByteDataReceived(characteristic.GetValue());
                }
                else if (characteristic.Uuid.Equals(UART_TX_CREDITS_UUID))
                {
                    OnCreditReceive(characteristic.GetValue());
                }
            }
            /// <summary>
            /// An Rx credits write records its status and completes the grant task with that
            /// status. An Rx data write completes writeCompletion with true without checking the
            /// status.
            /// </summary>
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
            {
                if (gatt != mGatt)
                {
                    return;
                }

                if (characteristic.Uuid.Equals(UART_RX_CREDITS_UUID))
                {
                    mRxCreditsGranted = status == GattStatus.Success ? SuccessStatus.SUCCESS : SuccessStatus.FAIL;
                    tcsCreditGranted?.TrySetResult(mRxCreditsGranted == SuccessStatus.SUCCESS);
                }
                else if (characteristic.Uuid.Equals(UART_RX_UUID))
                {
                    writeCompletion?.TrySetResult(true);
                }
            }
            /// <summary>
            /// Handles both connect and disconnect for the current client. A non-success status
            /// raises OnSuddenDisconnect first, even when the new state is Connected.
            /// </summary>
            public override void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
            {
                if (gatt != mGatt)
                {
                    return;
                }

                if (status != GattStatus.Success)
                {
                    OnSuddenDisconnect?.Invoke();
                }

                // On Disconnected, the pending connect task fails, the client is closed and
                // dropped, and the pending disconnect, discovery and subscription waits are
                // released.
                if (newState == ProfileState.Disconnected)
                {
                    // Completes with false only if neither the connect timeout nor a Connected
                    // event has already completed the task.
                    tcsGattConnection?.TrySetResult(false);

                    if (mGatt != null)
                    {
                        mGatt.Close();
                    }
                    mGatt = null;


                    // Unregistering a receiver that is not registered throws an exception. The
                    // empty catch lets the rest of the teardown run.
                    try
                    {
                        mApplicationContext.UnregisterReceiver(mBondingReceiver);
                        mApplicationContext.UnregisterReceiver(mPairingReceiver);
                    }
                    catch { }

                    mGattDisconnect = status == GattStatus.Success ? SuccessStatus.SUCCESS : SuccessStatus.FAIL;
                    tcsDisconnection?.TrySetResult(true);
                    // A discovery or subscription still waiting on this link ends with a failure.
                    mGattCharacteristicsDiscovered = SuccessStatus.FAIL;
                    mTxCreditsSubscribed = SuccessStatus.FAIL;
                    mTxSubscribed = SuccessStatus.FAIL;

                    OnDisconnect?.Invoke();
                }
                else if (newState == ProfileState.Connected)
                {
                    // The connect timeout falls back to mGattConnection, but this branch completes
                    // the task itself with true.
                    mGattConnection = status == GattStatus.Success ? SuccessStatus.SUCCESS : SuccessStatus.FAIL;
                    OnConnect?.Invoke();

                    tcsGattConnection?.TrySetResult(true);
                }
            }
            /// <summary>
            /// Ends the spin loops in the subscribe methods by setting the status for the
            /// characteristic that owns the written descriptor.
            /// </summary>
            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status)
            {
                if (gatt != mGatt)
                {
                    STTrace.Error("! onDescriptorWrite not our GATT instance");
                    return;
                }

                BluetoothGattCharacteristic characteristic = descriptor.Characteristic;

                // A failed write marks the Tx, credits or MTU subscription as failed. See
                // onDescriptorWriteFailed.
                if (status != GattStatus.Success)
                {
                    onDescriptorWriteFailed(characteristic, status);
                    return;
                }

                if (characteristic.Uuid.Equals(UART_TX_UUID))
                {
                    STTrace.Line(">> EVENT onDescriptorWrite, sucessfully subscribed to TX characteristic");
                    mTxSubscribed = SuccessStatus.SUCCESS;
                }
                else if (characteristic.Uuid.Equals(UART_TX_CREDITS_UUID))
                {
                    STTrace.Line(">> EVENT onDescriptorWrite, sucessfully subscribed to TX CREDITS characteristic");
                    mTxCreditsSubscribed = SuccessStatus.SUCCESS;
                }
                else if (characteristic.Uuid.Equals(UART_TX_MTU_UUID))
                {
                    STTrace.Line(">> EVENT onDescriptorWrite, sucessfully subscribed to TX MTU characteristic");
                    mTxMtuSubscribed = SuccessStatus.SUCCESS;
                }
            }
            /// <summary>
            /// Finds the service with TIO_SERVICE_UUID and stores its characteristics by UUID.
            /// SUCCESS requires the service plus the Tx, Tx credits, Rx and Rx credits
            /// characteristics; the two MTU characteristics are optional. Every other outcome sets
            /// FAIL, which ends the wait in ScanForCharacteristics.
            /// </summary>
            public override void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
            {
                if (gatt != mGatt)
                {
                    // Even for a different client, setting FAIL releases a pending discovery wait.
                    mGattCharacteristicsDiscovered = SuccessStatus.FAIL;
                    return;
                }

                if (status != GattStatus.Success)
                {
                    mGattCharacteristicsDiscovered = SuccessStatus.FAIL;
                    return;
                }

                mGattService = null;
                mTxCharacteristic = null;
                mTxCreditsCharacteristic = null;
                mRxCharacteristic = null;
                mRxCreditsCharacteristic = null;
                mTxMtuCharacteristic = null;
                mRxMtuCharacteristic = null;

                mTxCreditsSubscribed = SuccessStatus.WAITING;
                mTxMtuSubscribed = SuccessStatus.WAITING;
                mTxSubscribed = SuccessStatus.WAITING;

                STTrace.Line("" + " found " + mGatt.Services.Count + " services");
                foreach (BluetoothGattService service in mGatt.Services)
                {
                    STTrace.Line("    - service " + service.Uuid);
                    // If several services share this UUID, the last one wins, both for
                    // mGattService and for each characteristic it contains.
                    if (service.Uuid.Equals(TIO_SERVICE_UUID))
                    {
                        mGattService = service;
                        foreach (BluetoothGattCharacteristic characteristic in service.Characteristics)
                        {
                            if (characteristic.Uuid.Equals(UART_TX_CREDITS_UUID))
                            {
                                STTrace.Line("       'TxCredits' characteristic " + characteristic.Uuid + "; properties = " + characteristic.Properties + "; permissions = " + characteristic.Permissions);
                                mTxCreditsCharacteristic = characteristic;
                            }
                            else if (characteristic.Uuid.Equals(UART_TX_UUID))
                            {
                                STTrace.Line("       'Tx' characteristic " + characteristic.Uuid + "; properties = " + characteristic.Properties + "; permissions = " + characteristic.Permissions);
                                mTxCharacteristic = characteristic;
                            }
                            else if (characteristic.Uuid.Equals(UART_RX_CREDITS_UUID))
                            {
                                STTrace.Line("       'RxCredits' characteristic " + characteristic.Uuid + "; properties = " + characteristic.Properties + "; permissions = " + characteristic.Permissions);
                                mRxCreditsCharacteristic = characteristic;
                            }
                            else if (characteristic.Uuid.Equals(UART_RX_UUID))
                            {
                                STTrace.Line("       'Rx' characteristic " + characteristic.Uuid + "; properties = " + characteristic.Properties + "; permissions = " + characteristic.Permissions);
                                mRxCharacteristic = characteristic;
                                // Data writes go out without response. SendData still waits for
                                // OnCharacteristicWrite after each one.
                                mRxCharacteristic.WriteType = GattWriteType.NoResponse;
                            }
                            else if (characteristic.Uuid.Equals(UART_TX_MTU_UUID))
                            {
                                STTrace.Line("       'MTU Tx' characteristic " + characteristic.Uuid + "; properties = " + characteristic.Properties + "; permissions = " + characteristic.Permissions);
                                mTxMtuCharacteristic = characteristic;
                            }
                            else if (characteristic.Uuid.Equals(UART_RX_MTU_UUID))
                            {
                                STTrace.Line("       'MTU Rx' characteristic " + characteristic.Uuid + "; properties = " + characteristic.Properties + "; permissions = " + characteristic.Permissions);
                                mRxMtuCharacteristic = characteristic;
                            }
                            foreach (BluetoothGattDescriptor descriptor in characteristic.Descriptors)
                            {
                                STTrace.Line("            descriptor " + descriptor.Uuid);
                            }
                        }
                    }
                }
                if (mGattService == null)
                {
                    STTrace.Error("TIO Service not discovered");
                    mGattCharacteristicsDiscovered = SuccessStatus.FAIL;
                    return;
                }
                if (mTxCharacteristic == null || mTxCreditsCharacteristic == null || mRxCharacteristic == null || mRxCreditsCharacteristic == null)
                {
                    STTrace.Error("TIO Characteristics missing...");
                    mGattCharacteristicsDiscovered = SuccessStatus.FAIL;
                    return;
                }

                STTrace.Line("Device not bonded, process immediatly");
                mGattCharacteristicsDiscovered = SuccessStatus.SUCCESS;
                // ready to go
            }

            /// <summary>
            /// Sets the matching subscription to FAIL after a failed descriptor write. Descriptors
            /// on other characteristics are ignored.
            /// </summary>
            public void onDescriptorWriteFailed(BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                if (characteristic.Uuid.Equals(UART_TX_CREDITS_UUID))
                {
                    mTxCreditsSubscribed = SuccessStatus.FAIL;
                }
                else if (characteristic.Uuid.Equals(UART_TX_UUID))
                {
                    mTxSubscribed = SuccessStatus.FAIL;
                }
                else if (characteristic.Uuid.Equals(UART_TX_MTU_UUID))
                {
                    mTxMtuSubscribed = SuccessStatus.FAIL;
                }
            }
            /// <summary>
            /// Only traced. MAX_TX_DATA_SIZE stays 20 whatever MTU is reported.
            /// </summary>
            public override void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status)
            {
                if (gatt != mGatt)
                {
                    return;
                }

                STTrace.Line("onMtuChanged, status " + status + " mtu=" + mtu);
            }
        }
        /// <summary>
        /// Ignores broadcasts while there is no client, or when the device address differs from the
        /// connected device's address. -1 is the default when an extra is missing.
        /// </summary>
        class BondingReceiver : BroadcastReceiver
        {
            public BondingReceiver() { }

            public override void OnReceive(Context context, Intent intent)
            {
                BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);

                if (mGatt == null || device == null || !device.Address.Equals(mGatt.Device.Address))
                {
                    return;
                }

                int bondState = intent.GetIntExtra(BluetoothDevice.ExtraBondState, -1);
                int previousBondState = intent.GetIntExtra(BluetoothDevice.ExtraPreviousBondState, -1);
            }
        }
        /// <summary>
        /// Only traces pairing requests, and only for the connected device.
        /// </summary>
        class PairingReceiver : BroadcastReceiver
        {
            public PairingReceiver() { }

            public override void OnReceive(Context context, Intent intent)
            {
                BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);

                if (mGatt == null || device == null || !device.Address.Equals(mGatt.Device.Address))
                {
                    return;
                }

                STTrace.Line(">> ----------------------------------------");
                STTrace.Line(">> Receive PAIRING request, start activity ");
                STTrace.Line(">> ----------------------------------------");
            }
        }
        class AclDisconnectedReceiver : BroadcastReceiver
        {
            public AclDisconnectedReceiver() { }

            public override void OnReceive(Context context, Intent intent)
            {
            }
        }
        /// <summary>
        /// Legacy scan callback used below API 23. It skips devices without a name. Each other
        /// device is added to the list once per address, but OnDeviceFound fires for every
        /// advertisement, repeats included.
        /// </summary>
        class Scanner : Java.Lang.Object, BluetoothAdapter.ILeScanCallback
        {
            public static List<BluetoothDevice> listOfDiscoveredDevices = new List<BluetoothDevice>();

            public Scanner() : base() { }
            public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
            {
                if (String.IsNullOrWhiteSpace(device.Name))
                {
                    return;
                }

                STTrace.Line("found device address = " + device.Address + "; rssi = " + rssi);

                int index = listOfDiscoveredDevices.FindIndex(item => item.Address == device.Address);

                if (index < 0)
                {
                    listOfDiscoveredDevices.Add(device);
                }

                IBLEDevice bleDevice = new IBLEDevice(device.Name, device.Address);
                OnDeviceFound?.Invoke(bleDevice);
             }
        }
        /// <summary>
        /// Scan callback for API 23 and above. It follows the same rules as Scanner but keeps its
        /// own list. Batch results are only traced, and a scan failure is only logged.
        /// </summary>
        class ScanCallbackExtended : ScanCallback
        {
            public static List<BluetoothDevice> listOfDiscoveredDevices = new List<BluetoothDevice>();

            public ScanCallbackExtended() { }
            public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
            {
                base.OnScanResult(callbackType, result);

                if (string.IsNullOrWhiteSpace(result.Device.Name))
                {
                    return;
                }

                STTrace.Line("found device address = " + result.Device.Address + "; rssi = " + result.Rssi);

                int index = listOfDiscoveredDevices.FindIndex(item => item.Address == result.Device.Address);

                if (index < 0)
                {
                    listOfDiscoveredDevices.Add(result.Device);
                }

                IBLEDevice bleDevice = new IBLEDevice(result.Device.Name, result.Device.Address);
                OnDeviceFound?.Invoke(bleDevice);
            }
            public override void OnBatchScanResults(IList<ScanResult> results)
            {
                foreach (ScanResult item in results)
                {
                    STTrace.Line("ScanResult: " + item);
                }
            }
            public override void OnScanFailed(ScanFailure errorCode)
            {
                STTrace.Line("Scan failed with error code: " + errorCode);
            }
        }
    }
}
