/*
 * Contract for the platform Bluetooth Low Energy layer. Callers register handlers through the Set
 * methods, start and stop scans, connect to one IBLEDevice and then exchange bytes. The
 * asynchronous operations report success as a bool.
 */
using System;
using System.Threading.Tasks;

namespace LANLAVIO.TIO
{
	public interface ITIO
	{
		bool IsBluetoothEnabled();
		bool IsBleCompatible();
		bool InitialiseBluetooth();
		void StartScan();
		void StopScan();
		void SetOnScanCompleteHandler(Action handler);
		void SetOnDeviceFoundHandler(Action<IBLEDevice> handler);
		Task<bool> ConnectToDevice(IBLEDevice device);
		bool IsConnected();
		Task<bool> Disconnect();
		Task<bool> TransmitData(byte[] data);
		void SetOnReceivedDataHandler(Action<byte[], int> handler);
		void SetOnSuddenDisconnectHandler(Action handler);
		void SetOnConnect(Action handler);
		void SetOnDisconnect(Action handler);
		string GetConnectedDeviceName();

		void SetBluetooth(bool enable);
		void ResetCreditsCount();
	}
}
