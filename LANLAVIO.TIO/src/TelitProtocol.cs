/*
 * Static facade that lets shared Xamarin.Forms code reach the BLE layer without holding an
 * instance: each method resolves ITIO through DependencyService and forwards its arguments and
 * result unchanged. It resolves through DependencyService rather than CrossTIO, so the platform
 * implementation must be registered there; otherwise Get returns null and every call throws a
 * NullReferenceException. With the default global fetch, every call reaches the same instance,
 * which matters because that instance holds the scan-complete handler.
 */
using System.Threading.Tasks;
using System;

using Xamarin.Forms;

using LANLAVIO.TIO;


namespace LANLAVIO.TIO
{
    public static class TelitProtocol
    {
        public static Task<bool> ConnectToDevice(IBLEDevice device)
        {
            return DependencyService.Get<ITIO>().ConnectToDevice(device);
        }

        /// <summary>
        /// The Task from ITIO.Disconnect is discarded, so callers cannot learn whether
        /// disconnecting succeeded or when it finished.
        /// </summary>
        public static void Disconnect()
        {
            DependencyService.Get<ITIO>().Disconnect();
        }

        public static string GetConnectedDeviceName()
        {
            return DependencyService.Get<ITIO>().GetConnectedDeviceName();
        }

        public static bool InitialiseBluetooth()
        {
            return DependencyService.Get<ITIO>().InitialiseBluetooth();
        }
        public static bool IsBleCompatible()
        {
            return DependencyService.Get<ITIO>().IsBleCompatible();
        }

        public static bool IsBluetoothEnabled()
        {
            return DependencyService.Get<ITIO>().IsBluetoothEnabled();
        }
        public static bool IsConnected()
        {
            return DependencyService.Get<ITIO>().IsConnected();
        }

        public static void ResetCreditsCount()
        {
            // Returns before the credit grant completes.
            DependencyService.Get<ITIO>().ResetCreditsCount();
        }

        public static void SetBluetooth(bool enable)
        {
            DependencyService.Get<ITIO>().SetBluetooth(enable);
        }

        public static void SetOnDeviceFoundHandler(Action<IBLEDevice> handler)
        {
            DependencyService.Get<ITIO>().SetOnDeviceFoundHandler(handler);
        }

        public static void SetOnReceivedDataHandler(Action<byte[],int> handler)
        {
            DependencyService.Get<ITIO>().SetOnReceivedDataHandler(handler);
        }

        /// <summary>
        /// Must be called before StartScan, since the implementation hands the handler over when a
        /// scan begins.
        /// </summary>
        public static void SetOnScanCompleteHandler(Action handler)
        {
            DependencyService.Get<ITIO>().SetOnScanCompleteHandler(handler);
        }

        public static void SetOnSuddenDisconnectHandler(Action handler)
        {
            DependencyService.Get<ITIO>().SetOnSuddenDisconnectHandler(handler);
        }

        public static void SetOnConnectHandler(Action handler)
        {
            DependencyService.Get<ITIO>().SetOnConnect(handler);
        }

        public static void SetOnDisconnectHandler(Action handler)
        {
            DependencyService.Get<ITIO>().SetOnDisconnect(handler);
        }

        public static void StartScan()
        {
            DependencyService.Get<ITIO>().StartScan();
        }

        public static void StopScan()
        {
            DependencyService.Get<ITIO>().StopScan();
        }

        /// <summary>
        /// Returns the implementation's Task, so callers await it to learn whether sending
        /// succeeded.
        /// </summary>
        public static Task<bool> TransmitData(byte[] data)
        {
            return DependencyService.Get<ITIO>().TransmitData(data);
        }
    }
}
