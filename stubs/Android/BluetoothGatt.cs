// Stand-in for Android.Bluetooth's GATT client, connected to the unit's Telit TIO ("UART over GATT")
// service. A GATT connect opens a TCP connection to the simulated unit; the peripheral side here
// does what a TIO module does: bytes the app writes to UART RX go to the TCP stream unchanged, bytes
// from the unit come back as UART TX notifications of at most 20 bytes, and UART credits are kept
// both ways (one per data packet; the unit grants 255 after the app's first grant and tops up).
// All callbacks arrive in order on the GATT client's own thread, as Android's binder thread does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Threading;
using Android.Runtime;
using Java.Util;

namespace Android.Bluetooth
{
    public enum GattStatus
    {
        Success = 0,
        ReadNotPermitted = 2,
        WriteNotPermitted = 3,
        InvalidAttributeLength = 13,
        Failure = 257
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3
    }

    public enum GattWriteType
    {
        NoResponse = 1,
        Default = 2,
        Signed = 4
    }

    [Flags]
    public enum GattProperty
    {
        Broadcast = 1,
        Read = 2,
        WriteNoResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32
    }

    [Flags]
    public enum GattPermission
    {
        Read = 1,
        Write = 16
    }

    public enum GattServiceType
    {
        Primary = 0,
        Secondary = 1
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
        {
        }

        public virtual void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
        }

        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status)
        {
        }
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        readonly List<BluetoothGattCharacteristic> characteristics = new List<BluetoothGattCharacteristic>();

        public BluetoothGattService(UUID uuid, GattServiceType serviceType)
        {
            Uuid = uuid;
            Type = serviceType;
        }

        public UUID Uuid { get; }

        public GattServiceType Type { get; }

        public IList<BluetoothGattCharacteristic> Characteristics => characteristics.AsReadOnly();

        public bool AddCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            characteristics.Add(characteristic);
            characteristic.Service = this;
            return true;
        }
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        readonly List<BluetoothGattDescriptor> descriptors = new List<BluetoothGattDescriptor>();
        byte[] value;

        public BluetoothGattCharacteristic(UUID uuid, GattProperty properties, GattPermission permissions)
        {
            Uuid = uuid;
            Properties = properties;
            Permissions = permissions;
            WriteType = properties.HasFlag(GattProperty.WriteNoResponse) ? GattWriteType.NoResponse : GattWriteType.Default;
        }

        public UUID Uuid { get; }

        public GattProperty Properties { get; }

        public GattPermission Permissions { get; }

        public GattWriteType WriteType { get; set; }

        public BluetoothGattService Service { get; internal set; }

        public IList<BluetoothGattDescriptor> Descriptors => descriptors.AsReadOnly();

        /// <summary>
        /// Set by BluetoothGatt.SetCharacteristicNotification: notifications reach the app only then.
        /// </summary>
        internal volatile bool NotifyApp;

        public bool AddDescriptor(BluetoothGattDescriptor descriptor)
        {
            descriptors.Add(descriptor);
            descriptor.Characteristic = this;
            return true;
        }

        public BluetoothGattDescriptor GetDescriptor(UUID uuid)
        {
            return descriptors.Find(d => d.Uuid.Equals(uuid));
        }

        public bool SetValue(byte[] value)
        {
            // Copies the array, unlike Android, where SetValue keeps the caller's array and
            // GetValue returns that same array, so later changes to it show through there.
            this.value = (byte[])value?.Clone();
            return true;
        }

        public byte[] GetValue()
        {
            return (byte[])value?.Clone();
        }
    }

    public class BluetoothGattDescriptor : Java.Lang.Object
    {
        public static readonly IList<byte> EnableNotificationValue = Array.AsReadOnly(new byte[] { 1, 0 });
        public static readonly IList<byte> EnableIndicationValue = Array.AsReadOnly(new byte[] { 2, 0 });
        public static readonly IList<byte> DisableNotificationValue = Array.AsReadOnly(new byte[] { 0, 0 });

        byte[] value;

        internal BluetoothGattDescriptor(UUID uuid)
        {
            Uuid = uuid;
        }

        public UUID Uuid { get; }

        public BluetoothGattCharacteristic Characteristic { get; internal set; }

        public bool SetValue(byte[] value)
        {
            // Copies the array, unlike Android, where the descriptor keeps the caller's array and
            // GetValue returns that same array.
            this.value = (byte[])value?.Clone();
            return true;
        }

        public byte[] GetValue()
        {
            return (byte[])value?.Clone();
        }
    }

    public sealed class BluetoothGatt : Java.Lang.Object
    {
        const int GattError = 133;
        const int PeerTerminated = 19;
        const int LocalTerminated = 22;
        const int MaxPacket = 20;
        const int MaxCredits = 255;
        const int ConnectDelayMs = 100;
        const int GrantSettleMs = 50;

        static readonly UUID Ccc = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        static int unitLinks;

        readonly BluetoothGattCallback callback;
        readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        readonly object sync = new object();
        readonly List<BluetoothGattService> discovered = new List<BluetoothGattService>();
        readonly BluetoothGattService tio = new BluetoothGattService(UUID.FromString("0000fefb-0000-1000-8000-00805f9b34fb"), GattServiceType.Primary);
        readonly BluetoothGattCharacteristic rx;
        readonly BluetoothGattCharacteristic tx;
        readonly BluetoothGattCharacteristic rxCredits;
        readonly BluetoothGattCharacteristic txCredits;
        readonly BluetoothGattCharacteristic rxMtu;
        TcpClient tcp;
        NetworkStream stream;
        volatile ProfileState state = ProfileState.Disconnected;
        volatile bool closed;
        bool notifyOn;
        bool indicateOn;
        bool grantedToApp;
        int unitCredits;
        int appCredits;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            this.callback = callback;
            rx = AddTio(1, GattProperty.Write | GattProperty.WriteNoResponse, false);
            tx = AddTio(2, GattProperty.Notify, true);
            rxCredits = AddTio(3, GattProperty.Write, false);
            txCredits = AddTio(4, GattProperty.Indicate, true);
            rxMtu = AddTio(9, GattProperty.Write, false);
            AddTio(10, GattProperty.Indicate, true);
            new Thread(RunEvents) { IsBackground = true, Name = "gatt-callbacks" }.Start();
        }

        /// <summary>
        /// True while a GATT client is connected to the unit, which then stops advertising.
        /// </summary>
        internal static bool UnitConnected => Volatile.Read(ref unitLinks) > 0;

        public BluetoothDevice Device { get; }

        /// <summary>
        /// Empty until service discovery has completed.
        /// </summary>
        public IList<BluetoothGattService> Services
        {
            get
            {
                lock (discovered)
                {
                    return discovered.ToArray();
                }
            }
        }

        BluetoothGattCharacteristic AddTio(int number, GattProperty properties, bool hasCcc)
        {
            var characteristic = new BluetoothGattCharacteristic(UUID.FromString(number.ToString("x8") + "-0000-1000-8000-008025000000"), properties, GattPermission.Read | GattPermission.Write);
            if (hasCcc)
            {
                characteristic.AddDescriptor(new BluetoothGattDescriptor(Ccc));
            }
            tio.AddCharacteristic(characteristic);
            return characteristic;
        }

        internal void Connect()
        {
            state = ProfileState.Connecting;
            Post(() =>
            {
                Thread.Sleep(ConnectDelayMs);
                TcpClient link = null;
                try
                {
                    if (BluetoothAdapter.DefaultAdapter.IsEnabled && Unit.Ble && Device.Address == Unit.Address)
                    {
                        link = Unit.Open();
                    }
                }
                catch (SocketException)
                {
                }
                if (link == null)
                {
                    state = ProfileState.Disconnected;
                    callback.OnConnectionStateChange(this, (GattStatus)GattError, ProfileState.Disconnected);
                    return;
                }
                NetworkStream linkStream = link.GetStream();
                lock (sync)
                {
                    tcp = link;
                    stream = linkStream;
                    state = ProfileState.Connected;
                }
                Interlocked.Increment(ref unitLinks);
                Unit.RadioOff += OnRadioOff;
                new Thread(() => ReadUnit(linkStream)) { IsBackground = true, Name = "gatt-unit-reader" }.Start();
                callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
            });
        }

        public void Disconnect()
        {
            Post(() =>
            {
                if (EndLink())
                {
                    callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected);
                }
            });
        }

        /// <summary>
        /// Releases the client: the link ends and no further callbacks arrive.
        /// </summary>
        public void Close()
        {
            closed = true;
            EndLink();
            events.CompleteAdding();
        }

        public bool DiscoverServices()
        {
            if (!Usable())
            {
                return false;
            }
            Post(() =>
            {
                if (state != ProfileState.Connected)
                {
                    return;
                }
                lock (discovered)
                {
                    discovered.Clear();
                    discovered.Add(tio);
                }
                callback.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            if (characteristic == null || closed)
            {
                return false;
            }
            characteristic.NotifyApp = enable;
            return true;
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            byte[] value = descriptor?.GetValue();
            if (value == null || !Usable())
            {
                return false;
            }
            // Any number of writes can be queued here. Android allows only one outstanding GATT
            // operation per client. It returns false from a write made while an earlier one is
            // still waiting for its callback.
            Post(() =>
            {
                if (state != ProfileState.Connected)
                {
                    return;
                }
                GattStatus status = GattStatus.Success;
                if (!descriptor.Uuid.Equals(Ccc) || value.Length != 2)
                {
                    status = GattStatus.WriteNotPermitted;
                }
                else
                {
                    lock (sync)
                    {
                        if (descriptor.Characteristic == tx)
                        {
                            notifyOn = (value[0] & 1) != 0;
                        }
                        else if (descriptor.Characteristic == txCredits)
                        {
                            indicateOn = (value[0] & 2) != 0;
                        }
                        Monitor.PulseAll(sync);
                    }
                }
                callback.OnDescriptorWrite(this, descriptor, status);
            });
            return true;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            byte[] value = characteristic?.GetValue();
            if (value == null || !Usable())
            {
                return false;
            }
            // Writes queue up here without limit, unlike Android, which returns false while an
            // earlier operation is still waiting for its callback. Android also returns false at
            // once for a characteristic that has neither the Write nor the WriteNoResponse
            // property. Here such a write returns true, and the callback later reports
            // WriteNotPermitted. With tx, whose only property is Notify, Android refuses the call,
            // while this stub queues it.
            Post(() =>
            {
                if (state != ProfileState.Connected)
                {
                    return;
                }
                GattStatus status = GattStatus.Success;
                if (characteristic == rx)
                {
                    if (!SendToUnit(value))
                    {
                        return;
                    }
                }
                else if (characteristic == rxCredits)
                {
                    if (value.Length != 1)
                    {
                        status = GattStatus.InvalidAttributeLength;
                    }
                    else
                    {
                        lock (sync)
                        {
                            unitCredits = Math.Min(MaxCredits, unitCredits + value[0]);
                            Monitor.PulseAll(sync);
                        }
                    }
                }
                else if (characteristic != rxMtu)
                {
                    status = GattStatus.WriteNotPermitted;
                }
                callback.OnCharacteristicWrite(this, characteristic, status);
                GrantCreditsToApp();
            });
            return true;
        }

        bool Usable() => !closed && state == ProfileState.Connected;

        void Post(Action action)
        {
            try
            {
                events.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        void RunEvents()
        {
            foreach (Action action in events.GetConsumingEnumerable())
            {
                if (closed)
                {
                    continue;
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Android.Util.Log.Error("BluetoothGatt", "Exception in a GATT callback: " + e);
                }
            }
        }

        /// <summary>
        /// Ends the TCP link; returns whether it was up (so the end is reported once).
        /// </summary>
        bool EndLink()
        {
            lock (sync)
            {
                bool wasUp = state == ProfileState.Connected;
                state = ProfileState.Disconnected;
                if (stream == null)
                {
                    return wasUp;
                }
                tcp.Dispose();
                tcp = null;
                stream = null;
                Monitor.PulseAll(sync);
            }
            Interlocked.Decrement(ref unitLinks);
            Unit.RadioOff -= OnRadioOff;
            return true;
        }

        void Drop(int status)
        {
            Post(() =>
            {
                if (EndLink())
                {
                    callback.OnConnectionStateChange(this, (GattStatus)status, ProfileState.Disconnected);
                }
            });
        }

        void OnRadioOff() => Drop(LocalTerminated);

        /// <summary>
        /// UART RX: one data packet from the app, sent to the unit; it spends one of the app's credits.
        /// </summary>
        bool SendToUnit(byte[] data)
        {
            NetworkStream link;
            lock (sync)
            {
                link = stream;
                if (appCredits > 0)
                {
                    appCredits--;
                }
                else
                {
                    Android.Util.Log.Warn("BluetoothGatt", "TIO data written without credits");
                }
            }
            try
            {
                link.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception)
            {
                Drop(PeerTerminated);
                return false;
            }
        }

        /// <summary>
        /// UART credits TX: after the app's first grant the unit grants it the full 255, and tops it
        /// up again once half of them are spent.
        /// </summary>
        void GrantCreditsToApp()
        {
            int grant;
            lock (sync)
            {
                if (!indicateOn || !(grantedToApp || unitCredits > 0) || appCredits > MaxCredits / 2)
                {
                    return;
                }
                grantedToApp = true;
                grant = MaxCredits - appCredits;
                appCredits = MaxCredits;
            }
            Notify(txCredits, new[] { (byte)grant });
        }

        void Notify(BluetoothGattCharacteristic characteristic, byte[] value)
        {
            characteristic.SetValue(value);
            if (characteristic.NotifyApp)
            {
                callback.OnCharacteristicChanged(this, characteristic);
            }
        }

        /// <summary>
        /// UART TX: bytes from the unit, in packets of at most 20 bytes, each sent only while
        /// notifications are on and spending one credit the app granted. After waiting for a grant
        /// it lets the app settle before the next packet.
        /// </summary>
        void ReadUnit(NetworkStream link)
        {
            var buffer = new byte[1024];
            while (true)
            {
                int n;
                try
                {
                    n = link.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    n = 0;
                }
                if (n == 0)
                {
                    Drop(PeerTerminated);
                    return;
                }
                for (int offset = 0; offset < n; offset += MaxPacket)
                {
                    byte[] packet = buffer.AsSpan(offset, Math.Min(MaxPacket, n - offset)).ToArray();
                    bool waited = false;
                    lock (sync)
                    {
                        while (stream == link && !(notifyOn && unitCredits > 0))
                        {
                            waited = true;
                            Monitor.Wait(sync);
                        }
                        if (stream != link)
                        {
                            return;
                        }
                        unitCredits--;
                    }
                    if (waited)
                    {
                        Thread.Sleep(GrantSettleMs);
                    }
                    Post(() =>
                    {
                        if (state == ProfileState.Connected)
                        {
                            Notify(tx, packet);
                        }
                    });
                }
            }
        }
    }
}
