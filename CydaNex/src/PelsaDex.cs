/*
 * Holds the connected device's state in static fields and reads it over Bluetooth. ReadDevice
 * retries a sequence through Diag: optional fork on classic Bluetooth, transfer mode on, device
 * info, the measurement list, voltages, and transfer mode off. It stops early when the link is
 * found down. GetMeasurementList rebuilds the shared measurements array that Email and
 * CheckMissingFiles read, adding a reverse-geocoded address to each located entry. UnitTimestamp
 * keeps UtcOffsetSeconds in step with the device clock, and CreateDXmock fills the same state with
 * fixed values without any device I/O.
 */
using System;
using System.Threading.Tasks;
using TIO;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using LANLAVIO.TIO;
using CydaNex.Models;
using CydaNex.Services;
using OxyPlot;
using Plugin.Geolocator.Abstractions;
using static CydaNex.PelsaDex;

namespace CydaNex
{
    public class PelsaDex
    {
        public const string SERIAL_FORMAT = "00000";
        /// <summary>
        /// Seconds since LOCAL_TIME_EPOCH; set through UnitTimestamp so that UtcOffsetSeconds is
        /// recomputed with it.
        /// </summary>
        private static uint _unitTime;

        public static int typemaj;
        public static int typemin;
        public static int vermaj;
        public static int vermin;
        public static int serial;
        public static String smsNumber;
        public static uint batteryVoltage;
        public static uint chargerVoltage;
        public static uint batteryPercent;
        /// <summary>
        /// Replaced wholesale by GetMeasurementList and CreateDXmock.
        /// </summary>
        public static AudioMeasurement[] measurements;
        public static DateTime lastSync;

        public static bool IsConnected { get; set; } = false;

        /// <summary>
        /// The epoch is local rather than UTC, so UnitTime reads the device count as local
        /// wall-clock time.
        /// </summary>
        internal static readonly DateTime LOCAL_TIME_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);

        public static bool reconnect = false;

        public static uint UnitTimestamp
        {
            get => _unitTime;
            set
            {
                _unitTime = value;
                // The offset is taken at the device time, not now, so a count falling in summer
                // gives the summer daylight-saving offset.
                UtcOffsetSeconds = (int)TimeZoneInfo.Local.GetUtcOffset(UnitTime).TotalSeconds;
            }
        }

        public static DateTime UnitTime => LOCAL_TIME_EPOCH.AddSeconds(UnitTimestamp);

        public static int UtcOffsetSeconds { get; private set; }

        public static ExternalDevice.DeviceType ConnectionType { get; set; }

        public static String PelsaDexSerial
        {
            get
            {
                if (serial != 0)
                {
                    // Zero-padded to five digits, e.g. 42 gives "00042"; zero returns the format
                    // string, which is also "00000".
                    return serial.ToString(SERIAL_FORMAT);
                }
                else
                {
                    return SERIAL_FORMAT;
                }
            }
        }

        public static async Task<Boolean> IsBluetoothConnected()
        {
            // BLE relies on TioManager's flag, classic Bluetooth queries the port, and any other
            // connection type gives false.
            var result = ConnectionType == ExternalDevice.DeviceType.BluetoothLE && TioManager.IsConnected;
            if(!result && ConnectionType == ExternalDevice.DeviceType.BluetoothClassic)
            {
                result = await BluetoothClassic.IsOpen();
            }
            return result;
        }

        static async Task<bool> GetMeasurementList()
        {

            Console.WriteLine("# PelsaDex # - GetMeasurementList");
            // Read measurements
            bool result = false;
            // A negative count gives false and leaves measurements untouched; zero gives an empty
            // array and true.
            int meas_count = await Diag.GetMeasurementCount();


            if (meas_count >= 0)
            {
                measurements = new AudioMeasurement[meas_count];

                for (UInt16 i = 0; i < meas_count; i++)
                {

                    // A null entry returns false at once, leaving a partly filled array whose
                    // later slots are null.
                    measurements[i] = await Diag.FetchMeasurement(i);

                    if (measurements[i] != null)
                    {
                        // FileDownloaded starts false here and is set later by CheckMissingFiles.
                        measurements[i].Index = i;
                        measurements[i].SiteID = 0;
                        measurements[i].FileDownloaded = false;


                        Position position = (await Diag.FetchMeasurementsLocation(i, false)).Item1;

                        if (position != null)
                        {
                            // A zero latitude or longitude is treated as no fix, so no address
                            // lookup is made.
                            if (position.Latitude != 0 && position.Longitude != 0)
                            {
                                measurements[i].Latitude = position.Latitude;
                                measurements[i].Longitude = position.Longitude;

                                // One reverse-geocoding lookup is awaited per located measurement,
                                // in sequence.
                                Plugin.Geolocator.Abstractions.Address addr = await Utility.GetLocationAddress(position.Latitude, position.Longitude);

                                measurements[i].Address = addr;
                                measurements[i].LocationAddress = Utility.GenerateLocationAddress(measurements[i].Address);
                            }
                        }

                    }
                    else
                    {
                        //return early as one has failed to load
                        return false;
                    }
                }

                result = true;
            }
            return result;

        }

        public static void GenerateSMSNumber()
        {
            // The number is the fixed prefix followed by the five-character serial from
            // PelsaDexSerial.
            smsNumber = "4415000000" + PelsaDexSerial;
        }

        public static void CheckMissingFiles()
        {
            foreach (var m in measurements) {
                // Only entries with a file name and a non-zero size are checked; the others keep
                // their FileDownloaded value.
                if (!string.IsNullOrWhiteSpace(m.FileName) && m.FileSize != 0)
                {
                    string filePath = System.IO.Path.Combine(App.RecDir, measurements[m.Index].FileName);
                    m.FileDownloaded = System.IO.File.Exists(filePath);
                }
            }
        }

        /// <summary>
        /// Sets fixed device fields and five identical mock measurements, with no device I/O.
        /// </summary>
        public static void CreateDXmock()
        {
            typemaj = 150;
            typemin = 1;
            vermin = 1;
            vermaj = 99;
            serial = 15151;
            int count = 5;
            measurements = new AudioMeasurement[count];
            for (int i = 0; i < count; i++)
            {
                measurements[i] = CreateMockMeasurement(i);
            }
        }
        public static AudioMeasurement CreateMockMeasurement(int index)
        {
            return new AudioMeasurement()
            {
                Index = index,
                Min_m = 20,
                Mean_m = 30,
                Max_m = 50,
                Hp_freq = 0,
                Lp_freq = 5200,
                TimeUTC = 1516879429,
                Latitude = 51.48306631710472,
                Longitude = -3.1860351537500264  
            };
        }

        /// <summary>
        /// Diag.Reset runs once; then up to three attempts each repeat the whole sequence until one
        /// returns true.
        /// </summary>
        public static async Task<bool> ReadDevice()
        {
            Diag.Reset();
            bool ok = false;
            int retry = 3;
            while (!ok && retry > 0)
            {
                retry--;

                // The fork only applies to classic Bluetooth; for other types it is treated as
                // already set.
                bool fork = true;
                if (ConnectionType == ExternalDevice.DeviceType.BluetoothClassic)
                {
                    fork = await Diag.SetFork(true);
                }

                if (fork)
                {
                    // A lost link leaves the retry loop at once with ok as it stands, skipping the
                    // transfer-mode reset and fork release.
                    if (await IsBluetoothConnected() == false) break;

                    var transfer_mode_set = await Diag.SetTransferMode(true);
                    ok = transfer_mode_set;
                    if (await IsBluetoothConnected() == false) break;

                    if (ok) ok = await Diag.GetDeviceInfo();
                    if (await IsBluetoothConnected() == false) break;

                    if (ok) ok = await GetMeasurementList();
                    if (await IsBluetoothConnected() == false) break;

                    if (ok) ok = await Diag.GetVoltages();
                    if (await IsBluetoothConnected() == false) break;

                    // Transfer mode is switched back off whenever it was switched on, even after a
                    // failed step; the attempt succeeds only if that and every step before it did.
                    if (transfer_mode_set) ok = await Diag.SetTransferMode(false) && ok;
                    // lastSync records local time, and only on a fully successful attempt.
                    if (ok) lastSync = DateTime.Now;

                    if (ConnectionType == ExternalDevice.DeviceType.BluetoothClassic)
                    {
                        // The fork is released whatever the attempt's result, and the release's
                        // own result is ignored.
                        await Diag.SetFork(false);
                    }
                }

            }

            return ok;
        }



    }
}
