/*
 * Contract for a classic Bluetooth link. Callers initialise the adapter and connect by device
 * name, scan for devices and later unregister the scan, then exchange data through BTWrite or the
 * raw input and output streams. Connection and disconnection are reported through event handlers
 * registered by the two setters, and CloseAllCommunications ends the link.
 */
using System.IO;
using System;
using CydaNex.Models;
using System.Threading.Tasks;

namespace CydaNex.Interfaces
{
    public interface IBluetoothClassic
    {
        /// <summary>
        /// Status strings kept on the interface so that implementations and callers can compare
        /// results against the same text.
        /// </summary>
        public const string OK = "OK";
        public const string NO_ADAPTER = "No Bluetooth adapter found on device.";
        public const string NOT_ENABLED = "Bluetooth is not enabled.";
        public const string CONNECTED_OK = "Connection OK";

        string Init();
        string InitialiseCommunications(string deviceToConnectTo);

        Task<bool> IsOpen();

        Task<bool> IsBluetoothEnabled();

        int GetNumberOfPairedDevices();

        bool CloseAllCommunications();

        bool BTWrite(byte[] myData);

        Stream GetInputStream();

        Stream GetOutputStream();

        bool IsConnected();

        BluetoothClassicDevice[] ScanDevices();

        void UnregisterScan();

        void SetConnectionEvent(EventHandler newEvent);

        void SetDisconnectionEvent(EventHandler newEvent);
    }
}
