namespace CydaNex
{
    /// <summary>
    /// MessagingCenter message names; DeviceListViewModel sends these when its page closes.
    /// </summary>
    public static class Events
    {
        public const string DEVICE_CONNECTED = "Device.Connected";
        public const string DEVICE_NOT_CONNECTED = "Device.Not.Connected";
    }
}
