namespace CydaNex
{
    /// <summary>
    /// Connection modes as the older connection page names them: MovingC is the Bluetooth Classic
    /// link, on which the unit's fork is taken for a read.
    /// </summary>
    public static class ConnectionMode
    {
        public const ExternalDevice.DeviceType MovingC = ExternalDevice.DeviceType.BluetoothClassic;
    }
}
