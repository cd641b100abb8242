/*
 * Describes a discovered BLE peripheral by settable name, UUID and signal strength, plus the list
 * of BleService entries found on it.
 */
using System.Collections.Generic;


namespace LANLAVIO.TIO
{
    public interface IBleDevice
    {
        string Name
        {
            get; set;
        }
        string UUID
        {
            get; set;
        }
        int RSSI
        {
            get; set;
        }
        List<BleService> Services
        {
            get; set;
        }

    }
}
