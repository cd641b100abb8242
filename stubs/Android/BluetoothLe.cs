// Stand-in for Android.Bluetooth.LE's scanner. While a scan runs, the unit (when it has BLE and no
// GATT client is connected to it) is reported as advertising the TIO service, about once a second,
// through ScanCallback.OnScanResult on the main thread, as Android delivers scan results.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.OS;
using Android.Runtime;
using Java.Util;

namespace Android.Bluetooth.LE
{
    public enum ScanMode
    {
        Opportunistic = -1,
        LowPower = 0,
        Balanced = 1,
        LowLatency = 2
    }

    [Flags]
    public enum ScanCallbackType
    {
        AllMatches = 1,
        FirstMatch = 2,
        MatchLost = 4
    }

    public enum ScanFailure
    {
        AlreadyStarted = 1,
        ApplicationRegistrationFailed = 2,
        InternalError = 3,
        FeatureUnsupported = 4
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
        }

        public virtual void OnBatchScanResults(IList<ScanResult> results)
        {
        }

        public virtual void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
        {
        }
    }

    public sealed class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, int rssi)
        {
            Device = device;
            Rssi = rssi;
        }

        public BluetoothDevice Device { get; }

        public int Rssi { get; }
    }

    public sealed class ScanSettings : Java.Lang.Object
    {
        ScanSettings(ScanMode mode)
        {
            ScanMode = mode;
        }

        public ScanMode ScanMode { get; }

        public sealed class Builder : Java.Lang.Object
        {
            ScanMode mode = ScanMode.LowPower;

            public Builder SetScanMode(ScanMode scanMode)
            {
                mode = scanMode;
                return this;
            }

            public ScanSettings Build() => new ScanSettings(mode);
        }
    }

    public sealed class ScanFilter : Java.Lang.Object
    {
        internal static readonly UUID TioService = UUID.FromString("0000fefb-0000-1000-8000-00805f9b34fb");

        ScanFilter(ParcelUuid serviceUuid, string deviceName)
        {
            ServiceUuid = serviceUuid;
            DeviceName = deviceName;
        }

        public ParcelUuid ServiceUuid { get; }

        public string DeviceName { get; }

        /// <summary>
        /// The unit advertises its name and the TIO service.
        /// </summary>
        internal bool Matches(string name)
        {
            return (DeviceName == null || DeviceName == name) && (ServiceUuid == null || ServiceUuid.Uuid.Equals(TioService));
        }

        public sealed class Builder : Java.Lang.Object
        {
            ParcelUuid serviceUuid;
            string deviceName;

            public Builder SetServiceUuid(ParcelUuid uuid)
            {
                serviceUuid = uuid;
                return this;
            }

            public Builder SetDeviceName(string name)
            {
                deviceName = name;
                return this;
            }

            public ScanFilter Build() => new ScanFilter(serviceUuid, deviceName);
        }
    }

    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        const int FirstResultMs = 300;
        const int AdvertisingIntervalMs = 1000;

        readonly Dictionary<ScanCallback, Timer> scans = new Dictionary<ScanCallback, Timer>();

        internal BluetoothLeScanner()
        {
        }

        /// <summary>
        /// The settings are ignored here: results come every 1000 ms whatever the scan mode,
        /// whereas on Android the scan mode sets how often the radio scans.
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            lock (scans)
            {
                // With Bluetooth off, this stub reports InternalError through OnScanFailed on the
                // main thread; Android's StartScan throws IllegalStateException at once instead.
                if (!BluetoothAdapter.DefaultAdapter.IsEnabled || scans.ContainsKey(callback))
                {
                    ScanFailure failure = scans.ContainsKey(callback) ? ScanFailure.AlreadyStarted : ScanFailure.InternalError;
                    MainThread.Post(() => callback.OnScanFailed(failure));
                    return;
                }
                var filterList = filters?.ToList() ?? new List<ScanFilter>();
                scans[callback] = new Timer(_ => Advertise(callback, filterList), null, FirstResultMs, AdvertisingIntervalMs);
            }
        }

        public void StopScan(ScanCallback callback)
        {
            lock (scans)
            {
                if (scans.Remove(callback, out Timer timer))
                {
                    timer.Dispose();
                }
            }
        }

        void Advertise(ScanCallback callback, List<ScanFilter> filters)
        {
            string name = Unit.Name;
            if (!BluetoothAdapter.DefaultAdapter.IsEnabled || !Unit.Ble || BluetoothGatt.UnitConnected)
            {
                return;
            }
            if (filters.Count > 0 && !filters.Any(f => f.Matches(name)))
            {
                return;
            }
            // Every result here has a fixed RSSI of -60 dBm, unlike Android, where it is the
            // signal strength measured for that advertisement.
            var result = new ScanResult(new BluetoothDevice(name, Unit.Address, Bond.None, false), -60);
            MainThread.Post(() =>
            {
                bool scanning;
                lock (scans)
                {
                    scanning = scans.ContainsKey(callback);
                }
                if (scanning)
                {
                    callback.OnScanResult(ScanCallbackType.AllMatches, result);
                }
            });
        }
    }
}
