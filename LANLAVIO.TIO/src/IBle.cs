/*
 * Declares the internal contract for a BLE backend: adapter checks and enabling, scanning,
 * connecting, service discovery, and index-addressed characteristic writes and subscriptions.
 * Events go to the IManagerCallbacks passed to SetManagerCallbacks.
 */
using System;


namespace LANLAVIO.TIO
{
    interface IBle
    {
        bool IsBluetoothEnabled();
        bool InitialiseBluetooth();
        void EnableBluetooth(bool enable);
        void SetManagerCallbacks(IManagerCallbacks manager);
        /// <summary>
        /// Both filters default to null, so StartScan can be called with no arguments.
        /// </summary>
        void StartScan(string preferredDeviceName = null, String serviceUuid = null);
        void StopScan();
        bool ConnectToDevice(BleDevice device);
        void DiscoverServices();
        void Disconnect();
        void WriteCharacteristic(int index, byte[] data);
        void SubscribeToCharacteristic(int index);
        bool IsDeviceConnected();
    }
}
