/*
 * Manages one Android Bluetooth RFCOMM connection through static fields, so every instance shares
 * the same adapter, socket, streams, device lists and events. Init or InitialiseCommunications
 * first fetches the default adapter. InitialiseCommunications then finds the named device among
 * bonded devices, or else among devices that the nested Receiver collected during discovery, and
 * opens a socket through createSocket. Callers then send data with BTWrite or use the exposed
 * streams, and CloseAllCommunications cancels discovery, closes the socket and cancels the token
 * source. Connect, close, Init and the receiver's list updates all take the
 * bluetoothDataProcessingInProgress lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;

using Android.Bluetooth;
using Android.OS;
using Xamarin.Forms.PlatformConfiguration;
using Android.Content;

namespace CydaNex.Droid.Implementation
{
    public class InterfaceBluetooth : IBluetooth
    {
        /// <summary>
        /// Static, so all instances share one socket; createSocket replaces it and
        /// CloseAllCommunications closes it but leaves the reference in place.
        /// </summary>
        private static BluetoothSocket _socket = null;
        /// <summary>
        /// Set only by Init and InitialiseCommunications; ScanDevices needs one of them to have run
        /// first, and IsBluetoothEnabled reports false until then.
        /// </summary>
        private static BluetoothAdapter adapter;


        /// <summary>
        /// Assigned from the socket only after a Connect that did not throw; BTWrite writes through
        /// the output stream.
        /// </summary>
        private static Stream myInputStream;
        private static Stream myOutputStream;

        private static string TAG = "CommsInterface";

        private static bool keepReading = false;

        protected static Handler _handler;

        private static CancellationTokenSource cancelTokenSource;

        private static bool deviceSelected = false;

        public static event EventHandler ConnectionConnected;
        public static event EventHandler ConnectionDisconnected;

        /// <summary>
        /// Uses a new object as sender and does nothing when no handler is attached.
        /// </summary>
        public static void OnConnect()
        {
            if (ConnectionConnected != null)
                ConnectionConnected(new object(), EventArgs.Empty);
        }

        public static void OnDisconnect()
        {
            if (ConnectionDisconnected != null)
                ConnectionDisconnected(new object(), EventArgs.Empty);
        }

        /// <summary>
        /// Clearing first means each call replaces every earlier handler instead of adding another
        /// one.
        /// </summary>
        public void SetConnectionEvent(EventHandler newEvent)
        {
            ConnectionConnected = null;
            ConnectionConnected += newEvent;
        }

        public void SetDisconnectionEvent(EventHandler newEvent)
        {
            ConnectionDisconnected = null; 
            ConnectionDisconnected += newEvent;
        }

        /// <summary>
        /// The short-circuit keeps _socket.IsConnected from being read while _socket is null.
        /// </summary>
        public async Task<bool> IsOpen()
        {
            return await IsBluetoothEnabled() &&
                    _socket != null &&
                    _socket.IsConnected;
        }

        public Task<bool> IsBluetoothEnabled()
        {
            // Runs the check on the thread pool and gives false when no adapter has been fetched
            // or Bluetooth is off.
            return Task.Run(() =>
            {
                return (adapter != null && adapter.IsEnabled);
            }
            );
        }

        public bool IsNewBluetoothDeviceFound()
        {
            // Receiver.OnReceive sets this flag on every found device, and nothing here clears it.
            return IsNewBluetoothDeviceDetected;
        }

        public Stream GetInputStream()
        {
            return myInputStream;
        }
        public Stream GetOutputStream()
        {
            return myOutputStream;
        }

        public string Init()
        {
            // Callers get "ok" or one of two messages, so they must compare the string to tell
            // success from failure.
            string initResult = "ok";
            // Uses the same lock as connect and close, so the adapter is not swapped while either
            // one is running.
            lock (bluetoothDataProcessingInProgress)
            {
                adapter = BluetoothAdapter.DefaultAdapter;
                if (adapter == null)
                {
                    initResult = "No Bluetooth adapter found on device.";
                }
                else if (!adapter.IsEnabled)
                {
                    initResult = "Bluetooth is not enabled.";
                }
            }
            return initResult;
        }


        public static bool connected = false;

        /// <summary>
        /// Although marked async, the method contains no await, so it runs synchronously on the
        /// caller's thread, and that includes the blocking Connect calls in createSocket. Every
        /// outcome is reported as a status string.
        /// </summary>
        public async Task<string> InitialiseCommunications(string deviceToConnectTo)
        {
            lock (bluetoothDataProcessingInProgress)
            {
                adapter = BluetoothAdapter.DefaultAdapter;
                try
                {
                    if (adapter == null)
                    {
                        return "No Bluetooth hardware found on device.";
                    }
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }

                try
                {
                    if (!adapter.IsEnabled)
                    {
                        return "Bluetooth is not enabled.";
                    }
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }

                try
                {
                    // Refuses to replace a live socket, so a caller must call
                    // CloseAllCommunications before it can switch devices.
                    if (_socket != null && _socket.IsConnected)
                    {
                        return "Already connected.";
                    }
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }

                // Connect to the first bonded device with the provided name. If not bonded, look among the discovered devices.
                var myDevice = adapter.BondedDevices
                    .Where(bd => bd.Name == deviceToConnectTo)
                    .FirstOrDefault();

                // Example: if "X" is not bonded but discovery reported a device named "X", that
                // device is taken from listOfAllBluetoothDevices. The name match is exact, and the
                // first match wins.
                if (myDevice == null)
                {
                    myDevice = listOfAllBluetoothDevices
                        .Where(bd => bd.Name == deviceToConnectTo)
                        .FirstOrDefault();
                    if (myDevice == null)
                    {
                        return "Device not available";
                    }
                }
                // On failure this closes whichever socket createSocket last created and cancels
                // any token source.
                if (!createSocket(myDevice))
                {
                    CloseAllCommunications();
                    return "Failed to establish communications";
                }
                // Recorded only once a socket connected successfully, and cleared again by
                // CloseAllCommunications.
                connectedBluteoothDevice = myDevice;
            }
            return "Connection OK";
        }

        public bool CloseAllCommunications()
        {
            // Each step has its own try, so a failure to cancel discovery still lets the socket
            // close. The result is false if either step threw, but the device is still cleared.
            bool retVal = true;

            lock (bluetoothDataProcessingInProgress) {
                try
                {
                    if (adapter != null)
                    {
                        adapter.CancelDiscovery();
                    }
                }
                catch
                {
                    retVal = false;
                }

                try
                {
                    if (_socket != null)
                    {
                        _socket.Close();
                    }
                }
                catch
                {
                    retVal = false;
                }
                connectedBluteoothDevice = null;
                // Cancel is skipped when no token source has been set.
                if (cancelTokenSource != null)
                {
                    cancelTokenSource.Cancel();
                }
            }
            return retVal;
        }

        private bool createSocket(BluetoothDevice myDevice)
        {
            // An active discovery scan slows RFCOMM connection setup, so any scan is stopped
            // first.
            adapter.CancelDiscovery();
            ParcelUuid pu = null;
            try {
                // GetUuids can return null or an empty array when the device has no cached service
                // records; indexing then throws, the empty catch leaves pu null, and the fixed
                // UUID below is used.
                pu = myDevice.GetUuids()[0];
            } catch { }
            if (pu == null)
            {
                pu = ParcelUuid.FromString("00001101-0000-1000-8000-00805f9b34fb");
            }
            // Attempts run in a fixed order: an insecure socket by UUID, then a secure socket by
            // UUID, then a reflected socket on a channel. Each failed socket is closed before the
            // next one is made.
            _socket = myDevice.CreateInsecureRfcommSocketToServiceRecord(pu.Uuid);
            // Attempt to connect using the pu.UUID
            try
            {
                _socket.Connect();
                myInputStream = _socket.InputStream;
                myOutputStream = _socket.OutputStream;
            }
            catch (Exception ex)
            {
                // Fall back to a secure RFCOMM socket
                _socket.Close();
                _socket = myDevice.CreateRfcommSocketToServiceRecord(pu.Uuid);
                try
                {
                    _socket.Connect();
                    myInputStream = _socket.InputStream;
                    myOutputStream = _socket.OutputStream;
                }
                catch (Exception ex2)
                {
                    // ...failing that use the hidden createRfcommSocket method of the device on channel 1
                    _socket.Close();
                    // Unlike the two earlier attempts, this one ignores pu. If GetMethod or Invoke
                    // throws, the exception leaves createSocket instead of producing false.
                    Java.Lang.Reflect.Method method = myDevice.Class.GetMethod("createRfcommSocket", new Java.Lang.Class[] { Java.Lang.Integer.Type });
                    _socket = (BluetoothSocket)method.Invoke(myDevice, 1);

                    try
                    {
                        _socket.Connect();
                        myInputStream = _socket.InputStream;
                        myOutputStream = _socket.OutputStream;
                    }
                    catch (Exception ex3)
                    {
                        return false;
                    }
                }
            }
            // After a Connect that did not throw, this reports the socket's own connection state.
            return _socket.IsConnected;
        }

        public IBluetoothDevice[] ScanDevices()
        {
            // The array is sized from BondedDevices and filled in the same order. Example: with
            // two bonded devices, one of which reports no UUIDs, it holds two entries, and that
            // one's Guid is "".
            IBluetoothDevice[] devices = new IBluetoothDevice[adapter.BondedDevices.Count()];
            int i = 0;
            foreach (var device in adapter.BondedDevices)
            {
                IBluetoothDevice newDevice = new IBluetoothDevice {  Name = device.Name,
                                                                    Guid = ((device.GetUuids()?.Length > 0) ? device.GetUuids()[0].Uuid.ToString() : ""),
                                                                    Address = device.Address
                };
                devices[i] = newDevice;
                i++;
            }
            return devices;
        }

        public static bool IsNewBluetoothDeviceDetected = false;

        /// <summary>
        /// Handles discovery broadcasts. Its constructor also stores the instance in the static
        /// bluetoothReceiver, so UnregisterScan can find it later.
        /// </summary>
        public class Receiver : BroadcastReceiver
        {
            Context activity;

            public Receiver(Context _activity)
            {
                activity = _activity;
                bluetoothReceiver = this;
            }


            public override void OnReceive(Context context, Intent intent)
            {
                string action = intent.Action;
                if (BluetoothDevice.ActionFound.Equals(action))
                {
                    BluetoothDevice newDevice = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    lock (bluetoothDataProcessingInProgress)
                    {
                        // Skips devices without a name and devices already in the list.
                        if (newDevice.Name != null && !listOfAllBluetoothDevices.Contains(newDevice))
                        {
                            listOfAllBluetoothDevices.Add(newDevice);
                            detectedBluetoothDevice = newDevice;
                        }
                    }
                    // Set outside the lock for every found device, including nameless and repeated
                    // ones.
                    IsNewBluetoothDeviceDetected = true;
                }
                else if (BluetoothAdapter.ActionDiscoveryFinished.Equals(action))
                {
                    // The receiver unregisters itself when discovery finishes, so later broadcasts
                    // no longer reach it.
                    activity.UnregisterReceiver(this);
                }
            }
        }
        private static Receiver bluetoothReceiver = null;
        private static IntentFilter bluetoothReceiverFilter = null;

        /// <summary>
        /// The Receiver adds to this list across scans, and nothing here clears it.
        /// InitialiseCommunications searches it when a name is not among the bonded devices.
        /// </summary>
        private static IList<BluetoothDevice> listOfAllBluetoothDevices = new List<BluetoothDevice>();
        private static BluetoothDevice detectedBluetoothDevice = null;
        private static BluetoothDevice connectedBluteoothDevice = null;



        private static object detectedBluetoothDeviceObject = new object();
        /// <summary>
        /// The one lock shared by Init, InitialiseCommunications, CloseAllCommunications and
        /// Receiver.OnReceive.
        /// </summary>
        private static object bluetoothDataProcessingInProgress = new object();
        private static readonly object bluetoothLock = new object();

        private static List<UInt32> uint32ListofSerialNumbers = new List<UInt32>();
        private static List<UInt32> serialNumbersOfProgrammedPermalogsAcknowledge1 = new List<UInt32>();
        private static List<UInt32> serialNumbersOfProgrammedPermalogsAcknowledge2 = new List<UInt32>();
        private static List<UInt32> serialNumbersOfProgrammedPermalogsReponse = new List<UInt32>();
        private static List<UInt32> listOfProgrammedPermalogs = new List<UInt32>();


        public bool IsConnected()
        {
            return connected;
        }

        public void UnregisterScan()
        {
            try
            {
                // UnregisterReceiver throws when the receiver is not registered, for example after
                // it unregistered itself at the end of discovery; that exception is swallowed
                // here.
                Xamarin.Forms.Forms.Context.UnregisterReceiver(bluetoothReceiver);
            }
            catch
            {
            }
        }

        public async Task<int> GetNumberOfPairedDevices()
        {
            // -1 means Init or a connect has not yet set the adapter.
            if (adapter == null)
                return -1;
            // Counts only bonded devices, not the ones found by discovery.
            return adapter.BondedDevices.Count;
        }

        /// <summary>
        /// Returns false instead of throwing when there is no socket, the socket is disconnected or
        /// the write fails. A null myData fails inside the try and also yields false. On success
        /// the whole buffer is written.
        /// </summary>
        public bool BTWrite(byte[] myData)
        {

            if (_socket == null)
            {
                return false;
            }



            if (!_socket.IsConnected)
            {
                return false;
            }
            try
            {
                myOutputStream.Write(myData, 0, myData.Length);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
