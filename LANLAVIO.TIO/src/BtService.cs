/*
 * An Android bound service that runs BLE scanning, one GATT connection, and the subscriptions and
 * writes on the TIO service's characteristics. It reports results back through static methods of
 * BleImplementation. State sits in static fields shared by the service and its nested callbacks:
 * the adapter, the current scan callback and GATT client, the four characteristics, the scanning
 * flag, the wanted name and the scan timer's completion source. The calls have to run in order:
 * StartScan fills the device list, Connect opens a client for an address found in that list, and
 * DiscoverServices fills the characteristic fields that SubscribeToCharacteristic and
 * WriteCharacteristic use. ServiceBinder hands the service instance to clients that bind to it.
 */
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Java.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using AndroidApp = Android.App.Application;

namespace LANLAVIO.TIO
{
    /// <summary>
    /// The service responssible for handling all the BLE communication
    /// </summary>
    [Service]
    public class BtService : Service
    {
        static readonly string TAG = typeof(BtService).Name;
        static BluetoothAdapter btAdapter = null;
        /// <summary>
        /// Holds the latest scan's callback; stopping a scan on the scanner needs the same instance
        /// that started it.
        /// </summary>
        static LeScanCallback scanCallback = null;
        /// <summary>
        /// The current GATT client. GattCallback drops events from any other client, and the field
        /// is cleared when that client reports a disconnect.
        /// </summary>
        static BluetoothGatt btGatt = null;
        /// <summary>
        /// These four fields are set by service discovery and cleared on every Connect, so they
        /// stay null until a discovery on the new link finds them.
        /// </summary>
        static BluetoothGattCharacteristic mTxCharacteristic;
        static BluetoothGattCharacteristic mTxCreditsCharacteristic;
        static BluetoothGattCharacteristic mRxCharacteristic;
        static BluetoothGattCharacteristic mRxCreditsCharacteristic;
        /// <summary>
        /// Volatile, as it is read and written from the scan callback, the timer task and the
        /// caller's thread.
        /// </summary>
        volatile static bool isScanning = false;
        /// <summary>
        /// An exact match on this name ends the scan early in OnScanResult.
        /// </summary>
        static string deviceName = null;
        /// <summary>
        /// The timer of the running scan. Completing it with false cancels the timeout, and the
        /// timer completes it with true when time runs out. Whichever completes it first wins,
        /// since both use TrySetResult.
        /// </summary>
        static TaskCompletionSource<bool> scanTcs = null;
        static ServiceBinder binder;
        /// <summary>
        /// Keeps one thread from setting a characteristic's value while another is still setting
        /// and writing the same shared characteristic object.
        /// </summary>
        static readonly object writeCharacteristicLock = new object();

        /// <summary>
        /// Creates the service
        /// </summary>
        public override void OnCreate()
        {
            Log.Verbose(TAG, "OnCreate");
            var btManager = (BluetoothManager)GetSystemService(BluetoothService);
            // The adapter may be null if no BluetoothManager is returned, so every later adapter
            // use is null-conditional.
            btAdapter = btManager?.Adapter;
            // One binder per service instance, returned to every client that binds.
            binder = new ServiceBinder(this);
        }

        /// <summary>
        /// What to do when the service is bound to something
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            Log.Verbose(TAG, "OnBind");
            return binder;
        }

        /// <summary>
        /// What to do when service is destroyed
        /// </summary>
        public override void OnDestroy()
        {
            Log.Verbose(TAG, "OnDestroy");
            base.OnDestroy();
            // Only requests the disconnect. The client is closed and btGatt cleared when the
            // Disconnected state change arrives in GattCallback.
            btGatt?.Disconnect();
        }

        /// <summary>
        /// Scan for a TIO device in the BLE environment
        /// </summary>
        public void StartScan(string name = null, string serviceUuid = null)
        {
            Log.Debug(TAG, "StartScan");
            // A scan still running is stopped first, and its timer settled, before its callback
            // is replaced.
            if (isScanning)
            {
                scanTcs?.TrySetResult(false);
                btAdapter?.BluetoothLeScanner.StopScan(scanCallback);
            }
            // Connect searches this list, so it only finds devices seen by the latest scan.
            LeScanCallback.listOfDevices.Clear();
            // The timer task keeps its own reference, so a newer scan replacing scanTcs does not
            // change which source this timer awaits or clears.
            var tcs = scanTcs = new TaskCompletionSource<bool>();
            _ = Task.Run(async () =>
            {
                var result = false;
                try
                {
                    // When TioManager.ScanTimeout elapses, the token's registration completes the
                    // source with true. If CancelScanTimeout or a new StartScan has already
                    // completed it with false, that call does nothing, and the task sees false.
                    using (var cts = new CancellationTokenSource(TioManager.ScanTimeout))
                    {
                        var task = tcs.Task;
                        cts.Token.Register(() => tcs.TrySetResult(true));
                        result = await task;
                    }
                }
                catch (TaskCanceledException)
                {
                    result = false;
                }
                finally
                {
                    // With the field cleared, later CancelScanTimeout calls have nothing to
                    // complete. A newer scan's source is left in place.
                    Interlocked.CompareExchange(ref scanTcs, null, tcs);
                }
                // True only when the timeout won, for example when the scan ran its full time
                // without a name match. StopScan then stops the scanner and reports OnScanStopped.
                if (result)
                {
                    Log.Debug(TAG, "Scan time expired.");
                    StopScan();
                }
            });

            // Set before the scan starts, so the first results are already compared against it.
            deviceName = name;

            using (var settings = new ScanSettings.Builder().SetScanMode(Android.Bluetooth.LE.ScanMode.LowLatency).Build())
            using (var scanFilterBuilder = new ScanFilter.Builder())
            {
                // A service filter is added only for a non-empty UUID string. A malformed string
                // makes UUID.FromString throw.
                if (!string.IsNullOrEmpty(serviceUuid))
                {
                    scanFilterBuilder.SetServiceUuid(new ParcelUuid(UUID.FromString(serviceUuid)));
                }
                if (deviceName != null)
                {
                    scanFilterBuilder.SetDeviceName(deviceName);
                }

                // Set before starting the scan, so that results arriving at once see a running
                // scan.
                isScanning = true;
                scanCallback = new LeScanCallback();
                // Exactly one filter is passed, holding whichever of the name and service criteria
                // were given.
                btAdapter?.BluetoothLeScanner
                         .StartScan(new List<ScanFilter> { scanFilterBuilder.Build() }, settings, scanCallback);
            }
        }

        /// <summary>
        /// Stop the scanning process
        /// </summary>
        public void StopScan()
        {
            // Acts only while a scan runs. StopScanning clears the flag, cancels the timer, stops
            // the scanner and reports OnScanStopped.
            if (isScanning)
            {
                scanCallback?.StopScanning();
            }
        }

        /// <summary>
        /// Connect to a BLE environment with a specific Address
        /// </summary>
        /// <param name="address">The device's address</param>
        /// <returns>A boolean indicating whether the connection was succesfully or not</returns>
        public bool Connect(string address)
        {
            Log.Debug(TAG, "Connect");
            // Cleared so that characteristics of an earlier device cannot be written before
            // discovery runs on the new link. Writes in between fail with
            // OnCharacteristicWritten(id, false).
            mTxCharacteristic = null;
            mTxCreditsCharacteristic = null;
            mRxCharacteristic = null;
            mRxCreditsCharacteristic = null;

            if (LeScanCallback.listOfDevices.Count == 0)
            {
                Log.Error(TAG, "The device list is empty!");
                return false;
            }

            BluetoothDevice device;
            // Locked, as scan results may still be arriving on the callback thread.
            lock (LeScanCallback.listOfDevices)
            {
                // A null address matches no entry, so it ends in the not-found branch below.
                device = LeScanCallback.listOfDevices.Find(dev => dev.Address.Equals(address));
            }
            if (device == null)
            {
                Log.Error(TAG, "The device wasn't found in our local list.");
                return false;
            }

            // A client still open from an earlier Connect is closed first, so its link is released.
            btGatt?.Close();
            // Uses autoConnect false and the LE transport, with a new GattCallback for each
            // connection. A true return only means the attempt started; OnDeviceConnected follows
            // from the state callback.
            btGatt = device.ConnectGatt(ApplicationContext, false, new GattCallback(), BluetoothTransports.Le);
            return true;
        }

        /// <summary>
        /// Discover the services in the BLE environment
        /// </summary>
        public void DiscoverServices()
        {
            Log.Debug(TAG, "DiscoverServices");
            if (btGatt == null)
            {
                Log.Warn(TAG, "BluetoothGatt is null");
                return;
            }
            // The outcome arrives later in GattCallback.OnServicesDiscovered, not from this call.
            btGatt.DiscoverServices();
        }

        /// <summary>
        /// Disconnect from a (eventual) BLE Device
        /// </summary>
        public void Disconnect()
        {
            Log.Debug(TAG, "Disconnect");
            if (btGatt == null)
            {
                Log.Warn(TAG, "BluetoothGatt is null");
                return;
            }
            // Once the Disconnected state is reported, the callback closes the client, clears
            // btGatt and passes the status on.
            btGatt.Disconnect();
        }

        /// <summary>
        /// Subscribe to a specific characteristic
        /// </summary>
        /// <param name="id">Characteristic identifier</param>
        public void SubscribeToCharacteristic(int id)
        {
            Log.Debug(TAG, "SubscribeToCharacteristic");

            if (btGatt == null)
            {
                Log.Warn(TAG, "BluetoothGatt is null");
                return;
            }

            BluetoothGattCharacteristic tx = null;
            byte[] value = null;
            // TX is subscribed with notifications and TX_CREDITS with indications. Any other id is
            // only logged, and tx also stays null when discovery has not set the field, so nothing
            // is sent.
            switch (id)
            {
                case TioCharacteristics.TX:
                    tx = mTxCharacteristic;
                    value = BluetoothGattDescriptor.EnableNotificationValue.ToArray();
                    break;
                case TioCharacteristics.TX_CREDITS:
                    tx = mTxCreditsCharacteristic;
                    value = BluetoothGattDescriptor.EnableIndicationValue.ToArray();
                    break;
                default:
                    Log.Error(TAG, "Trying to subscribe to the wrong characteristic.");
                    break;
            }
            if (tx != null)
            {
                // This enables delivery on the phone side, and the CCC descriptor write below asks
                // the device to send. Its result comes through OnDescriptorWrite as either
                // OnCharacteristicSubscribed or OnDeviceDisconnected(0).
                btGatt.SetCharacteristicNotification(tx, true);
                tx.WriteType = GattWriteType.Default;
                BluetoothGattDescriptor descriptor = tx.GetDescriptor(UUID.FromString(TioManager.CCC_BITS_UUID));
                descriptor.SetValue(value);
                btGatt.WriteDescriptor(descriptor);
            }
        }

        /// <summary>
        /// Write into the BLE environment
        /// </summary>
        public void WriteCharacteristic(int id, byte[] data)
        {
            lock (writeCharacteristicLock)
            {
                Log.Verbose(TAG, "WriteCharacteristic");
                // Each failure path reports OnCharacteristicWritten(id, false) right away. A write
                // that is started is reported later from OnCharacteristicWrite.
                if (btGatt == null)
                {
                    Log.Warn(TAG, "BluetoothGatt is null");
                    BleImplementation.OnCharacteristicWritten(id, false);
                    return;
                }
                BluetoothGattCharacteristic gattCharacteristic;
                switch (id)
                {
                    // Only RX and RX_CREDITS can be written. For example, id 1 (TX) falls to the
                    // default case and fails.
                    case TioCharacteristics.RX:
                        gattCharacteristic = mRxCharacteristic;
                        break;
                    case TioCharacteristics.RX_CREDITS:
                        gattCharacteristic = mRxCreditsCharacteristic;
                        break;
                    default:
                        Log.Error(TAG, "Cannot write to null characteristic");
                        BleImplementation.OnCharacteristicWritten(id, false);
                        return;
                }
                // The field is null until discovery has found this characteristic.
                if (gattCharacteristic == null || !gattCharacteristic.SetValue(data))
                {
                    Log.Error(TAG, "Failed to set characteristic value");
                    BleImplementation.OnCharacteristicWritten(id, false);
                    return;
                }
                if (!btGatt.WriteCharacteristic(gattCharacteristic))
                {
                    Log.Error(TAG, "Failed to write characteristic");
                    BleImplementation.OnCharacteristicWritten(id, false);
                }
            }
        }

        #region Callbacks

        /// <summary>
        /// Callback to check the result of the Scan
        /// </summary>
        class LeScanCallback : ScanCallback
        {
            /// <summary>
            /// Static and shared with Connect, which reads it under the same lock. Repeated results
            /// for a device are kept out of the list.
            /// </summary>
            internal static List<BluetoothDevice> listOfDevices = new List<BluetoothDevice>();

            /// <summary>
            /// What to do when a device has been found
            /// </summary>
            public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
            {
                BluetoothDevice device = result.Device;
                var name = device?.Name;
                // Devices with no name are neither listed nor reported to the app.
                if (device == null || string.IsNullOrWhiteSpace(name))
                {
                    return;
                }
                Log.Debug(BtService.TAG, "Found device " + name);
                lock (listOfDevices)
                {
                    if (!listOfDevices.Contains(device))
                    {
                        listOfDevices.Add(device);
                    }
                }
                // Called for every named result, repeats included, so each one reaches the app
                // with its current RSSI.
                BleImplementation.OnDeviceFound(device, result.Rssi);

                // An exact name match ends the scan early, once. With no name given, the scan runs
                // until the timeout or StopScan.
                if (name.Equals(BtService.deviceName) && BtService.isScanning)
                {
                    Log.Debug(BtService.TAG, "Found what we're looking for; device " + name);
                    StopScanning();
                }
            }

            /// <summary>
            /// What to do when scanning fails
            /// </summary>
            public override void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
            {
                Log.Debug(TAG, "OnScanFailed");
                // Clears the scanning flag and the timer, but reports only OnScanFailed, not
                // OnScanStopped.
                CancelScanTimeout();
                BleImplementation.OnScanFailed();
            }

            /// <summary>
            /// Stop the scanning process
            /// </summary>
            public void StopScanning()
            {
                Log.Debug(TAG, "StopScanning");
                // Clearing isScanning first means results that arrive after a name match do not
                // trigger StopScanning again.
                CancelScanTimeout();
                // OnScanStopped fires on every call, whether it comes from a name match, a timeout
                // or the app; each of these calls it only while the scan runs.
                btAdapter?.BluetoothLeScanner.StopScan(this);
                BleImplementation.OnScanStopped();
            }

            private void CancelScanTimeout()
            {
                Log.Debug(TAG, ">>> CancelScanTimeout <<<");
                BtService.isScanning = false;
                // Reads the field, so it settles whichever scan's timer is current. False beats
                // the timeout, so the timer task ends without calling StopScan.
                scanTcs?.TrySetResult(false);
            }
        }

        /// <summary>
        /// Callback to check the result of the Gatt
        /// </summary>
        class GattCallback : BluetoothGattCallback
        {
            const string TAG = "GattCallback";

            /// <summary>
            /// What to do when there is a change in the connection state
            /// </summary>
            public override void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
            {
                // Ignores events from a client that is no longer current, for example one closed
                // by a later Connect.
                if(gatt != BtService.btGatt)
                {
                    return;
                }
                switch (newState)
                {
                    case ProfileState.Connected:
                        Log.Verbose(TAG, "Device connected");
                        BleImplementation.OnDeviceConnected();
                        break;
                    case ProfileState.Disconnected:
                        Log.Verbose(TAG, "Device disconnected, GattStatus:" + status);
                        // The client is closed and cleared so that later DiscoverServices,
                        // Disconnect and write calls see null and return early.
                        gatt.Close();
                        BtService.btGatt = null;
                        BleImplementation.OnDeviceDisconnected((int)status);
                        break;
                    default:
                        Log.Verbose(TAG, "newState:" + newState);
                        break;
                }
            }

            /// <summary>
            /// What to do when service is discovered
            /// </summary>
            public override void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
            {
                Log.Verbose(TAG, "OnServicesDiscovered, " + (status == GattStatus.Success ? "SUCCESS" : "FAILED"));
                // On failure, on a stale client or with no services, this returns without calling
                // OnServicesDiscovered, so the app gets no result.
                if (gatt != BtService.btGatt || status != GattStatus.Success || gatt.Services == null)
                {
                    return;
                }

                BluetoothGattService service = null;
                foreach (BluetoothGattService srv in gatt.Services)
                {
                    if (srv.Uuid.Equals(UUID.FromString(TioManager.TIO_SERVICE_UUID)))
                    {
                        service = srv;
                        foreach (BluetoothGattCharacteristic chr in srv.Characteristics)
                        {
                            // GetId gives -1 for unknown UUIDs, which matches no case, so those
                            // characteristics are skipped.
                            switch(TioCharacteristics.GetId(chr.Uuid.ToString()))
                            {
                                case TioCharacteristics.RX:
                                    mRxCharacteristic = chr;
                                    // RX is written without waiting for a response from the
                                    // device.
                                    mRxCharacteristic.WriteType = GattWriteType.NoResponse;
                                    break;
                                case TioCharacteristics.TX:
                                    mTxCharacteristic = chr;
                                    break;
                                case TioCharacteristics.RX_CREDITS:
                                    mRxCreditsCharacteristic = chr;
                                    break;
                                case TioCharacteristics.TX_CREDITS:
                                    mTxCreditsCharacteristic = chr;
                                    break;
                                // The MTU characteristics are recognised but not kept.
                                case TioCharacteristics.RX_MTU:
                                    break;
                                case TioCharacteristics.TX_MTU:
                                    break;
                            }
                        }
                    }
                }

                var success = true;
                if (service == null)
                {
                    Log.Error(TAG, "TIO Service not discovered");
                    success = false;
                }

                // Success needs all four fields. Because Connect clears them, after a new
                // connection they can only come from this discovery.
                if (mTxCharacteristic == null || mTxCreditsCharacteristic == null ||
                    mRxCharacteristic == null || mRxCreditsCharacteristic == null)
                {
                    Log.Error(TAG, "TIO Characteristics missing");
                    success = false;
                }

                BleImplementation.OnServicesDiscovered(success);
            }

            /// <summary>
            /// What to do when a message has been written
            /// </summary>
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
            {
                Log.Verbose(TAG, "OnCharacteristicWrite");
                if (gatt == BtService.btGatt)
                {
                    // The id comes from the characteristic's UUID, and is -1 when the UUID is
                    // unknown.
                    BleImplementation.OnCharacteristicWritten(TioCharacteristics.GetId(characteristic.Uuid.ToString()), status == GattStatus.Success);
                }
            }

            /// <summary>
            /// What to do when a characteristic has changed
            /// </summary>
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                if (gatt == BtService.btGatt)
                {
                    BleImplementation.OnCharacteristicChanged(TioCharacteristics.GetId(characteristic.Uuid.ToString()), characteristic.GetValue());
                }
            }

            /// <summary>
            /// What to do when a descriptor is written
            /// </summary>
            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status)
            {
                Log.Verbose(TAG, string.Format("{0}: status = {1}", "OnDescriptorWrite", status));

                if (gatt == BtService.btGatt)
                {
                    // Uses the id of the descriptor's characteristic, so subscriptions made here
                    // report TX or TX_CREDITS.
                    BleImplementation.OnDescriptorWritten(TioCharacteristics.GetId(descriptor.Characteristic.Uuid.ToString()), status == GattStatus.Success);
                }
            }
        }

        #endregion

    }

    /// <summary>
    /// Returned from OnBind. BleImplementation casts the IBinder it receives to this type to reach
    /// the service's methods.
    /// </summary>
    internal class ServiceBinder : Binder
    {
        internal BtService Service
        {
            get;
            private set;
        }

        internal ServiceBinder(BtService service)
        {
            Service = service;
        }
    }
}
