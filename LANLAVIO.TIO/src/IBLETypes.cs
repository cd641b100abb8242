/*
 * Plain data holders for a discovered BLE peripheral: a device owns a list of services, and each
 * service owns a list of characteristics. The constructors create these lists empty, so callers
 * can add to them straight away without null checks.
 */
using System.Collections.Generic;

using Xamarin.Forms;

namespace LANLAVIO.TIO
{
    public class IBLEDevice
    {
        public string Name { get; set; }
        public string UUID { get; set; }
		public int RSSI { get; set; }
		public List<IBLEService> Services { get; set; }

		public IBLEDevice(string name, string uuid)
		{
            // If the device's name comes up as null, use the device's UUID instead
            if (name == null) {
                // A null name falls back to the UUID, so Name is non-null whenever uuid is;
                // IBLEDevice(null, "X") ends up with Name and UUID both "X".
                this.Name = uuid;
            } else {
                this.Name = name;
            }
            
            this.UUID = uuid;

			Services = new List<IBLEService>();
		}
	}

	public class IBLEService
	{
		public string UUID { get; set; }
		public List<IBLECharacteristic> CharacteristicsList { get; set; }

		public IBLEService(string uuid)
		{
			this.UUID = uuid;


			CharacteristicsList = new List<IBLECharacteristic>();
			
		}
	}

	public class IBLECharacteristic
	{
		public string UUID { get; set; }
		public string Properties { get; set; }
		public bool Notifying { get; set; }

		/// <summary>
		/// Notifying is not set here, so it starts false.
		/// </summary>
		public IBLECharacteristic(string uuid, string properties)
		{
			this.UUID = uuid;
			this.Properties = properties;
		}
	}
}
