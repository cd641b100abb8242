/*
 * Lists the low-level events a BLE backend reports: adapter state, scan results and stops,
 * connection changes, service discovery, and characteristic subscription, write and change
 * notifications keyed by integer id.
 */
namespace LANLAVIO.TIO
{
    public interface IManagerCallbacks
    {
        void OnBluetoothStateChanged(bool enabled);
        void OnDeviceConnected();
        void OnDeviceDisconnected(int status);
        void OnDeviceFound(BleDevice device);
        void OnScanFailed();
        void OnScanStopped();
        void OnServicesDiscovered(bool success);
        void OnCharacteristicSubscribed(int id);
        void OnCharacteristicWritten(int id, bool success);
        void OnCharacteristicChanged(int id, byte[] data);
    }
}
