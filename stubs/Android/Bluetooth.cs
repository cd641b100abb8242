// Stand-in for Android.Bluetooth's adapter, devices and RFCOMM sockets. The phone's radio knows one
// unit, set by environment variables: PELSADEX_NAME (default "PelsaDex 10042"), PELSADEX_ADDRESS
// (default "00:80:25:10:00:42"), PELSADEX_PORT (default 47100: the simulated unit's loopback port) and
// PELSADEX_RADIO ("classic", "ble" or "both", the default). PELSADEX_UUIDS=none: the bonded unit
// reports an empty service UUID array. PHONE_BLUETOOTH_OFF=1 means the phone's Bluetooth is off until
// Enable() is called. A socket Connect opens a TCP connection to the unit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Java.Util;

namespace Android.Bluetooth
{
    /// <summary>
    /// The simulated unit as the radio sees it, read from the environment at each use.
    /// </summary>
    internal static class Unit
    {
        internal static string Name => Environment.GetEnvironmentVariable("PELSADEX_NAME") ?? "PelsaDex 10042";

        internal static string Address => Environment.GetEnvironmentVariable("PELSADEX_ADDRESS") ?? "00:80:25:10:00:42";

        internal static int Port => int.TryParse(Environment.GetEnvironmentVariable("PELSADEX_PORT"), out int port) ? port : 47100;

        static string Radio => (Environment.GetEnvironmentVariable("PELSADEX_RADIO") ?? "both").ToLowerInvariant();

        internal static bool Classic => Radio != "ble";

        internal static bool Ble => Radio != "classic";

        internal static bool NoUuids => Environment.GetEnvironmentVariable("PELSADEX_UUIDS") == "none";

        /// <summary>
        /// Opens the link to the simulated unit; throws SocketException when it is not listening.
        /// </summary>
        internal static TcpClient Open()
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                tcp.Connect(IPAddress.Loopback, Port);
                return tcp;
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Raised when the phone's Bluetooth is switched off; every open link drops.
        /// </summary>
        internal static event Action RadioOff;

        internal static void SwitchedOff() => RadioOff?.Invoke();
    }

    public enum State
    {
        Off = 10,
        TurningOn = 11,
        On = 12,
        TurningOff = 13
    }

    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12
    }

    public enum BluetoothTransports
    {
        Auto = 0,
        Bredr = 1,
        Le = 2
    }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal static readonly BluetoothManager Instance = new BluetoothManager();

        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";
        public const string ExtraPreviousState = "android.bluetooth.adapter.extra.PREVIOUS_STATE";

        static readonly BluetoothAdapter instance = new BluetoothAdapter();
        readonly BluetoothLeScanner scanner = new BluetoothLeScanner();
        readonly object sync = new object();
        bool? switchedOn;

        public static BluetoothAdapter DefaultAdapter => instance;

        public bool IsEnabled => switchedOn ?? Environment.GetEnvironmentVariable("PHONE_BLUETOOTH_OFF") != "1";

        public State State => IsEnabled ? State.On : State.Off;

        /// <summary>
        /// The unit, when it has Bluetooth Classic; empty while Bluetooth is off, as on Android.
        /// </summary>
        public ICollection<BluetoothDevice> BondedDevices
        {
            get
            {
                var devices = new List<BluetoothDevice>();
                if (IsEnabled && Unit.Classic)
                {
                    devices.Add(new BluetoothDevice(Unit.Name, Unit.Address, Bond.Bonded, true));
                }
                return devices;
            }
        }

        public BluetoothLeScanner BluetoothLeScanner => scanner;

        /// <summary>
        /// No discovery is ever running; false while Bluetooth is off, as on Android.
        /// </summary>
        public bool CancelDiscovery() => IsEnabled;

        /// <summary>
        /// The switch happens at once inside the call, with both state broadcasts sent before it
        /// returns; on Android Enable returns at once and the adapter reaches On later, with
        /// ACTION_STATE_CHANGED broadcasts arriving afterwards.
        /// </summary>
        public bool Enable()
        {
            lock (sync)
            {
                if (IsEnabled)
                {
                    return true;
                }
                SendState(State.Off, State.TurningOn);
                switchedOn = true;
                SendState(State.TurningOn, State.On);
            }
            return true;
        }

        /// <summary>
        /// As with Enable, the adapter is Off and every open link has dropped before this returns;
        /// on Android Disable returns at once and the state changes follow asynchronously.
        /// </summary>
        public bool Disable()
        {
            lock (sync)
            {
                if (!IsEnabled)
                {
                    return true;
                }
                SendState(State.On, State.TurningOff);
                Unit.SwitchedOff();
                switchedOn = false;
                SendState(State.TurningOff, State.Off);
            }
            return true;
        }

        static void SendState(State previous, State state)
        {
            Intent intent = new Intent(ActionStateChanged).PutExtra(ExtraPreviousState, (int)previous).PutExtra(ExtraState, (int)state);
            Android.App.Application.Context.SendBroadcast(intent);
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object, IParcelable
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ActionAclConnected = "android.bluetooth.device.action.ACL_CONNECTED";
        public const string ActionAclDisconnected = "android.bluetooth.device.action.ACL_DISCONNECTED";
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public const string ExtraBondState = "android.bluetooth.device.extra.BOND_STATE";
        public const string ExtraPreviousBondState = "android.bluetooth.device.extra.PREVIOUS_BOND_STATE";

        internal static readonly UUID SerialPortProfile = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");

        readonly bool classic;

        internal BluetoothDevice(string name, string address, Bond bondState, bool classic)
        {
            Name = name;
            Address = address;
            BondState = bondState;
            this.classic = classic;
        }

        public string Name { get; }

        public string Address { get; }

        public Bond BondState { get; }

        /// <summary>
        /// The service records found at bonding: the unit's Classic side offers the Serial Port
        /// Profile (an empty array with PELSADEX_UUIDS=none). A device only seen in an LE scan has none
        /// fetched (null).
        /// </summary>
        public ParcelUuid[] GetUuids()
        {
            return classic ? (Unit.NoUuids ? new ParcelUuid[0] : new[] { new ParcelUuid(SerialPortProfile) }) : null;
        }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(this, uuid);

        /// <summary>
        /// Secure and insecure sockets are alike here; on Android the insecure socket uses a link
        /// that is neither authenticated nor encrypted.
        /// </summary>
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(this, uuid);

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            return ConnectGatt(context, autoConnect, callback, BluetoothTransports.Auto);
        }

        /// <summary>
        /// The context, autoConnect and transport arguments are ignored here; on Android
        /// autoConnect true waits for the device to become available instead of connecting
        /// directly, and transport picks Classic or LE for dual-mode devices.
        /// </summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
        {
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect();
            return gatt;
        }

        /// <summary>
        /// Devices are equal when their addresses are, as in Java.
        /// </summary>
        public override bool Equals(object obj) => obj is BluetoothDevice other && other.Address == Address;

        public override int GetHashCode() => Address?.GetHashCode() ?? 0;

        public override string ToString() => Address;

        internal void SendAclBroadcast(string action)
        {
            Android.App.Application.Context.SendBroadcast(new Intent(action).PutExtra(ExtraDevice, this));
        }
    }

    /// <summary>
    /// An RFCOMM socket whose link is a TCP connection to the simulated unit. Reads block until
    /// bytes arrive; when the unit closes the link (or Bluetooth is switched off) reads and writes
    /// throw Java.IO.IOException and ACTION_ACL_DISCONNECTED is broadcast. Closing it from the app
    /// side sends no broadcast.
    /// </summary>
    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly UUID uuid;
        TcpClient tcp;
        NetworkStream network;
        volatile bool connected;
        volatile bool closed;
        int dropped;

        internal BluetoothSocket(BluetoothDevice device, UUID uuid)
        {
            RemoteDevice = device;
            this.uuid = uuid;
            InputStream = new SocketStream(this, true);
            OutputStream = new SocketStream(this, false);
        }

        public BluetoothDevice RemoteDevice { get; }

        public bool IsConnected => connected;

        public Stream InputStream { get; }

        public Stream OutputStream { get; }

        public void Connect()
        {
            if (closed)
            {
                throw new Java.IO.IOException("socket closed");
            }
            if (connected)
            {
                throw new Java.IO.IOException("already connected");
            }
            if (!BluetoothAdapter.DefaultAdapter.IsEnabled || !Unit.Classic || RemoteDevice.Address != Unit.Address || !uuid.Equals(BluetoothDevice.SerialPortProfile))
            {
                throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
            }
            try
            {
                tcp = Unit.Open();
            }
            catch (SocketException)
            {
                throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
            }
            network = tcp.GetStream();
            connected = true;
            Unit.RadioOff += Drop;
            RemoteDevice.SendAclBroadcast(BluetoothDevice.ActionAclConnected);
        }

        public void Close()
        {
            closed = true;
            connected = false;
            Unit.RadioOff -= Drop;
            tcp?.Dispose();
        }

        /// <summary>
        /// The link ended from the unit's side: reported once.
        /// </summary>
        void Drop()
        {
            if (Interlocked.Exchange(ref dropped, 1) != 0 || closed)
            {
                return;
            }
            connected = false;
            Unit.RadioOff -= Drop;
            tcp?.Dispose();
            RemoteDevice.SendAclBroadcast(BluetoothDevice.ActionAclDisconnected);
        }

        NetworkStream Network()
        {
            if (!connected)
            {
                throw new Java.IO.IOException(closed ? "socket closed" : "socket not connected");
            }
            return network;
        }

        async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token)
        {
            NetworkStream stream = Network();
            int n;
            try
            {
                n = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception) when (closed)
            {
                throw new Java.IO.IOException("socket closed");
            }
            catch (Exception)
            {
                Drop();
                throw new Java.IO.IOException("Software caused connection abort");
            }
            if (n == 0 && buffer.Length > 0)
            {
                if (closed)
                {
                    throw new Java.IO.IOException("socket closed");
                }
                Drop();
                throw new Java.IO.IOException("bt socket closed, read return: -1");
            }
            return n;
        }

        void Write(ReadOnlySpan<byte> buffer)
        {
            NetworkStream stream = Network();
            try
            {
                stream.Write(buffer);
            }
            catch (Exception)
            {
                if (!closed)
                {
                    Drop();
                }
                throw new Java.IO.IOException(closed ? "socket closed" : "Broken pipe");
            }
        }

        sealed class SocketStream : Stream
        {
            readonly BluetoothSocket socket;
            readonly bool input;

            internal SocketStream(BluetoothSocket socket, bool input)
            {
                this.socket = socket;
                this.input = input;
            }

            public override bool CanRead => input;

            public override bool CanWrite => !input;

            public override bool CanSeek => false;

            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
            }

            public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                if (!input)
                {
                    throw new NotSupportedException();
                }
                return socket.ReadAsync(buffer, cancellationToken);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (input)
                {
                    throw new NotSupportedException();
                }
                socket.Write(buffer.AsSpan(offset, count));
            }

            /// <summary>
            /// Bytes are sent as they are written, so there is nothing to flush.
            /// </summary>
            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
