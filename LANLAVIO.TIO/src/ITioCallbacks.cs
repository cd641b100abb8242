/*
 * Declares a smaller event set covering adapter state, scanning and connection, without
 * characteristic events.
 */
namespace LANLAVIO.TIO
{
    public interface ITioCallbacks
    {
        void OnDeviceConnected();
        void OnDeviceDisconnected(bool success);
        void OnDeviceFound(BleDevice device);
        void OnScanFailed();
        void OnScanStopped();
        void OnBluetoothStateChanged(bool enabled);
    }
}
