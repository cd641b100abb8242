using System.Collections.Generic;

namespace LANLAVIO.TIO
{
    /// <summary>
    /// Class representing a BLE compatible device
    /// </summary>
    public class BleDevice : IBleDevice
    {
        /// <summary>
        /// The device's name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The device's UUID (unique identifier)
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// The device's radio signal strength
        /// </summary>
        public int RSSI { get; set; }

        /// <summary>
        /// List of services accepted by the device
        /// </summary>
        public List<BleService> Services { get; set; }

        /// <summary>
        /// Constructor for the BLE device
        /// </summary>
        /// <param name="name">Device name</param>
        /// <param name="uuid">Device UUID</param>
        public BleDevice(string name, string uuid)
        {
            // When name is null the uuid is used, so Name is non-null whenever uuid is. On Android
            // the uuid carries the device address and the name comes from the scan result.
            Name = name ?? uuid;
            UUID = uuid;
            // Starts empty; nothing in this library fills it.
            Services = new List<BleService>();
        }
    }

    /// <summary>
    /// Class representing a BLE Service
    /// </summary>
    public class BleService
    {
        /// <summary>
        /// The service's UUID (unique identifier)
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// The list of characteristics from a service
        /// </summary>
        public List<BleCharacteristic> CharacteristicsList { get; set; }

        /// <summary>
        /// Constructor for the BLE service
        /// </summary>
        /// <param name="uuid">Service UUID</param>
        public BleService(string uuid)
        {
            UUID = uuid;
            // Starts empty so callers can add to it without a null check.
            CharacteristicsList = new List<BleCharacteristic>();
        }
    }

    /// <summary>
    /// Class representing a BLE characteristic
    /// </summary>
    public class BleCharacteristic
    {
        /// <summary>
        /// The characteristic's UUID (unique identifier)
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// String describing what the characteristic can handle
        /// </summary>
        public string Properties { get; set; }

        /// <summary>
        /// Boolean indicating if its notifying or not
        /// </summary>
        public bool Notifying { get; set; }

        /// <summary>
        /// Constructor for the BLE characteristic
        /// </summary>
        /// <param name="uuid">Characteristic UUID</param>
        /// <param name="properties">Characteristic properties</param>
        public BleCharacteristic(string uuid, string properties)
        {
            UUID = uuid;
            // Notifying keeps its default of false until a caller sets it.
            Properties = properties;
        }
    }
}
