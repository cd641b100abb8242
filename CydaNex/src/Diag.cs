/*
 * Exchanges framed binary messages with an external measurement unit over Bluetooth Classic or
 * Bluetooth LE, and decodes its replies and unprompted requests. Outgoing payloads are escaped,
 * checksummed and framed by SendMessage, and most request methods go through SendMessageRetry,
 * which waits for a matching reply. Incoming bytes are appended by GetRawData to a static ring
 * buffer and decoded by DecodeStream into rxBuffer. A decoded reply stops further decoding and
 * completes the pending TaskCompletionSource, so every request method reads its reply from
 * rxBuffer and must then call FlushBuffer to resume decoding. Requests from the unit, such as
 * position queries, are answered through ProcessIncomingSurveyModeRequest, and bitmaps are split
 * into packets.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using System.Threading;
using CydaNex.Models;
using LANLAVIO.TIO;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using CydaNex.Services.Permissions;
using SkiaSharp;

namespace CydaNex
{
    public class Diag
    {
        /// <summary>
        /// Framing bytes: a frame starts with 10 and ends with 13, and any payload byte equal to
        /// 10, 13 or 27 is sent as 27 followed by the byte XOR 0xFF, so these values never appear
        /// unescaped inside a frame.
        /// </summary>
        private const byte START_OF_MESSAGE_CHAR = 10;
        private const byte ESCAPE_CHAR = 27;
        private const byte END_OF_MESSAGE_CHAR = 13;

        /// <summary>
        /// 4 MiB (4,194,304 bytes), used both for the raw ring buffer and for the decoded message
        /// buffer.
        /// </summary>
        private const uint RX_BUFFER_SIZE = 1024 * 1024 * 4;
        /// <summary>
        /// Default reply wait per attempt, in milliseconds.
        /// </summary>
        private const int TIMEOUT = 2 * 1000;
        private const int MAX_BYTES_PER_PACKET = 500;

        /**
         * [For send]
         * 1) Message start (1 byte)
         * 2) # of bytes (2 bytes)
         * 3) Checksum (1 byte)
         * 
         * [For receive]
         * 1) Error Code (1 byte)
         * 1) # of bytes (2 bytes)
         */
        private const int NUM_HEADER_BYTES = 6;

        /**
         * Max number of bytes (494) that can be sent per packet:
         * MAX_BYTES_PER_PACKET (500) - NUM_HEADER_BYTES (6) ensures these bytes never cary more than the MAX_BYTES_PER_PACKET.
         */
        private const int MAX_BITMAP_BYTES_PER_PACKET = MAX_BYTES_PER_PACKET - NUM_HEADER_BYTES;
        private const byte NUM_BITS_PER_BYTE = 8;

        /// <summary>
        /// Up to five decimals with no leading zero before the point, e.g. 12.3456789 formats as
        /// "12.34568".
        /// </summary>
        private const String LAT_LON_FORMAT = "{0:.#####}";
        /// <summary>
        /// Pixels are compared for exact equality with this color, so any other color, grey
        /// included, packs as a 0 bit.
        /// </summary>
        private static readonly SKColor BLACK = SKColors.Black;

        #region Properties
        /// <summary>
        /// Decoder state kept across DecodeStream calls, so a frame split over several GetRawData
        /// chunks still decodes as one message.
        /// </summary>
        static uint rxCount = 0;
        static byte checksum = 0;
        static bool escFlag = false;
        /// <summary>
        /// Set when a complete reply sits in rxBuffer; while set, DecodeStream stops consuming
        /// bytes, so the reply is not overwritten before FlushBuffer clears it.
        /// </summary>
        static volatile bool newCommand = false;
        /// <summary>
        /// Ring buffer of undecoded bytes: GetRawData writes at putIndex and DecodeStream reads at
        /// getIndex, both wrapping at RX_BUFFER_SIZE; equal indexes mean empty.
        /// </summary>
        static byte[] rawRx = new byte[RX_BUFFER_SIZE];
        /// <summary>
        /// Unescaped payload of the current or last complete message; byte 0 is the command or
        /// reply code and the checksum byte is excluded from rxCount.
        /// </summary>
        static byte[] rxBuffer = new byte[RX_BUFFER_SIZE];
        static volatile uint putIndex = 0;
        static volatile uint getIndex = 0;
        /// <summary>
        /// Reused for every outgoing frame; SendMessage clears it before building the next one.
        /// </summary>
        static List<byte> txBuffer = new List<byte>();
        #endregion

        /// <summary>
        /// Index that asks the unit for its current survey measurement.
        /// </summary>
        public enum MeasurementType : ushort
        {
            AUDIO_MEASUREMENT = 0xFFFF,
        }

        /// <summary>
        /// File index that asks the unit for the recording of its current survey measurement.
        /// </summary>
        public enum FileSelected : ushort
        {
            AUDIO_RECORDING = 0xFF,
        }

        /// <summary>
        /// Will be set from thread to main. 
        /// </summary>
        private static bool _newData = false;


        /// <summary>
        /// Used for signaling when response was received
        /// </summary>
        static TaskCompletionSource<bool> tcsNewCommand = null;


        /// <summary>
        /// All state is static, so constructing an instance resets the shared decoder state and
        /// clears rxBuffer; the ring indexes are left as they are.
        /// </summary>
        public Diag()
        {
            FlushBuffer();
            rxCount = 0;
            checksum = 0;
            escFlag = false;
            newCommand = false;
        }

        /// <summary>
        /// Unlike the constructor, this replaces both buffers and zeroes the ring indexes, dropping
        /// any bytes that have not been decoded yet.
        /// </summary>
        public static void Reset()
        {
            rxCount = 0;
            checksum = 0;
            escFlag = false;
            newCommand = false;

            rawRx = new byte[RX_BUFFER_SIZE];
            rxBuffer = new byte[RX_BUFFER_SIZE];
            putIndex = 0;
            getIndex = 0;

            txBuffer = new List<byte>();
            SetNewData(false);
        }

        /// <summary>
        /// Setter for new data received from Tio Manager.
        /// </summary>
        /// <param name="value">Value indicating new data is on the buffer for processing</param>
        private static void SetNewData(bool value)
        {
            // Decoding starts only on a false-to-true change, so a second SetNewData(true) while
            // the flag is still set does not run DecodeStream again; DecodeStream itself sets the
            // flag back to false.
            bool prev = _newData;
            _newData = value;
            if ((_newData) && (prev != _newData))
            {
                DecodeStream();
            }
        }

        /// <summary>
        /// Clearing newCommand lets DecodeStream resume consuming the ring, and zeroing rxBuffer
        /// keeps a stale reply code from matching a later request.
        /// </summary>
        private static void FlushBuffer()
        {
            newCommand = false;
            Array.Clear(rxBuffer, 0, rxBuffer.Length);
        }

        /// <summary>
        /// Sends a snapshot of txBuffer over whichever link type is active; an exception from the
        /// LE send is swallowed and gives false, and any other connection type gives false.
        /// </summary>
        public static async Task<bool> PushTxBuffer()
        {
            byte[] data = txBuffer.ToArray();
            bool result = false;
            if (PelsaDex.ConnectionType == ExternalDevice.DeviceType.BluetoothClassic)
                result = BluetoothClassic.BTWrite(data);
            else if (PelsaDex.ConnectionType == ExternalDevice.DeviceType.BluetoothLE)
            {
                try
                {
                    result = await TioManager.SendData(data);
                }
                catch (Exception)
                {
                }
            }
            else
                result = false;

            return result;
        }

        /// <summary>
        /// Escapes framing values: 13 (0x0D) goes out as 27, 0xF2, and the decoder XORs 0xF2 back
        /// to 0x0D.
        /// </summary>
        private static void MessageByte(byte data)
        {
            if ((data == START_OF_MESSAGE_CHAR) || (data == END_OF_MESSAGE_CHAR) || (data == ESCAPE_CHAR))
            {
                txBuffer.Add(ESCAPE_CHAR);
                data ^= 0xFF;
            }
            txBuffer.Add(data);
        }

        /// <summary>
        /// Builds start byte, escaped payload, escaped checksum, end byte. For the payload {0x0A}
        /// the checksum is 0xF6 and the frame is 0x0A 0x1B 0xF5 0xF6 0x0D, since the payload byte
        /// equals the start char and is escaped; the send result is not passed on.
        /// </summary>
        public static async Task SendMessage(byte[] mess, uint messLen)
        {
            byte ckSum = 0;

            txBuffer.Clear();

            txBuffer.Add(START_OF_MESSAGE_CHAR);

            /* send data */
            for (uint l = 0; l < messLen; l++)
            {
                // The checksum is the negated byte sum modulo 256, so the receiver's sum of
                // payload plus checksum is 0; for {0x20}, ckSum is 0xE0 and 0x20 + 0xE0 = 0x100,
                // i.e. 0 in a byte.
                ckSum -= mess[l];
                MessageByte(mess[l]);
            }
            MessageByte(ckSum);
            txBuffer.Add(END_OF_MESSAGE_CHAR);

            await PushTxBuffer();
        }

        /// <summary>
        /// Returns true only when a reply whose code is the request code with bit 7 set arrives
        /// within timeoutms. On success the reply stays in rxBuffer and newCommand stays set until
        /// the caller runs FlushBuffer.
        /// </summary>
        public static async Task<bool> SendMessageRetry(byte[] mess, uint messLen, int timeoutms = TIMEOUT, uint retry = 3)
        {
            bool result = false;

            // retry counts total attempts: with 3 the frame is sent up to three times (retry
            // becomes 2, 1, then 0 and the loop ends); with 1 it is sent once.
            do
            {
                // A fresh completion source for each attempt, created before sending, so a reply
                // decoded during the send completes this attempt and not an older one.
                tcsNewCommand = new TaskCompletionSource<bool>();
                await SendMessage(mess, messLen);

                CancellationTokenSource responseTimeout = new CancellationTokenSource(timeoutms);
                CancellationToken token = responseTimeout.Token;

                // When the timer fires, the attempt's wait completes with false; if the reply
                // already completed it with true, TrySetResult does nothing.
                token.Register(() =>
                {
                    Console.WriteLine("SendMessageRetry timeout!");
                    tcsNewCommand?.TrySetResult(false);
                });

                if (await tcsNewCommand.Task)
                {
                    responseTimeout.Dispose();

                    // Reply codes are request codes with bit 7 set, e.g. request 0x20 expects
                    // reply 0xA0.
                    if (rxBuffer[0] == ((mess[0]) | 0x80))
                    {
                        result = true;
                        continue;
                    }
                    else
                    {
                        // A decoded reply with another code is discarded by clearing newCommand so
                        // decoding can continue; the next attempt then resends.
                        newCommand = false;
                    }
                }
            }
            while (--retry > 0 && !result);

            return result;
        }

        /// <summary>
        /// Copies the chunk into the ring, wrapping putIndex to 0 at the end of the buffer, then
        /// signals new data, which runs DecodeStream when the flag was clear.
        /// </summary>
        public static void GetRawData(byte[] stream, int dataSize)
        {
            for (int i = 0; i < dataSize; i++)
            {
                rawRx[putIndex++] = stream[i];
                if (putIndex >= RX_BUFFER_SIZE)
                {
                    putIndex = 0;
                }
            }
            SetNewData(true);
        }

        /// <summary>
        /// Consumes ring bytes until the ring is empty or a complete reply is waiting. The checksum
        /// is summed over unescaped bytes, matching the sender's SendMessage rule.
        /// </summary>
        public static void DecodeStream()
        {
            byte c;

            // Stopping at newCommand leaves later bytes in the ring until FlushBuffer clears the
            // flag and more data arrives.
            while ((getIndex != putIndex) && (newCommand == false))
            {
                c = rawRx[getIndex++];
                if (getIndex >= RX_BUFFER_SIZE)
                {
                    getIndex = 0;
                }

                switch (c)
                {
                    // A start byte discards any partly received frame and begins a new one at
                    // rxBuffer[0].
                    case START_OF_MESSAGE_CHAR:
                        {
                            rxCount = 0;
                            checksum = 0;
                            escFlag = false;
                            newCommand = false;
                            break;
                        }

                    case END_OF_MESSAGE_CHAR:
                        {
                            // A zero sum over all unescaped bytes, checksum included, means the
                            // frame is intact.
                            if (checksum == 0)
                            {
                                // Drops the checksum byte, so rxCount is the payload length.
                                rxCount--;
                                // Codes with bit 7 clear are requests started by the unit; they
                                // are handled here without releasing a pending SendMessageRetry.
                                if ((rxBuffer[0] & 0x80) == 0)
                                {
                                    Console.WriteLine($">> Incoming request: 0x{rxBuffer[0]:X}");
                                    newCommand = false;
                                    ProcessIncomingSurveyModeRequest();
                                }
                                else if (SurveyModeHelper.IsInProgress && rxBuffer[0] == 0xC0 && !SurveyModeHelper.HasUserTerminated)
                                {
                                    // 0xC0 is forwarded as a message while a survey is running and
                                    // the user has not ended it; otherwise it falls through to the
                                    // reply branch.
                                    Console.WriteLine($"<< Incoming message: 0x{rxBuffer[0]:X}");
                                    ProcessIncomingSurveyModeRequest();
                                }
                                else
                                {
                                    // Any other code with bit 7 set is a reply: it halts decoding
                                    // and releases the waiting SendMessageRetry, which checks the
                                    // code.
                                    Console.WriteLine($"<< Incoming response: 0x{rxBuffer[0]:X}");
                                    newCommand = true;
                                    tcsNewCommand?.TrySetResult(true);
                                }
                            }
                            else
                            {
                                // On a checksum mismatch the frame is dropped; the bytes stay in
                                // rxBuffer until the next start byte resets the count.
                                rxCount = 0;
                                newCommand = false;
                            }
                            break;
                        }

                    // Only flags the next byte; the escape byte itself is not counted and not
                    // added to the checksum.
                    case ESCAPE_CHAR:
                        {
                            escFlag = true;
                            break;
                        }

                    default:
                        {
                            // Undoes the sender's XOR, e.g. 0xE4 after an escape becomes 27.
                            if (escFlag)
                            {
                                c ^= 0xFF;
                                escFlag = false;
                            }
                            checksum += c;

                            // Bytes beyond the buffer size are still summed into the checksum but
                            // not stored.
                            if (rxCount < RX_BUFFER_SIZE)
                            {
                                rxBuffer[rxCount] = c;
                                rxCount++;
                            }
                            break;
                        }
                }
            }
            // The new-data flag is cleared even when a decoded reply halts decoding with bytes
            // still in the ring, so SetNewData(true) from the next GetRawData triggers
            // DecodeStream again and decodes them after the reply has been flushed.
            SetNewData(false);
        }

        #region Loc & Commands
        /// <summary>
        /// Handle PelsaDex's request for position and other messages
        /// </summary>
        private static async void ProcessIncomingSurveyModeRequest()
        {
            // Async void, so callers in DecodeStream continue without waiting; the request stays
            // readable in rxBuffer until a flush clears it.
            Console.WriteLine("# Diag:ProcessIncomingSurveyModeRequest, " + $"request code: 0x{rxBuffer[0]:X}");
            switch (rxBuffer[0])
            {
                // Position request: flag bit 0x02 hands it to the survey handler, otherwise the
                // phone's position is looked up and sent back plain or, with bit 0x01, extended
                // with the address.
                case 0x09:
                    // Kept before the position lookup is awaited, as rxBuffer may be overwritten
                    // or flushed meanwhile.
                    byte positionFlags = rxBuffer[1];
                    if((positionFlags & 0x02) > 0)
                    {
                        // This is a response to send extended position
                        SurveyModeHelper.IncomingRequestHandler?.Invoke(rxBuffer[0], rxBuffer);
                    }
                    else
                    {
                        // The looked-up position and address are also stored on SurveyModeHelper,
                        // which the background branch of GetCurrentPosition reads back.
                        SurveyModeHelper.Location = await GetCurrentPosition();

                        if ((positionFlags & 0x01) > 0)
                        {
                            SendExtendedPosition(SurveyModeHelper.Location.Item1, SurveyModeHelper.Location.Item2);
                        }
                        else
                        {
                            SendPosition(SurveyModeHelper.Location.Item1);
                        }
                    }
                    break;
                case 0x41:
                case 0x43:
                case 0xC0:
                    SurveyModeHelper.IncomingRequestHandler?.Invoke(rxBuffer[0], rxBuffer);
                    break;
                default:
                    Console.WriteLine("Unknown incoming message from the PelsaDex");
                    break;
            }
        }

        /// <summary>
        /// Retrieves the current position. Asks the Plugin.Geolocator in the foreground, or uses the last stored survey location while the app is in the background, then resolves the address; falls back to the formatted coordinates when no address is available
        /// </summary>
        /// <returns>The current position.</returns>
        public static async Task<(Position, string)> GetCurrentPosition()
        {
            // Stays the default Position when location permission is missing or the geolocator is
            // unavailable, so its coordinates are what the fallback text then shows.
            Position pos = new Position();

            string address = String.Empty;
            // The result is a flag set; only the LocationEnabled bit decides whether a position
            // and an address are looked up.
            PermissionState result = await App.ValidatePermissionsAsync(false, true, false);
            if ((result & PermissionState.LocationEnabled) == PermissionState.LocationEnabled)
            {
                // In the background the geolocator is not queried; the last stored survey location
                // is reused.
                if (SurveyModeHelper.AppIsInBackground)
                {
                    pos = SurveyModeHelper.Location.Item1;
                }
                else
                {
                    var locator = CrossGeolocator.Current;
                    if (locator.IsGeolocationAvailable && locator.IsGeolocationEnabled)
                    {
                        // Requested accuracy, and the lookup waits at most five seconds.
                        locator.DesiredAccuracy = 5;
                        pos = await locator.GetPositionAsync(TimeSpan.FromSeconds(5));
                    }
                }

                // The address text goes with an extended position and into the survey location bitmap
                Address addr = await Utility.GetLocationAddress(pos.Latitude, pos.Longitude);
                address = Utility.GenerateLocationAddress(addr);
            }

            // When no address was resolved, the text becomes the two formatted coordinates, e.g.
            // "12.34568 - 45.6789".
            address = string.IsNullOrEmpty(address) ? string.Format(LAT_LON_FORMAT, pos.Latitude) + " - " + string.Format(LAT_LON_FORMAT, pos.Longitude) : address;
            return (pos, address);
        }

        // Main method to send position!
        public static async void SendPosition(Position pos, short measurementIndex, bool extended = false, string address = null, bool userConfirmation = false)
        {
            // Frame: 0x89, latitude and longitude as 8-byte doubles in the platform byte order, a
            // 2-byte measurement index, then for extended sends a flag byte, a length byte and the
            // UTF-8 address.
            Console.WriteLine("# Diag:SendPosition");
            // 0x89 is the reply form (bit 7 set) of the unit's 0x09 position request.
            List<byte> toSend = new List<byte>
            {
                0x89
            };

            byte[] lat = BitConverter.GetBytes(pos.Latitude);
            byte[] lon = BitConverter.GetBytes(pos.Longitude);
            toSend.AddRange(lat);
            toSend.AddRange(lon);

            byte[] indexBytes = new byte[2];
            Utility.Val2BytesInt16(measurementIndex, indexBytes, 0, 2);
            toSend.AddRange(indexBytes);

            if (extended)
            {
                // Flag byte: 0x01 without an address (followed by a zero length), 0x02 with one,
                // plus 0x04 when the user confirmed the position.
                byte extra = (byte)((address == null) ? 0x01 : 0x02);
                if (userConfirmation) extra |= (0x04);
                toSend.Add(extra);
                if (address == null)
                    toSend.Add(0x00);
                else
                {
                    if (!userConfirmation)
                    {
                        // Without confirmation a '|' is inserted before the first comma, e.g. "12
                        // Main St, Town" becomes "12 Main St|, Town"; an address with no comma is
                        // unchanged.
                        int indexOfComma = address.IndexOf(',');
                        if (indexOfComma >= 0)
                            address = address.Insert(indexOfComma, "|");
                    }
                    // The length byte counts encoded bytes, not characters, so non-ASCII addresses
                    // use more than one byte per character.
                    var stringBytes = Encoding.UTF8.GetBytes(address);
                    toSend.Add((byte)stringBytes.Length);
                    toSend.AddRange(stringBytes);
                }
            }

            await SendMessage(toSend.ToArray(), (uint)toSend.Count);
            // Clears the request frame that triggered this send and lets decoding resume.
            FlushBuffer();
        }

        internal static void SendPosition(Position pos)
        {
            // 0xFF is the measurement index used for every position sent from this class.
            SendPosition(pos, 0xFF);
        }

        internal static void SendExtendedPosition(Position position, string address)
        {
            SendPosition(position, 0xFF, true, address);
        }

        internal static void SendUserPosition(Position position, string address)
        {
            SendPosition(position, 0xFF, true, address, true);
        }
        #endregion

        #region Bitmap
        /// <summary>
        /// At this time we only send pure black and white bitmaps! - Black pixels == 1, and white pixels == 0 (used for saving space)
        /// </summary>
        /// <returns>The packed rows.</returns>
        /// <param name="bitmap">Bitmap.</param>
        private static List<List<byte>> PackBitmapData(SKBitmap bitmap, int numberOfRows, int numberOfBytesPerRow)
        {
            // Packs each row most-significant bit first: pixel x of a byte group sets bit 7 - (x
            // mod 8), black pixels as 1.
            List<List<byte>> rows = new List<List<byte>>(numberOfRows);
            int height = bitmap.Height;
            int width = bitmap.Width;
            /* pack data */
            for (int y = 0; y < height; y++)
            {
                List<byte> row = new List<byte>(numberOfBytesPerRow);
                byte bits = 0x00;
                int bitnum = 0;
                for (int x = 0; x < width; x++)
                {
                    if (bitmap.GetPixel(x, y) == BLACK)
                        bits |= (byte)(1 << (NUM_BITS_PER_BYTE - 1 - bitnum));

                    // When eight bits are filled the byte is stored and a new one started.
                    if ((++bitnum) == NUM_BITS_PER_BYTE)
                    {
                        row.Add(bits);
                        bits = 0;
                        bitnum = 0;
                    }
                }

                // bitnum is reset to 0 whenever a byte completes, so this test always holds and a
                // final byte is appended to every row: the partial byte with its unused low bits
                // zero, or a zero byte when the width is a multiple of 8.
                if (bitnum < NUM_BITS_PER_BYTE)
                {
                    row.Add(bits);
                }

                rows.Add(row);
            }

            return rows;
        }

        // Note: The bitmap must be a single color, only BLACK and WHITE! (at this time there is no sending of full color bitmaps)
        public static async Task SendLocationBitmap(SKBitmap bitmap)
        {
            // Sends the packed rows in consecutive packets; each packet repeats the bitmap size,
            // so every packet carries the full header.
            Console.WriteLine($"# Diag:SendLocationBitmap, width:{bitmap.Width}, height:{bitmap.Height}");

            // Height and the starting row index each travel in one byte, and width as a 2-byte
            // short in the platform byte order.
            byte bitmapHeight = (byte)bitmap.Height;
            byte[] bitmapWidth = BitConverter.GetBytes((short)bitmap.Width);


            // number of bytes with have based on bitmap widht (bits), NumberOfBytesPerRow
            byte numberOfRows = bitmapHeight;
            // Computed as ceil((width + 7) / 8.0); for width 100 this is ceil(13.375) = 14, and it
            // sets the row capacity and the rows per packet.
            int numberOfBytesPerRow = (int)Math.Ceiling(((bitmap.Width + 7) / 8f));

            /* pack data */
            List<List<byte>> rows = PackBitmapData(bitmap, numberOfRows, numberOfBytesPerRow);

            /* transfer */
            double numberOfRowsPerPacket = Math.Floor((double)(MAX_BITMAP_BYTES_PER_PACKET / numberOfBytesPerRow));
            // With 14 bytes per row, 494 / 14 = 35 rows per packet (integer division), so 50 rows
            // need ceil(50 / 35) = 2 packets: rows 0 to 34, then 15 rows.
            int numberOfPackets = (int)Math.Ceiling(numberOfRows / numberOfRowsPerPacket);

            int rowIndex = 0;
            byte command = 0xC3;

            List<byte> toSend = new List<byte>();
            // Packet layout: 0xC3, height, width (2 bytes), first row index, row count, then the
            // row bytes in order.
            while(--numberOfPackets >= 0)
            {
                toSend.Clear();
                toSend.Add(command);
                toSend.Add(bitmapHeight);
                toSend.AddRange(bitmapWidth);
                toSend.Add((byte)rowIndex);

                int remaining = numberOfRows - rowIndex;
                byte numberOfRowsToSend = (byte)Math.Min(numberOfRowsPerPacket, remaining);
                toSend.Add(numberOfRowsToSend);

                while (numberOfRowsToSend-- > 0)
                    toSend.AddRange(rows[rowIndex++]);

                await SendMessage(toSend.ToArray(), (uint)toSend.Count);
                // The sends do not wait for a reply, and FlushBuffer after each packet clears any
                // reply decoded meanwhile.
                FlushBuffer();
            }
        }
        #endregion

        #region Requests
        /// <summary>
        /// Sends 0x20 and parses the reply: byte 1 is the major type, byte 2 holds two extra type
        /// bits and the minor type, bytes 3 and 4 the version, 5 to 6 the serial, 7 to 10 the unit
        /// timestamp.
        /// </summary>
        public static async Task<bool> GetDeviceInfo()
        {
            Console.WriteLine("# Diag:GetDeviceInfo");
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            bool result = false;

            toSend[0] = 0x20;
            toSendLen += 1;
            if (await SendMessageRetry(toSend, toSendLen, TIMEOUT))
            {
                PelsaDex.typemaj = (int)rxBuffer[1];
                // Bits 7 and 6 of byte 2 extend the major type: rxBuffer[1] = 0x05 with
                // rxBuffer[2] = 0xC3 gives typemaj 0x305 and typemin 3.
                if ((rxBuffer[2] & 0x80) == 0x80)
                {
                    PelsaDex.typemaj |= 0x0200;
                }
                if ((rxBuffer[2] & 0x40) == 0x40)
                {
                    PelsaDex.typemaj |= 0x0100;
                }
                PelsaDex.typemin = rxBuffer[2] & 0x3F;
                PelsaDex.vermaj = (int)rxBuffer[3];
                PelsaDex.vermin = (int)rxBuffer[4];
                PelsaDex.UnitTimestamp = (uint)Utility.Bytes2Val(rxBuffer, 7, 4);
                PelsaDex.serial = Utility.Bytes2ValInt16U(rxBuffer, 5, 2);

                // Runs after the type, version and serial fields above have been stored.
                PelsaDex.GenerateSMSNumber();

                result = true;
            }
            FlushBuffer();
            return result;
        }

        /// <summary>
        /// Frame: 0x23, 4-byte address, 4-byte length (an int), then the data; a dataLen of 0 or
        /// less sends the whole array. The reply outcome is not reported.
        /// </summary>
        public static async Task WriteDataToAddress(uint address, byte[] data, Int16 dataLen = 0)
        {
            List<byte> toSend = new List<byte> { 0x23 };
            toSend.AddRange(BitConverter.GetBytes(address));

            int lenToSend = dataLen > 0 ? dataLen : data.Length;
            toSend.AddRange(BitConverter.GetBytes(lenToSend));
            for (int i = 0; i < lenToSend; i++)
            {
                toSend.Add(data[i]);
            }

            await SendMessageRetry(toSend.ToArray(), (uint)toSend.Count);
            FlushBuffer();
        }

        /// <summary>
        /// Sends 0x02 with the phone's local timestamp in 4 bytes; on a reply the unit's timestamp
        /// in bytes 1 to 4 is stored.
        /// </summary>
        public static async Task<bool> SetDeviceDateTime()
        {
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            bool result = false;
            uint ts = Utility.GetPhoneLocalTimestamp();

            toSend[0] = 0x02;
            toSendLen += 1;

            Utility.Val2Bytes((int)ts, toSend, 1, 4);
            toSendLen += 4;

            if (await SendMessageRetry(toSend, toSendLen, TIMEOUT))
            {
                PelsaDex.UnitTimestamp = (uint)Utility.Bytes2Val(rxBuffer, 1, 4);

                result = true;
            }
            FlushBuffer();
            return result;
        }

        /// <summary>
        /// The reply holds three 4-byte values at offsets 1, 5 and 9; the third is divided by 1000
        /// before being stored as the battery percentage.
        /// </summary>
        public static async Task<bool> GetVoltages()
        {
            Console.WriteLine("# Diag:GetVoltages");
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            bool result = false;

            toSend[0] = 0x01;
            toSendLen += 1;
            if (await SendMessageRetry(toSend, toSendLen, TIMEOUT))
            {
                PelsaDex.batteryVoltage = Utility.Bytes2ValU(rxBuffer, 1, 4);
                PelsaDex.chargerVoltage = Utility.Bytes2ValU(rxBuffer, 5, 4);
                PelsaDex.batteryPercent = Utility.Bytes2ValU(rxBuffer, 9, 4) / 1000;
                result = true;
            }
            FlushBuffer();
            return result;
        }

        /// <summary>
        /// Returns -1 when no matching reply arrives, otherwise the 2-byte count at offset 1.
        /// </summary>
        public static async Task<int> GetMeasurementCount()
        {
            Console.WriteLine("# Diag:GetMeasurementCount");
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            int count = -1;

            toSend[0] = 0x16;
            toSendLen += 1;
            if (await SendMessageRetry(toSend, toSendLen, TIMEOUT))
            {
                count = Utility.Bytes2Val(rxBuffer, 1, 2);
            }
            FlushBuffer();
            return count;
        }

        /// <summary>
        /// Requests measurement index with 0x17 and builds an AudioMeasurement from the reply, or
        /// returns null when no matching reply arrives.
        /// </summary>
        public static async Task<AudioMeasurement> FetchMeasurement(ushort index)
        {
            Console.WriteLine("# Diag:FetchMeasurement");
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            AudioMeasurement measurement = null;

            toSend[0] = 0x17;
            toSendLen += 1;

            Utility.Val2Bytes(index, toSend, 1, 2);
            toSendLen += 2;
            if (await SendMessageRetry(toSend, toSendLen, TIMEOUT))
            {
                int gainFieldLen = 0;
                // Units reporting version 1.10 or later, or major version 2 or later, insert a
                // 1-byte gain field at offset 9, shifting the time and file size fields one byte
                // right.
                if (((PelsaDex.vermaj == 1) && (PelsaDex.vermin > 9)) || (PelsaDex.vermaj >= 2))
                {
                    gainFieldLen = 1;
                }

                byte len = (byte)Utility.Bytes2Val(rxBuffer, 1, 1);
                int fileNameIndex = 16 + gainFieldLen;
                // Byte 1 is the reply length; whatever exceeds the fixed fields is the file name.
                // With a gain field and len 25, the name is 25 - 17 = 8 bytes starting at offset
                // 18.
                uint fileNameLen = len > fileNameIndex ? (uint)(len - fileNameIndex) : 0;
                char[] fileName = null;
                if (fileNameLen > 0)
                {
                    fileNameIndex += 1;         // Start of file name field
                    fileName = new char[fileNameLen];
                    for (int i = 0; i < fileNameLen; i++)
                    {
                        fileName[i] = (char)Utility.Bytes2Val(rxBuffer, fileNameIndex + i, 1);
                    }
                }

                uint time = (uint)Utility.Bytes2Val(rxBuffer, 9 + gainFieldLen, 4);
                // The unit counts local seconds from LOCAL_TIME_EPOCH; subtracting the local UTC
                // offset at that moment gives UTC, e.g. minus 3600 at an offset of one hour.
                DateTime epochTime = PelsaDex.LOCAL_TIME_EPOCH.AddSeconds(time);
                int utcOffsetSeconds = (Int32)TimeZoneInfo.Local.GetUtcOffset(epochTime).TotalSeconds;
                uint utcTime = (uint)(time - utcOffsetSeconds);

                // Fixed reply offsets: min 2, max 3, mean 4, high-pass 5 to 6, low-pass 7 to 8,
                // time 9 (+gain) for 4 bytes, file size 13 (+gain) for 4 bytes.
                measurement = new AudioMeasurement
                {
                    Min_m = (byte)Utility.Bytes2Val(rxBuffer, 2, 1),
                    Max_m = (byte)Utility.Bytes2Val(rxBuffer, 3, 1),
                    Mean_m = (byte)Utility.Bytes2Val(rxBuffer, 4, 1),
                    Hp_freq = (UInt16)Utility.Bytes2Val(rxBuffer, 5, 2),
                    Lp_freq = (UInt16)Utility.Bytes2Val(rxBuffer, 7, 2),
                    TimeUTC = utcTime,
                    FileSize = (uint)Utility.Bytes2Val(rxBuffer, 13 + gainFieldLen, 4),
                    FileName = fileNameLen > 0 ? new string(fileName, 0, (int)fileNameLen) : string.Empty,
                    Selected = false,
                    Gain_m = (byte)(gainFieldLen != 0 ? Utility.Bytes2Val(rxBuffer, 9, 1) : 0)
                };

            }
            FlushBuffer();
            return measurement;
        }

        /// <summary>
        /// Sends 0x0A with a 2-byte index and, when extended is requested, a 0x01 byte. Without a
        /// matching reply both results are null; the address stays null when not requested.
        /// </summary>
        public static async Task<(Position, byte[])> FetchMeasurementsLocation(ushort index = 0xFFFF, bool requestExtended = false)
        {
            Console.WriteLine("# Diag:FetchMeasurementsLocation");
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            toSend[0] = 0x0A;
            toSendLen += 1;

            Utility.Val2Bytes(index, toSend, 1, 2);
            toSendLen += 2;

            if (requestExtended)
            {
                toSend[toSendLen++] = 0x01;
            }

            // Extract position in case of success!
            Position position = null;
            byte[] addressBytes = null;

            if (await SendMessageRetry(toSend, toSendLen, TIMEOUT))
            {
                position = new Position
                {
                    Latitude = BitConverter.ToDouble(rxBuffer, 1),
                    Longitude = BitConverter.ToDouble(rxBuffer, 9)
                };

                if (requestExtended)
                {
                    // In an extended reply, byte 20 gives the address length and the address bytes
                    // start at offset 21; bytes 17 to 19 are not read.
                    byte len = rxBuffer[20];
                    addressBytes = new byte[len];
                    Array.Copy(rxBuffer, 21, addressBytes, 0, len);
                }
            }
            FlushBuffer();
            return (position, addressBytes);
        }

        /// <summary>
        /// Sends 0x18 and succeeds only when the reply's status byte 1 is 0.
        /// </summary>
        public static async Task<bool> OpenFile(ushort index)
        {
            Console.WriteLine("# Diag:OpenFile");
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            bool result = false;

            toSend[0] = 0x18;
            // Only the low byte of index is sent, so 0x00FF and 0xFFFF both go out as 0xFF.
            Utility.Val2Bytes((byte)index, toSend, 1, 1);
            toSendLen += 2;
            if (await SendMessageRetry(toSend, toSendLen, TIMEOUT))
            {
                if (rxBuffer[1] == 0)
                {
                    result = true;
                }
            }
            FlushBuffer();
            return result;
        }

        public static async Task<bool> CloseFile()
        {
            Console.WriteLine("# Diag:CloseFile");
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            bool result = false;

            toSend[0] = 0x19;
            toSendLen += 1;
            if (await SendMessageRetry(toSend, toSendLen, TIMEOUT))
            {
                result = true;
            }
            FlushBuffer();
            return result;
        }

        /// <summary>
        /// Sends 0x1A with a 4-byte address and a 4-byte chunk size, and returns the data only when
        /// its length fits rxBuffer and the trailing checksum matches; otherwise null.
        /// </summary>
        public static async Task<byte[]> ReadFile(uint address, uint chunkSize)
        {
            Console.WriteLine($"# Diag:ReadFile address:0x{address:X}");
            byte[] toSend = new byte[10];
            uint toSendLen = 0;
            byte[] data = null;

            toSend[0] = 0x1A;
            Utility.Val2BytesLong(address, toSend, 1, 4);
            Utility.Val2BytesLong(chunkSize, toSend, 5, 4);
            toSendLen += 1 + 4 + 4;

            // A single attempt with a ten-second wait.
            if (await SendMessageRetry(toSend, toSendLen, timeoutms: 10000, retry: 1))
            {
                uint len = (uint)Utility.Bytes2ValLong(rxBuffer, 5, 4);
                // The reply carries the length at offsets 5 to 8, the data from offset 9 and a
                // 4-byte checksum after it; the bound keeps data and checksum inside rxBuffer.
                if (len <= (uint)rxBuffer.Length - 9 - 4)
                {
                    data = new byte[len];
                    Array.Copy(rxBuffer, 9, data, 0, len);

                    int index = (int)len + 9;
                    int checkSum = 0;
                    int chk = (int)Utility.Bytes2ValLong(rxBuffer, index, 4);
                    // This checksum is an int, not a byte: the negated sum of every reply byte
                    // before it, e.g. bytes summing to 1000 must be followed by the value -1000.
                    for (int i = 0; i < index; i++)
                    {
                        checkSum -= rxBuffer[i];
                    }
                    if (checkSum != chk)
                    {
                        data = null;
                    }
                }
            }
            FlushBuffer();
            return data;
        }

        /// <summary>
        /// Sends 0x1E once through the retry path; the outcome is not reported.
        /// </summary>
        public static async Task ExitUsbMode()
        {
            Console.WriteLine("# Diag:ExitUsbMode");
            await SendMessageRetry(new byte[] { 0x1E }, 1, TIMEOUT);
            FlushBuffer();
        }

        /// <summary>
        /// Sends 0x03 with 1 or 0; any matching reply counts as success, whatever its contents.
        /// </summary>
        public static async Task<bool> SetTransferMode(bool mode)
        {
            Console.WriteLine($"# Diag:SetTransferMode:{mode}");
            bool result = false;

            byte[] toSend = new byte[] { 0x03, (byte)(mode ? 0x01 : 0x00) };
            if (await SendMessageRetry(toSend, (uint)toSend.Length, TIMEOUT))
            {
                result = true;
            }
            FlushBuffer();
            return result;
        }

        /// <summary>
        /// Sends 0x40 with mode and filter; success needs the reply's byte 1 to echo the requested
        /// mode.
        /// </summary>
        public static async Task<bool> SetModeOfOperation(byte mode, byte filter = 0)
        {
            Console.WriteLine($"# Diag:SetModeOfOperation {mode}");
            byte[] toSend = new byte[] { 0x40, mode, filter };

            bool result = false;
            if (await SendMessageRetry(toSend, (uint)toSend.Length, TIMEOUT))
            {
                if (mode == rxBuffer[1])
                    result = true;
            }
            FlushBuffer();
            return result;
        }

        /// <summary>
        /// Single-byte command 0x42; the result is whether a matching reply arrived.
        /// </summary>
        public static async Task<bool> SendGotAllSurveyData()
        {
            Console.WriteLine("# Diag:SendGotAllSurveyData");
            var result = await SendMessageRetry(new byte[] { 0x42 }, 1, TIMEOUT);
            FlushBuffer();
            return result;
        }

        /// <summary>
        /// Single-byte command 0x45; the result is whether a matching reply arrived.
        /// </summary>
        public static async Task<bool> SendRequestForLastCommand()
        {
            Console.WriteLine("# Diag:SendRequestForLastCommand");
            var result = await SendMessageRetry(new byte[] { 0x45 }, 1, TIMEOUT);
            FlushBuffer();
            return result;
        }

        /// <summary>
        /// Send a request to activite/deactivate the PelsaDex Hands Free Mode and allow to connect smarphone while PelsaDex is inside measurement setup's bag
        /// </summary>
        /// <param name="grab">Whether we want PelsaDex Mic to be extended to the room or not</param>
        public static async Task<bool> SetFork(bool grab)
        {
            // Sends 0x0B with 0x02 or 0x00; success needs the reply's byte 1 to echo the value
            // that was sent.
            Console.WriteLine($"# Diag:SetFork:{grab}");
            bool result = false;

            byte[] toSend = new byte[] { 0x0B, (byte)(grab ? 0x02 : 0x00) };
            if (await SendMessageRetry(toSend, (uint)toSend.Length, TIMEOUT))
            {
                if(grab && rxBuffer[1] == 0x02)
                    result = true;
                else if(!grab && rxBuffer[1] == 0x00)
                    result = true;
            }
            FlushBuffer();
            return result;
        }
        #endregion
    }
}
