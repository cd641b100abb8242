/*
 * Forwards Bluetooth calls to the platform IBluetooth implementation, resolved through
 * DependencyService on every call, and runs a background read loop over the connection.
 * InitialiseCommunications connects, stores the platform input and output streams in static
 * fields, then starts ReadAsync without awaiting it. The loop hands each received chunk to
 * Diag.getRawData under a lock. CloseAllCommunications cancels the token and clears keepReading to
 * end the loop, then asks the platform to close, and on success flushes the streams and clears the
 * device name. All connection state lives in static fields shared by every caller.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

using System.IO;
using System.Threading;
using System.Linq;

namespace CydaNex
{
    public static class InterfaceBluetooth
    {
        private static string TAG ="CommsInterface";

        /// <summary>
        /// Null until the first connect, set to the requested device name after a successful
        /// connect, and set to empty after a successful close.
        /// </summary>
        public static string GetConnectedDeviceName { get; private set; }

        /// <summary>
        /// The read loop runs while this is true; ReadAsync sets it when it starts and stopReading
        /// clears it.
        /// </summary>
        private static bool keepReading = false;
        /// <summary>
        /// Captured by InitialiseCommunications; the read loop reads from myInputStream, and
        /// ClearBuffers flushes whichever stream is not null.
        /// </summary>
        private static Stream myInputStream = null;
        private static Stream myOutputStream = null;

        /// <summary>
        /// Held around each Diag.getRawData call so that chunks are processed one at a time.
        /// </summary>
        private static object dataProcessingLock = new object();

        /// <summary>
        /// Stays null until ReadAsync first runs, which is why CloseAllCommunications checks it
        /// before cancelling.
        /// </summary>
        private static CancellationTokenSource cancelTokenSource;
        // PUBLIC FUNCTIONS //////////////////////////////////////////////////////////////////////////////////////////////////////

        //------------------------------------------------------------------------------------------------------
        public static string Init()
        {
            return DependencyService.Get<IBluetooth>().Init();
        }

        public static bool IsConnected()
        {
            return DependencyService.Get<IBluetooth>().IsConnected();
        }

        public static void SetConnectionEvent(EventHandler newEvent)
        {
            DependencyService.Get<IBluetooth>().SetConnectionEvent(newEvent);
        }

        public static void SetDisconnectionEvent(EventHandler newEvent)
        {
            DependencyService.Get<IBluetooth>().SetDisconnectionEvent(newEvent);
        }

        //------------------------------------------------------------------------------------------------------
        public static async Task<bool> IsOpen()
        {
            return await DependencyService.Get<IBluetooth>().IsOpen();
        }

        //------------------------------------------------------------------------------------------------------
        public static async Task<bool> IsBluetoothEnabled()
        {
            return await DependencyService.Get<IBluetooth>().IsBluetoothEnabled();
        }

        public static bool IsNewBluetoothDeviceFound()
        {
            return DependencyService.Get<IBluetooth>().IsNewBluetoothDeviceFound();
        }

        //------------------------------------------------------------------------------------------------------
        public static string InitialiseBluetooth()
		{
            // Makes the same platform Init call as Init().
            return DependencyService.Get<IBluetooth>().Init();
        }

        //------------------------------------------------------------------------------------------------------
        public static async Task<string> InitialiseCommunications(string deviceToConnectTo)
        {
            // Only the exact text "Connection OK" counts as success; any other string from the
            // platform is passed back to the caller unchanged as the error.
            string serialConnect = await DependencyService.Get<IBluetooth>().InitialiseCommunications(deviceToConnectTo);
            if (serialConnect != "Connection OK")
            {
                return serialConnect;
            }

            // The streams are fetched only after the platform reports success, and the read loop
            // uses myInputStream directly.
            myInputStream = DependencyService.Get<IBluetooth>().GetInputStream();
            myOutputStream = DependencyService.Get<IBluetooth>().GetOutputStream();

            ReadAsync(); // No need to await, as it is 'asynchronous'

            GetConnectedDeviceName = deviceToConnectTo;
            return "Connected";
        }

        //------------------------------------------------------------------------------------------------------
        public static void RegisterBluetoothHandler()
		{
			// Registration only flushes the streams through UnregisterBluetoothHandler.
			UnregisterBluetoothHandler();
        }

        //------------------------------------------------------------------------------------------------------
        public static void UnregisterBluetoothHandler()
        {
            // ClearBuffers is async void and is not awaited, so the flush can finish after this
            // method returns.
            ClearBuffers();
		}

		//------------------------------------------------------------------------------------------------------
		public static bool CloseAllCommunications()
        {
            // Cancelling trips the token passed to the pending stream read and checked by the loop
            // condition; stopReading also clears the loop flag.
            if  (cancelTokenSource != null)
                cancelTokenSource.Cancel();  // Stop reading from serial port

            stopReading();

            // The buffers are flushed and the name cleared only when the platform reports a
            // successful close; on false the name is left unchanged.
            if (DependencyService.Get<IBluetooth>().CloseAllCommunications())
            {

                ClearBuffers();

                GetConnectedDeviceName = "";
                return true;
            }
            return false;
        }

        // BLUETOOTH FUNCTIONS //////////////////////////////////////////////////////////////////////////////////////////////////////

        public static IBluetoothDevice[] ScanDevices()
        {
            return DependencyService.Get<IBluetooth>().ScanDevices();
        }

        public static async Task<int> GetNumberOfPairedDevices()
		{
            return await DependencyService.Get<IBluetooth>().GetNumberOfPairedDevices();
        }

        public static void UnregisterScan()
        {
            DependencyService.Get<IBluetooth>().UnregisterScan();
        }

        // PRIVATE FUNCTIONS //////////////////////////////////////////////////////////////////////////////////////////////////////

        //------------------------------------------------------------------------------------------------------
        private static async void ReadAsync()
        {
            // A new source is created for each loop, replacing the field, so
            // CloseAllCommunications cancels the most recently started loop.
            cancelTokenSource = new CancellationTokenSource();
            // One 256-byte buffer is reused for every read, so only the first length bytes of each
            // pass are new data.
            byte[] buffer = new byte[256];
            Array.Clear(buffer, 0, buffer.Length);

            keepReading = true;
            while (keepReading && !cancelTokenSource.IsCancellationRequested)
            {
                int length = 0;
                try
                {
                    // Returns with however many bytes are available (up to 256).
                    length = await myInputStream.ReadAsync(buffer, 0, 256, cancelTokenSource.Token);
                    // Throws when cancellation arrives as a read completes, so a chunk that lands
                    // after a cancel is dropped rather than processed.
                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                }
                catch (Exception)
                {
                    // Any exception, including cancellation or a dropped link, ends the loop
                    // silently, as does a zero length (end of stream); reading resumes only
                    // through InitialiseCommunications.
                    break;
                }
                if (length == 0)
                    break;
                lock (dataProcessingLock)
                {
                    // Receives the shared buffer plus the byte count; for example, a 40-byte read
                    // passes length 40, and later bytes still hold data from earlier reads.
                    Diag.getRawData(buffer, length);       
                }
            }
        }

        //------------------------------------------------------------------------------------------------------
        public static bool BTWrite(Byte[] myData)
        {
            // Writes go through the platform implementation, not through myOutputStream.
            return DependencyService.Get<IBluetooth>().BTWrite(myData);
        }

        //------------------------------------------------------------------------------------------------------
        public static void stopReading()
        {
            // Only clears the flag; a read already waiting keeps waiting until data arrives, the
            // stream ends or the token is cancelled.
            keepReading = false;
        }
        //------------------------------------------------------------------------------------------------------
        public static async void ClearBuffers()
        {
            // Nothing is flushed unless the platform reports the link as open.
            if (await IsOpen())
            {
                if (myInputStream != null)
                    myInputStream.Flush();
                if (myOutputStream != null)
                    myOutputStream.Flush();
            }
        }
    }

    /// <summary>
    /// Implemented per platform and resolved through DependencyService; InitialiseCommunications
    /// must return exactly "Connection OK" to count as a success above.
    /// </summary>
    public interface IBluetooth
	{
        String Init();
        Task<String> InitialiseCommunications(string deviceToConnectTo);

        Task<bool> IsOpen();
        Task<bool> IsBluetoothEnabled();
        Task<int>  GetNumberOfPairedDevices();

        bool CloseAllCommunications();
        bool BTWrite(Byte[] myData);
        /// <summary>
        /// Called right after a successful connect, and the returned streams are kept for the rest
        /// of the connection.
        /// </summary>
        Stream GetInputStream();
        Stream GetOutputStream();

        bool IsNewBluetoothDeviceFound();
        bool IsConnected();

        IBluetoothDevice[] ScanDevices();
        void UnregisterScan();

        void SetConnectionEvent(EventHandler newEvent);
        void SetDisconnectionEvent(EventHandler newEvent);
    }
}
