namespace CydaNex.Models
{
    /// <summary>
    /// A paired Bluetooth Classic device as the platform lists it.
    /// </summary>
    public class BluetoothClassicDevice
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public string Address { get; set; }
    }
}
