/*
 * Connects the app to a measuring device over Bluetooth Classic on Android, and is registered as
 * the Xamarin.Forms dependency for IBluetoothClassic. All state is static, so every instance
 * shares one adapter, one socket and its streams, and one pair of connection events. Init or
 * InitialiseCommunications must run first to set the adapter. InitialiseCommunications then finds
 * the device by name among bonded devices, or among those collected by the nested Receiver during
 * discovery, and CreateSocket tries three ways to open an RFCOMM socket. BTWrite and the exposed
 * streams use the open socket, and CloseAllCommunications tears it down. BTReceiver follows ACL
 * broadcasts to set the connected flag and raise the events.
 */
using Android;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using CydaNex.Helpers;
using CydaNex.Interfaces;
using CydaNex.Models;
using CydaNex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Java.Lang;
using System.IO;
using CydaNex.Droid.Implementation;

[assembly: Xamarin.Forms.Dependency(typeof(BluetoothClassicImpl))]
namespace CydaNex.Droid.Implementation
{
    /// <summary>
    /// All methods required for Bluetooth communications with the measuring device
    /// </summary>
    public class BluetoothClassicImpl : IBluetoothClassic
    {
        /// <summary>
        /// Null until Init or InitialiseCommunications runs; ScanDevices dereferences it without a
        /// check.
        /// </summary>
        private static BluetoothAdapter adapter;

        /// <summary>
        /// Replaced on each connection attempt; closing it does not null it, so checks elsewhere
        /// rely on IsConnected rather than on null alone.
        /// </summary>
        private static BluetoothSocket _socket = null;
        /// <summary>
        /// Holds the most recently constructed Receiver, so UnregisterScan can reach it without a
        /// reference being passed in.
        /// </summary>
        private static Receiver bluetoothReceiver = null;
        // Get a list of all bluetooth devices so they can be accumulated for use later
        private readonly static IList<BluetoothDevice> listOfAllBluetoothDevices = new List<BluetoothDevice>();

        /// <summary>
        /// Written only by BTReceiver from ACL broadcasts, so it reflects the link state, not
        /// whether this class's socket is open.
        /// </summary>
        public static bool connected = false;
        /// <summary>
        /// Serialises adapter setup, device lookup, socket creation, teardown and updates to the
        /// discovered-device list.
        /// </summary>
        private readonly static object bluetoothDataProcessingInProgress = new object();

        /// <summary>
        /// Assigned only after a successful Connect; after a close they still point at the last
        /// socket's streams.
        /// </summary>
        private static Stream myInputStream;
        private static Stream myOutputStream;

        protected static Handler _handler;
        private static CancellationTokenSource cancelTokenSource;
        /// <summary>
        /// Static so BTReceiver, which has no instance, can raise them through OnConnect and
        /// OnDisconnect.
        /// </summary>
        private static event EventHandler ConnectionConnected;
        private static event EventHandler ConnectionDisconnected;

        public static void OnConnect()
        {
            // The sender is a fresh object, not this class, so handlers cannot use it to reach the
            // instance.
            ConnectionConnected?.Invoke(new object(), EventArgs.Empty);
        }

        public static void OnDisconnect()
        {
            ConnectionDisconnected?.Invoke(new object(), EventArgs.Empty);
        }

        public void SetConnectionEvent(EventHandler newEvent)
        {
            // Clearing before adding keeps at most one handler, the latest one passed in.
            ConnectionConnected = null;
            ConnectionConnected += newEvent;
        }

        public void SetDisconnectionEvent(EventHandler newEvent)
        {
            ConnectionDisconnected = null;
            ConnectionDisconnected += newEvent;
        }

        public async Task<bool> IsOpen()
        {
            // True only when the adapter is enabled and the socket reports connected.
            return (await IsBluetoothEnabled() && _socket is not null && _socket.IsConnected);
        }

        public Task<bool> IsBluetoothEnabled()
        {
            // The adapter check runs on a thread-pool thread; a null adapter yields false rather
            // than an exception.
            return Task.Run(() => adapter is not null && adapter.IsEnabled);
        }

        public System.IO.Stream GetInputStream()
        {
            return myInputStream;
        }

        public System.IO.Stream GetOutputStream()
        {
            return myOutputStream;
        }


        /// <summary>
        /// Returns "OK", or a message saying why Bluetooth can't be used; the adapter is stored in
        /// either case.
        /// </summary>
        public string Init()
        {
            string results = "OK";
            lock (bluetoothDataProcessingInProgress)
            {
                adapter = BluetoothAdapter.DefaultAdapter;
                // Check device has Bluetooth
                if (adapter is null)
                {
                    results = "No Bluetooth adapter found on device.";
                }
                // Check Bluetooth is switched on
                else if (!adapter.IsEnabled)
                {
                    results = "Bluetooth is not enabled.";
                }
            }
            return results;
        }

        /// <summary>
        /// Returns a status string rather than throwing, so callers compare text to tell the
        /// outcome apart.
        /// </summary>
        public string InitialiseCommunications(string deviceToConnectTo)
        {
            lock (bluetoothDataProcessingInProgress)
            {
                adapter = BluetoothAdapter.DefaultAdapter;

                // Check device has Bluetooth
                try
                {
                    if (adapter is null)
                    {
                        return "No Bluetooth adapter found on device.";
                    }
                }
                catch (System.Exception e)
                {
                    return e.Message;
                }

                // Check Bluetooth is switched on
                try
                {
                    if (!adapter.IsEnabled)
                    {
                        return "Bluetooth is not enabled.";
                    }
                }catch (System.Exception e) 
                {
                    return e.Message;
                }

                // A socket that exists but was closed does not count as connected, so a new
                // connection can still be made after CloseAllCommunications.
                if (_socket is not null && _socket.IsConnected)
                {
                    return "Already connected.";
                }

                // Get device
                var myDevice = adapter.BondedDevices.Where(bd => (bd.Name == deviceToConnectTo)).FirstOrDefault();
                // When no bonded device has exactly this name, the devices collected by Receiver
                // during discovery are searched next; the first match in either list wins.
                if (myDevice is null)
                {
                    myDevice = listOfAllBluetoothDevices.Where(bd => (bd.Name == deviceToConnectTo)).FirstOrDefault();
                    if (myDevice is null)
                    {
                        return "Device not available";
                    }
                }

                // CloseAllCommunications takes the same lock again, which works because a C# lock
                // can be re-entered by the thread that already holds it.
                if (!CreateSocket(myDevice))
                {
                    CloseAllCommunications();
                    return "Failed to establish communications";
                }
            }
            return "Connection OK";
        }
        /// <summary>
        /// Closes all communications
        /// </summary>
        /// <returns>True if successful</returns>
        public bool CloseAllCommunications()
        {
            // Each step sits in its own try, so a failing step does not skip the next ones; the
            // result is false if any of them threw.
            bool status = true;
            lock (bluetoothDataProcessingInProgress)
            {
                try
                {
                    if (adapter is not null)
                    {
                        adapter.CancelDiscovery();
                    }
                }
                catch
                {
                    status = false;
                }

                try
                {
                    if (_socket is not null)
                    {
                        _socket.Close();
                    }
                }
                catch
                {
                    status = false;
                }

                // Cancellation happens inside the lock, after the socket is closed.
                if(cancelTokenSource is not null)
                {
                    cancelTokenSource.Cancel();
                }
            }

            return status;
        }

        /// <summary>
        /// Creates a socket for communications with the device
        /// </summary>
        /// <param name="myDevice">The device to connect to</param>
        /// <returns>True if successful</returns>
        private bool CreateSocket(BluetoothDevice myDevice)
        {
            // Discovery is stopped first because an ongoing discovery slows down a connection
            // attempt.
            adapter.CancelDiscovery();
            ParcelUuid uuidToTryAfter = null;
            try
            {
                // A null or empty UUID array throws here; the exception is swallowed and the
                // variable stays null.
                uuidToTryAfter = myDevice.GetUuids()[0];
            }
            catch { }
            // Have to cater here to using the first service if using a device discovery using ACTION_NAME_CHANGED
            if (uuidToTryAfter is null)
            {
                // A fixed UUID is used when the device reports none.
                uuidToTryAfter = ParcelUuid.FromString("00001101-0000-1000-8000-00805f9b34fb");
            }
            // First attempt: an insecure RFCOMM socket to the service record.
            _socket = myDevice.CreateInsecureRfcommSocketToServiceRecord(uuidToTryAfter.Uuid);
            // Original Method
            try
            {
                _socket.Connect();
                myInputStream = _socket.InputStream;
                myOutputStream = _socket.OutputStream;
            }
            catch (System.Exception e)
            {
                // if this fails, try to connect with the createRfcommSocket method
                _socket.Close();
                // Second attempt: a secure socket to the same UUID, after the failed socket is
                // closed.
                _socket = myDevice.CreateRfcommSocketToServiceRecord(uuidToTryAfter.Uuid);
                try
                {
                    _socket.Connect();
                    myInputStream = _socket.InputStream;
                    myOutputStream = _socket.OutputStream;
                }
                catch (System.Exception e2)
                {
                    //fallback to reflection
                    _socket.Close();
                    // Third attempt: createRfcommSocket(int) is called through JNI with channel 1,
                    // which opens a fixed RFCOMM channel instead of looking up the UUID.
                    IntPtr m = Android.Runtime.JNIEnv.GetMethodID(myDevice.Class.Handle, "createRfcommSocket", "(I)Landroid/bluetooth/BluetoothSocket;");
                    // TransferLocalRef hands the JNI local reference to the managed wrapper.
                    _socket = Java.Lang.Object.GetObject<Android.Bluetooth.BluetoothSocket>(Android.Runtime.JNIEnv.CallObjectMethod(myDevice.Handle, m, new Android.Runtime.JValue(1)), Android.Runtime.JniHandleOwnership.TransferLocalRef);
                    try
                    {
                        _socket.Connect();
                        myInputStream = _socket.InputStream;
                        myOutputStream = _socket.OutputStream;
                    }
                    catch(System.Exception e3)
                    {
                        // When all three attempts fail, the streams keep whatever values they had
                        // before.
                        return false;
                    }
                }
            }
            
            // A successful attempt still returns false if the socket no longer reports connected.
            return _socket.IsConnected;
        }

        /// <summary>
        /// Get a list of all paired devices
        /// </summary>
        /// <returns>The devices</returns>
        public BluetoothClassicDevice[] ScanDevices()
        {
            // Get list of all paired devices
            var devices = new BluetoothClassicDevice[adapter.BondedDevices.Count()];
            // The adapter must already have been set. The array is sized by counting BondedDevices
            // and then filled by walking the same collection.
            int index = 0;
            foreach (var discoveredDevice in adapter.BondedDevices)
            {
                // Guid is the first reported UUID, or an empty string when the device reports
                // none.
                var foundDevice = new BluetoothClassicDevice()
                {
                    Name = discoveredDevice.Name,
                    Guid = discoveredDevice.GetUuids()?.Length > 0 ? discoveredDevice.GetUuids()[0].Uuid.ToString() : string.Empty,
                    Address = discoveredDevice.Address
                };

                devices[index++] = foundDevice;
            }
            return devices;
        }

        /// <summary>
        /// Get number of paired devices
        /// </summary>
        /// <returns>The number</returns>
        public int GetNumberOfPairedDevices()
        {
            // Returns -1 when the adapter has not been set, which tells that case apart from zero
            // paired devices.
            if (adapter is not null)
            {
                return adapter.BondedDevices.Count;
            }
            return -1;
        }

        /// <summary>
        /// Writes a bytes to the already open port
        /// </summary>
        /// <param name="myData">Data to write.</param>
        /// <returns>true if write successful</returns>
        public bool BTWrite(byte[] myData)
        {
            // Checks the socket, not the connected flag, because only an open socket has a usable
            // output stream.
            if (_socket == null || _socket.IsConnected == false)
            {
                Console.WriteLine("BTWrite " + (_socket == null ? "no socket" : "socket is not connected"));
                return false;       // Can't write!
            }

            try
            {
                // The whole array is written in one call; any exception from the stream is turned
                // into false.
                myOutputStream.Write(myData, 0, myData.Length);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the bluetooth connection state
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            // This is the ACL flag from BTReceiver; IsOpen checks the socket instead.
            return connected;
        }

        /// <summary>
        /// Unregisters the receiver
        /// </summary>
        public void UnregisterScan()
        {
            // Any exception is ignored, such as when the receiver was never registered or already
            // unregistered itself when discovery finished.
            try
            {
                Xamarin.Forms.Forms.Context.UnregisterReceiver(bluetoothReceiver);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Collects devices found during discovery into the shared list that
        /// InitialiseCommunications falls back to.
        /// </summary>
        public class Receiver : BroadcastReceiver
        {
            readonly Android.Content.Context activity;

            public Receiver(Context _activity)
            {
                activity = _activity;
                // The latest instance overwrites the static reference, so UnregisterScan only
                // reaches that one.
                bluetoothReceiver = this;
            }
            public override void OnReceive(Context context, Intent intent)
            {
                string action = intent.Action;
                // When discovery finds a device
                if (action == BluetoothDevice.ActionFound)
                {
                    var device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    // The lock keeps the list from changing while InitialiseCommunications is
                    // searching it.
                    lock (bluetoothDataProcessingInProgress)
                    {
                        // Devices without a name are skipped because lookup is by name; a device
                        // already in the list, as judged by Contains, is not added twice.
                        if (device.Name is not null && !listOfAllBluetoothDevices.Contains(device))
                        {
                            listOfAllBluetoothDevices.Add(device);
                        }
                    }
                }
                else if (action == BluetoothAdapter.ActionDiscoveryFinished)
                {
                    // Unregisters through the context given to the constructor, which ends
                    // collection once discovery is over.
                    activity.UnregisterReceiver(this);
                }
            }
        }
    }

    /// <summary>
    /// Receiver for broadcasting bluetooth state
    /// </summary>
    public class BTReceiver : BroadcastReceiver
    {
        /// <summary>
        /// The two checks are independent; an action that matches neither leaves the flag and
        /// events untouched.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            string action = intent.Action;

            // When connection is established
            if (action == BluetoothDevice.ActionAclConnected)
            {
                // The flag is set before the event fires, so handlers that call IsConnected
                // already see the new state.
                BluetoothClassicImpl.connected = true;
                BluetoothClassicImpl.OnConnect();
            }
            // When disconnection is established
            if (action == BluetoothDevice.ActionAclDisconnected)
            {
                BluetoothClassicImpl.connected = false;
                BluetoothClassicImpl.OnDisconnect();
            }
        }
    }
}
