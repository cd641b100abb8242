/*
 * Wraps the platform IBluetoothClassic service for a classic Bluetooth link and, once connected,
 * pumps incoming bytes to Diag. Most calls are forwarded directly. InitialiseCommunications is the
 * one that builds local state: it caches the platform input and output streams and starts a
 * fire-and-forget read loop. That loop runs until StopReading clears keepReading,
 * CloseAllCommunications cancels the token, the stream ends or a read fails. Every field is
 * static, so only one connection is tracked at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Xamarin.Forms;
using CydaNex.Interfaces;
using LANLAVIO.TIO;
using CydaNex.Models;

namespace CydaNex
{
    public static class BluetoothClassic
    {
        public const string CONNECTED = "Connected";

        /// <summary>
        /// Set only by a successful InitialiseCommunications; ReadAsync reads from the input stream
        /// and ClearBuffers flushes both.
        /// </summary>
        static Stream myInputStream, myOutputStream;
        /// <summary>
        /// Checked once per loop pass, so clearing it stops the loop only after any pending read
        /// returns.
        /// </summary>
        static bool keepReading = false;
        /// <summary>
        /// Recreated by each ReadAsync call, so CloseAllCommunications cancels the most recent read
        /// loop.
        /// </summary>
        static CancellationTokenSource cancelTokenSource;

        static readonly object dataProcessingLock = new object();

        public static void Init()
        {
            // Only the exact reply "Bluetooth is not enabled." triggers
            // TioManager.EnableBluetooth; any other reply is just logged.
            string reply = DependencyService.Get<IBluetoothClassic>().Init();
            System.Console.WriteLine("Bluetooth classic intialisation returned: " + reply);
            if ("Bluetooth is not enabled.".Equals(reply))
            {
                TioManager.EnableBluetooth(true);
            } 
        }

        public static bool IsConnected()
        {
            return DependencyService.Get<IBluetoothClassic>().IsConnected();
        }

        public static void SetConnectionEvent(EventHandler newEvent)
        {
            DependencyService.Get<IBluetoothClassic>().SetConnectionEvent(newEvent);
        }

        public static void SetDisconnectionEvent(EventHandler newEvent)
        {
            DependencyService.Get<IBluetoothClassic>().SetDisconnectionEvent(newEvent);
        }

        public async static Task<bool> IsOpen()
        {
            return await DependencyService.Get<IBluetoothClassic>().IsOpen();
        }

        public async static Task<bool> IsBluetoothEnabled()
        {
            return await DependencyService.Get<IBluetoothClassic>().IsBluetoothEnabled();
        }

        public static string InitialiseCommunications(string deviceToConnectTo)
        {
            string returnMessage = DependencyService.Get<IBluetoothClassic>().InitialiseCommunications(deviceToConnectTo);

            // Any reply other than the exact text "Connection OK" goes back to the caller
            // unchanged, and no streams are fetched or read.
            if(!"Connection OK".Equals(returnMessage))
            {
                return returnMessage;
            }

            myInputStream = DependencyService.Get<IBluetoothClassic>().GetInputStream();
            myOutputStream =  DependencyService.Get<IBluetoothClassic>().GetOutputStream();

            // Not awaited. ReadAsync creates cancelTokenSource before its first await, so the
            // token exists by the time this method returns.
            ReadAsync();
            // Success is reported as the CONNECTED constant, so callers should compare against it
            // rather than against "Connection OK".
            return BluetoothClassic.CONNECTED;
        }

        public static void RegisterBluetoothHandler()
        {
            // Registering does no more than unregistering, which only flushes the cached streams.
            UnregisterBluetoothHandler();
        }

        public static void UnregisterBluetoothHandler()
        {
            ClearBuffers();
        }

        public static void CloseAllCommunications()
        {
            // Cancelling first aborts a pending ReadAsync that honours the token; StopReading then
            // covers a loop that is between reads.
            if (cancelTokenSource != null)
            {
                cancelTokenSource.Cancel();
            }
            StopReading();
            // The streams are flushed only when the platform reports that closing succeeded.
            if (DependencyService.Get<IBluetoothClassic>().CloseAllCommunications())
            {
                ClearBuffers();
            }
        }

        public static BluetoothClassicDevice[] ScanDevices()
        {
            return DependencyService.Get<IBluetoothClassic>().ScanDevices();
        }

        public static int GetNumberOfPairedDevices()
        {
            return DependencyService.Get<IBluetoothClassic>().GetNumberOfPairedDevices();
        }

        public static void UnregisterScan()
        {
            DependencyService.Get<IBluetoothClassic>().UnregisterScan();
        }

        static async void ReadAsync()
        {
            cancelTokenSource = new CancellationTokenSource();
            // One 256-byte buffer is reused for every read, so on each pass only the first
            // numberOfBytes bytes hold fresh data.
            Byte[] mybuffer = new Byte[256];
            Array.Clear(mybuffer, 0, mybuffer.Length);
            keepReading = true;
            while (keepReading && !cancelTokenSource.IsCancellationRequested)
            {
                int numberOfBytes;
                try
                {
                    numberOfBytes = await myInputStream.ReadAsync(mybuffer, 0, 256, cancelTokenSource.Token);
                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                }
                catch (Exception)
                {
                    // Cancellation, a closed stream or any read error ends the loop silently, as
                    // does a zero-byte read (the remote side closed the stream).
                    break;
                }
                // A zero-byte read means the stream has ended, so the loop stops instead of
                // spinning.
                if (numberOfBytes == 0)
                {
                    break;
                }

                // Calls to Diag.GetRawData made from this class never overlap, because they all
                // take this private lock.
                lock (dataProcessingLock)
                {
                    Diag.GetRawData(mybuffer, numberOfBytes);
                }
            }
        }

        public static bool BTWrite(byte[] myData)
        {
            return DependencyService.Get<IBluetoothClassic>().BTWrite(myData);
        }

        public static void StopReading()
        {
            keepReading = false;
        }

        /// <summary>
        /// The method is async void, so callers cannot await the flush and never see its
        /// exceptions. It awaits IsOpen, so the flush always happens after this method has returned
        /// to its caller.
        /// </summary>
        public async static void ClearBuffers()
        {
            if (await IsOpen())
            {
                if (myInputStream != null)
                {
                    myInputStream.Flush();
                }
                if (myOutputStream != null)
                {
                    myOutputStream.Flush();
                }
            }
        }
    }
}
