// Stand-in for the PelsaDex measuring unit: answers every request of CydaNex.Diag over a loopback TCP
// link that carries exactly the bytes of the Bluetooth link, and sends the unit's own survey requests
// when told to by a command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaDexDevice
{
    /// <summary>
    /// A position the app sent with 0x89: Index is the measurement index, or 0xFF for an answer to
    /// the unit's own position request.
    /// </summary>
    public class PositionReport
    {
        public const int RequestIndex = 0xFF;
        public int Index { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public byte? Flags { get; set; }
        public string Address { get; set; }
        public bool Confirmed => Flags.HasValue && (Flags.Value & 0x04) != 0;
    }

    /// <summary>
    /// Receive side of the unit's framing, as in Diag.DecodeStream: 0x0A starts, 0x1B escapes the
    /// next byte (XOR 0xFF), 0x0D ends a frame whose byte sum, checksum included, is 0.
    /// </summary>
    public class FrameDecoder
    {
        private readonly List<byte> frame = new List<byte>();
        private bool escape;
        private byte sum;

        public int BadFrames { get; private set; }

        public List<byte[]> Push(byte[] buffer, int count)
        {
            var frames = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                byte c = buffer[i];
                if (c == UnitSimulator.StartByte)
                {
                    frame.Clear();
                    sum = 0;
                    escape = false;
                }
                else if (c == UnitSimulator.EndByte)
                {
                    if (sum == 0 && frame.Count > 1)
                    {
                        frames.Add(frame.Take(frame.Count - 1).ToArray());
                    }
                    else if (frame.Count > 0)
                    {
                        BadFrames++;
                    }
                    frame.Clear();
                    sum = 0;
                }
                else if (c == UnitSimulator.EscapeByte)
                {
                    escape = true;
                }
                else
                {
                    if (escape)
                    {
                        c ^= 0xFF;
                        escape = false;
                    }
                    sum += c;
                    frame.Add(c);
                }
            }
            return frames;
        }
    }

    public class UnitSimulator : IDisposable
    {
        public const byte StartByte = 0x0A;
        public const byte EndByte = 0x0D;
        public const byte EscapeByte = 0x1B;

        /// <summary>The unit sends its own requests only after this long without traffic, so Diag has consumed the last reply.</summary>
        private const int QuietGapMs = 250;

        private readonly object sync = new object();
        private readonly TextWriter log;
        private readonly Dictionary<int, PositionReport> positionsByIndex = new Dictionary<int, PositionReport>();
        private readonly List<PositionReport> positions = new List<PositionReport>();
        private readonly List<byte> received = new List<byte>();
        private readonly Dictionary<byte, int> lostReplies = new Dictionary<byte, int>();
        private readonly Dictionary<byte, byte[]> appendedFrames = new Dictionary<byte, byte[]>();
        private TcpListener listener;
        private TcpClient client;
        private DateTime lastTraffic = DateTime.MinValue;
        private byte[] lastRequest;
        private byte[] openFile;
        private byte[][] bitmapRows;
        private int port;

        public UnitSimulator(string dataFile, TextWriter log = null)
        {
            Data = DeviceData.Load(dataFile);
            this.log = TextWriter.Synchronized(log ?? Console.Out);
        }

        public DeviceData Data { get; }
        public int Port => port;
        public bool IsConnected
        {
            get
            {
                lock (sync)
                {
                    return client != null;
                }
            }
        }
        public bool IsRefusing { get; private set; }
        public byte Mode { get; private set; }
        public byte FittingType { get; private set; }
        public bool TransferMode { get; private set; }
        public byte Fork { get; private set; }
        public long ClockOffsetSeconds { get; private set; }
        /// <summary>Unit clock: seconds since 1970-01-01 local wall-clock.</summary>
        public uint UnitClock => (uint)(LocalNowSeconds() + ClockOffsetSeconds);
        public DateTime UnitTime => new DateTime(1970, 1, 1).AddSeconds(UnitClock);
        /// <summary>Measurement index of the survey data the unit announced with 0x41 and the app has not yet acknowledged.</summary>
        public int? PendingSurveyMeasurement { get; private set; }
        public PositionReport SurveyPosition { get; private set; }
        public int BitmapWidth { get; private set; }
        public int BitmapHeight { get; private set; }
        public int BitmapRowsReceived { get; private set; }

        public IReadOnlyList<PositionReport> Positions
        {
            get
            {
                lock (sync)
                {
                    return positions.ToList();
                }
            }
        }

        /// <summary>Command codes of every frame received from the app, in order.</summary>
        public IReadOnlyList<byte> Received
        {
            get
            {
                lock (sync)
                {
                    return received.ToList();
                }
            }
        }

        /// <summary>Address bitmap rows from 0xC3 packets, packed MSB first, 1 = black.</summary>
        public byte[][] BitmapRows
        {
            get
            {
                lock (sync)
                {
                    return bitmapRows?.Select(r => r?.ToArray()).ToArray();
                }
            }
        }

        /// <summary>The next count replies to the request code are lost on the way to the app.</summary>
        public void LoseReplies(byte code, int count)
        {
            lock (sync)
            {
                lostReplies[code] = count;
            }
        }

        /// <summary>The next reply to the request code goes out with the frame of payload behind it, in one write.</summary>
        public void AppendToReply(byte code, byte[] payload)
        {
            lock (sync)
            {
                appendedFrames[code] = payload;
            }
        }

        public void Start(int port)
        {
            this.port = port;
            ClockOffsetSeconds = Data.Device.ClockOffsetSeconds;
            Mode = (byte)Data.Survey.NormalMode;
            Listen();
            Log($"{Data.Device.Name}: listening on 127.0.0.1:{this.port}, {Data.Measurements.Count} measurements");
        }

        public void Stop()
        {
            TcpClient old;
            lock (sync)
            {
                listener?.Stop();
                listener = null;
                old = client;
                client = null;
            }
            old?.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Runs one stdin command (see Program.cs) and returns the text to show.
        /// </summary>
        public string Command(string line)
        {
            string[] words = (line ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }
            int Arg(int i, int fallback) => words.Length > i && int.TryParse(words[i], out int v) ? v : fallback;
            switch (words[0].ToLowerInvariant())
            {
                case "position":
                    return SendOwnRequest(new byte[] { 0x09, (byte)Arg(1, 0x01) }, "position request");
                case "confirm":
                    return SendOwnRequest(new byte[] { 0x09, 0x02 }, "position request to confirm");
                case "bitmap":
                    return SendOwnRequest(new byte[] { 0x43 }, "bitmap request");
                case "data":
                    {
                        int index = Arg(1, 0);
                        if (index < 0 || index >= Data.Measurements.Count)
                        {
                            return $"no measurement {index}";
                        }
                        byte leak = (byte)Arg(2, Data.Measurements[index].LeakState);
                        byte filtering = (byte)Arg(3, 1);
                        lock (sync)
                        {
                            PendingSurveyMeasurement = index;
                        }
                        return SendOwnRequest(new byte[] { 0x41, 0x00, leak, filtering }, $"survey data ready: measurement {index}, leak state {leak}, filtering {filtering}");
                    }
                case "normal":
                    if (Mode == Data.Survey.NormalMode)
                    {
                        return "already in normal mode";
                    }
                    lock (sync)
                    {
                        Mode = (byte)Data.Survey.NormalMode;
                    }
                    return SendOwnRequest(new byte[] { 0xC0, Mode }, $"mode changed to {Mode} (normal)");
                case "mute":
                    {
                        if (words.Length < 2 || !byte.TryParse(words[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte code))
                        {
                            return "mute needs a request code in hex, e.g. mute 17";
                        }
                        int count = Arg(2, 1);
                        LoseReplies(code, count);
                        return $"the next {count} 0x{code:X2} requests go unanswered";
                    }
                case "drop":
                    Stop();
                    IsRefusing = true;
                    return "link dropped, refusing connections";
                case "return":
                    if (IsRefusing)
                    {
                        IsRefusing = false;
                        Listen();
                    }
                    return $"accepting connections on 127.0.0.1:{port}";
                case "status":
                    return Status();
                case "quit":
                    Stop();
                    return "bye";
                case "help":
                    return "commands: position [flags], confirm, bitmap, data [index] [leak] [filtering], normal, mute code [count], drop, return, status, quit";
                default:
                    return $"unknown command '{words[0]}' (try help)";
            }
        }

        public string Status()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{Data.Device.Name} serial {Data.Device.SerialNumber:00000} type {Data.Device.TypeMajor}/{Data.Device.TypeMinor} fw {Data.Device.FirmwareMajor}.{Data.Device.FirmwareMinor}");
            sb.AppendLine($"link: {(IsConnected ? "connected" : IsRefusing ? "dropped, refusing" : "waiting")} on 127.0.0.1:{port}");
            sb.AppendLine($"clock: {UnitTime:yyyy-MM-dd HH:mm:ss} (offset {ClockOffsetSeconds:+0;-0} s)");
            sb.AppendLine($"mode: {Mode}, fitting type: {FittingType}, transfer mode: {(TransferMode ? "on" : "off")}, fork: {Fork}");
            sb.AppendLine($"measurements: {Data.Measurements.Count}, positions received: {Positions.Count}, pending survey measurement: {(PendingSurveyMeasurement.HasValue ? PendingSurveyMeasurement.ToString() : "none")}");
            if (SurveyPosition != null)
            {
                sb.AppendLine($"survey position: {Describe(SurveyPosition)}");
            }
            sb.Append($"bitmap: {(BitmapHeight == 0 ? "none" : $"{BitmapWidth}x{BitmapHeight}, {BitmapRowsReceived} rows received")}");
            return sb.ToString();
        }

        public static byte[] Frame(byte[] payload)
        {
            var frame = new List<byte>(payload.Length + 8) { StartByte };
            byte checksum = 0;
            foreach (byte b in payload)
            {
                checksum -= b;
                AddEscaped(frame, b);
            }
            AddEscaped(frame, checksum);
            frame.Add(EndByte);
            return frame.ToArray();
        }

        private static void AddEscaped(List<byte> frame, byte b)
        {
            if (b == StartByte || b == EndByte || b == EscapeByte)
            {
                frame.Add(EscapeByte);
                b ^= 0xFF;
            }
            frame.Add(b);
        }

        private static long LocalNowSeconds()
        {
            return (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        private void Log(string text)
        {
            log.WriteLine(text);
        }

        private void Listen()
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            lock (sync)
            {
                listener = l;
            }
            Task.Run(() => AcceptLoop(l));
        }

        private async Task AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try
                {
                    c = await l.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                c.NoDelay = true;
                TcpClient old;
                lock (sync)
                {
                    old = client;
                    client = c;
                    openFile = null;
                    lastTraffic = DateTime.UtcNow;
                }
                old?.Close();
                Log(old == null ? "link connected" : "link connected, replacing the previous one");
                new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "PelsaDex link" }.Start();
            }
        }

        private void ReadLoop(TcpClient c)
        {
            var decoder = new FrameDecoder();
            var buffer = new byte[4096];
            try
            {
                NetworkStream stream = c.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (sync)
                    {
                        lastTraffic = DateTime.UtcNow;
                    }
                    int bad = decoder.BadFrames;
                    foreach (byte[] payload in decoder.Push(buffer, n))
                    {
                        byte[] reply;
                        lock (sync)
                        {
                            received.Add(payload[0]);
                            reply = Handle(payload);
                            if (reply != null && lostReplies.GetValueOrDefault(payload[0]) > 0)
                            {
                                lostReplies[payload[0]]--;
                                Log($"tx 0x{reply[0]:X2} lost");
                            }
                            else if (reply != null)
                            {
                                Send(c, reply, appendedFrames.Remove(payload[0], out byte[] appended) ? appended : null);
                            }
                        }
                    }
                    if (decoder.BadFrames != bad)
                    {
                        Log("rx frame with a bad checksum, dropped");
                    }
                }
            }
            catch (Exception)
            {
            }
            bool current;
            lock (sync)
            {
                current = client == c;
                if (current)
                {
                    client = null;
                }
            }
            c.Close();
            if (current)
            {
                Log("link closed");
            }
        }

        private void Send(TcpClient c, byte[] payload, byte[] appended = null)
        {
            byte[] frame = appended == null ? Frame(payload) : Frame(payload).Concat(Frame(appended)).ToArray();
            try
            {
                c.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception e)
            {
                Log($"tx 0x{payload[0]:X2} failed: {e.Message}");
            }
            lastTraffic = DateTime.UtcNow;
        }

        private string SendOwnRequest(byte[] payload, string what)
        {
            TcpClient c;
            lock (sync)
            {
                c = client;
            }
            if (c == null)
            {
                return $"no connection, 0x{payload[0]:X2} {what} not sent";
            }
            WaitForQuietLink();
            lock (sync)
            {
                lastRequest = payload;
                Send(c, payload);
            }
            return $"tx 0x{payload[0]:X2} {what}";
        }

        private void WaitForQuietLink()
        {
            while (true)
            {
                TimeSpan wait;
                lock (sync)
                {
                    wait = lastTraffic.AddMilliseconds(QuietGapMs) - DateTime.UtcNow;
                }
                if (wait <= TimeSpan.Zero)
                {
                    return;
                }
                Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// Handles one request of the app (called under the lock) and returns the reply payload,
        /// or null for the frames the app sends without waiting for a reply.
        /// </summary>
        private byte[] Handle(byte[] p)
        {
            byte code = p[0];
            var r = new List<byte> { (byte)(code | 0x80) };
            switch (code)
            {
                case 0x01:
                    {
                        UnitData d = Data.Device;
                        r.AddRange(BitConverter.GetBytes(d.BatteryMilliVolts));
                        r.AddRange(BitConverter.GetBytes(d.ChargerMilliVolts));
                        r.AddRange(BitConverter.GetBytes((uint)Math.Round(d.BatteryPercent * 1000)));
                        Log($"rx 0x01 voltages: battery {d.BatteryMilliVolts} mV {d.BatteryPercent}%, charger {d.ChargerMilliVolts} mV");
                        break;
                    }
                case 0x02:
                    {
                        uint time = U32(p, 1);
                        ClockOffsetSeconds = time - LocalNowSeconds();
                        r.AddRange(BitConverter.GetBytes(UnitClock));
                        Log($"rx 0x02 set clock: {UnitTime:yyyy-MM-dd HH:mm:ss} (offset now {ClockOffsetSeconds:+0;-0} s)");
                        break;
                    }
                case 0x03:
                    TransferMode = Byte(p, 1) != 0;
                    r.Add(Byte(p, 1));
                    Log($"rx 0x03 transfer mode {(TransferMode ? "on" : "off")}");
                    break;
                case 0x0A:
                    AddLocation(r, U16(p, 1), Byte(p, 3) == 0x01);
                    break;
                case 0x0B:
                    Fork = Byte(p, 1);
                    r.Add(Fork);
                    Log($"rx 0x0B fork {(Fork == 0x02 ? "on" : "off")}");
                    break;
                case 0x16:
                    r.AddRange(BitConverter.GetBytes((ushort)Data.Measurements.Count));
                    Log($"rx 0x16 measurement count: {Data.Measurements.Count}");
                    break;
                case 0x17:
                    AddMeasurement(r, U16(p, 1));
                    break;
                case 0x18:
                    {
                        byte index = Byte(p, 1);
                        int m = index == (byte)Data.Survey.RecordingIndex && PendingSurveyMeasurement.HasValue ? PendingSurveyMeasurement.Value : index;
                        openFile = m < Data.Measurements.Count ? Data.Measurements[m].RecordingBytes : null;
                        r.Add((byte)(openFile != null ? 0x00 : 0x01));
                        Log(openFile != null ? $"rx 0x18 open file of measurement {m}: {Data.Measurements[m].FileName}, {openFile.Length} bytes" : $"rx 0x18 open file {index}: no recording");
                        break;
                    }
                case 0x19:
                    openFile = null;
                    Log("rx 0x19 close file");
                    break;
                case 0x1A:
                    {
                        uint address = U32(p, 1);
                        uint size = U32(p, 5);
                        int length = openFile == null || address >= openFile.Length ? 0 : (int)Math.Min(size, openFile.Length - address);
                        if (Data.Device.FileBytesPerSecond > 0)
                        {
                            Thread.Sleep(length * 1000 / Data.Device.FileBytesPerSecond);
                        }
                        r.AddRange(BitConverter.GetBytes(address));
                        r.AddRange(BitConverter.GetBytes(length));
                        if (length > 0)
                        {
                            r.AddRange(new ArraySegment<byte>(openFile, (int)address, length));
                        }
                        // Diag checks the negated sum of every reply byte before it, reply code included.
                        int checksum = 0;
                        foreach (byte b in r)
                        {
                            checksum -= b;
                        }
                        r.AddRange(BitConverter.GetBytes(checksum));
                        Log($"rx 0x1A read file at {address}: {length} bytes{(openFile == null ? " (no file open)" : string.Empty)}");
                        break;
                    }
                case 0x1E:
                    Log("rx 0x1E exit USB mode");
                    break;
                case 0x20:
                    {
                        UnitData d = Data.Device;
                        byte second = (byte)(d.TypeMinor & 0x3F);
                        second |= (byte)((d.TypeMajor & 0x200) != 0 ? 0x80 : 0);
                        second |= (byte)((d.TypeMajor & 0x100) != 0 ? 0x40 : 0);
                        r.Add((byte)d.TypeMajor);
                        r.Add(second);
                        r.Add((byte)d.FirmwareMajor);
                        r.Add((byte)d.FirmwareMinor);
                        r.AddRange(BitConverter.GetBytes((ushort)d.SerialNumber));
                        r.AddRange(BitConverter.GetBytes(UnitClock));
                        Log($"rx 0x20 device info: type {d.TypeMajor}/{d.TypeMinor}, fw {d.FirmwareMajor}.{d.FirmwareMinor}, serial {d.SerialNumber:00000}, clock {UnitTime:yyyy-MM-dd HH:mm:ss}");
                        break;
                    }
                case 0x23:
                    Log($"rx 0x23 write data to address {U32(p, 1)}: {p.Length - 9} bytes");
                    break;
                case 0x40:
                    Mode = Byte(p, 1);
                    FittingType = Byte(p, 2);
                    r.Add(Mode);
                    Log($"rx 0x40 set mode {Mode}{(Mode == Data.Survey.NormalMode ? " (normal)" : " (survey)")}, fitting type {FittingType}");
                    break;
                case 0x42:
                    Log($"rx 0x42 got all survey data{(PendingSurveyMeasurement.HasValue ? $": measurement {PendingSurveyMeasurement} delivered" : string.Empty)}");
                    PendingSurveyMeasurement = null;
                    Answered(0x41);
                    break;
                case 0x45:
                    Log("rx 0x45 resend last request" + (lastRequest == null ? ": none open" : string.Empty));
                    if (lastRequest != null)
                    {
                        byte[] again = lastRequest;
                        Task.Run(() => Log(SendOwnRequest(again, "(re-sent)")));
                    }
                    break;
                case 0x89:
                    ReceivePosition(p);
                    return null;
                case 0xC3:
                    ReceiveBitmap(p);
                    return null;
                default:
                    if ((code & 0x80) != 0)
                    {
                        Log($"rx 0x{code:X2} unexpected reply code, ignored");
                        return null;
                    }
                    Log($"rx 0x{code:X2} unknown request, empty reply");
                    break;
            }
            return r.ToArray();
        }

        /// <summary>
        /// Forgets the unit's last own request once the app has answered it, so 0x45 re-sends only
        /// a request still open.
        /// </summary>
        private void Answered(byte request)
        {
            if (lastRequest != null && lastRequest[0] == request)
            {
                lastRequest = null;
            }
        }

        private MeasurementData Resolve(int index, out int resolved)
        {
            resolved = index == Data.Survey.MeasurementIndex && PendingSurveyMeasurement.HasValue ? PendingSurveyMeasurement.Value : index;
            return resolved < Data.Measurements.Count ? Data.Measurements[resolved] : null;
        }

        private void AddMeasurement(List<byte> r, ushort index)
        {
            MeasurementData m = Resolve(index, out int resolved);
            bool gain = (Data.Device.FirmwareMajor == 1 && Data.Device.FirmwareMinor > 9) || Data.Device.FirmwareMajor >= 2;
            byte[] name = m?.RecordingBytes != null ? Encoding.ASCII.GetBytes(m.FileName) : Array.Empty<byte>();
            if (name.Length > 238)
            {
                Array.Resize(ref name, 238);
            }
            r.Add((byte)(16 + (gain ? 1 : 0) + name.Length));
            r.Add(m?.Min ?? 0);
            r.Add(m?.Max ?? 0);
            r.Add(m?.Mean ?? 0);
            r.AddRange(BitConverter.GetBytes(m?.HpHz ?? 0));
            r.AddRange(BitConverter.GetBytes(m?.LpHz ?? 0));
            if (gain)
            {
                r.Add(m?.Gain ?? 0);
            }
            r.AddRange(BitConverter.GetBytes(m?.LocalSeconds ?? 0));
            r.AddRange(BitConverter.GetBytes(m?.FileSize ?? (uint)(m?.RecordingBytes?.Length ?? 0)));
            r.AddRange(name);
            Log(m == null
                ? $"rx 0x17 measurement {index}: none, empty record"
                : $"rx 0x17 measurement {resolved}: min {m.Min} max {m.Max} mean {m.Mean}, {m.HpHz}-{m.LpHz} Hz, {m.Time:yyyy-MM-dd HH:mm:ss}, {(name.Length > 0 ? $"{m.FileName} {m.RecordingBytes.Length} bytes" : "no recording")}");
        }

        private void AddLocation(List<byte> r, ushort index, bool extended)
        {
            MeasurementData m = Resolve(index, out int resolved);
            double lat = m?.Latitude ?? 0;
            double lon = m?.Longitude ?? 0;
            string address = m?.Address;
            PositionReport written = m == null ? null : resolved != index ? SurveyPosition : positionsByIndex.GetValueOrDefault(resolved);
            if (written != null)
            {
                lat = written.Latitude;
                lon = written.Longitude;
                address = written.Address;
            }
            r.AddRange(BitConverter.GetBytes(lat));
            r.AddRange(BitConverter.GetBytes(lon));
            if (extended)
            {
                byte[] text = Encoding.UTF8.GetBytes(address ?? string.Empty);
                if (text.Length > 255)
                {
                    Array.Resize(ref text, 255);
                }
                r.AddRange(BitConverter.GetBytes(index));
                r.Add((byte)(text.Length > 0 ? 0x02 : 0x01));
                r.Add((byte)text.Length);
                r.AddRange(text);
            }
            Log($"rx 0x0A location of measurement {(m == null ? index : resolved)}{(extended ? " (extended)" : string.Empty)}: " +
                (lat == 0 && lon == 0 ? "none" : $"{Coordinates(lat, lon)}{(extended && !string.IsNullOrEmpty(address) ? $" '{address}'" : string.Empty)}"));
        }

        private void ReceivePosition(byte[] p)
        {
            var report = new PositionReport
            {
                Latitude = p.Length >= 17 ? BitConverter.ToDouble(p, 1) : 0,
                Longitude = p.Length >= 17 ? BitConverter.ToDouble(p, 9) : 0,
                Index = U16(p, 17)
            };
            if (p.Length > 19)
            {
                report.Flags = p[19];
                int length = Byte(p, 20);
                if ((p[19] & 0x02) != 0 && p.Length >= 21 + length)
                {
                    report.Address = Encoding.UTF8.GetString(p, 21, length);
                }
            }
            positions.Add(report);
            if (report.Index == PositionReport.RequestIndex)
            {
                SurveyPosition = report;
                Answered(0x09);
            }
            else
            {
                positionsByIndex[report.Index] = report;
            }
            Log($"rx 0x89 position {Describe(report)}");
        }

        private void ReceiveBitmap(byte[] p)
        {
            int height = Byte(p, 1);
            int width = (short)U16(p, 2);
            int startRow = Byte(p, 4);
            int rows = Byte(p, 5);
            if (startRow == 0 || bitmapRows == null || height != BitmapHeight || width != BitmapWidth)
            {
                bitmapRows = new byte[height][];
                BitmapHeight = height;
                BitmapWidth = width;
                BitmapRowsReceived = 0;
            }
            int rowLength = rows > 0 ? (p.Length - 6) / rows : 0;
            for (int i = 0; i < rows && startRow + i < height; i++)
            {
                bitmapRows[startRow + i] = p.Skip(6 + i * rowLength).Take(rowLength).ToArray();
                BitmapRowsReceived++;
            }
            if (BitmapRowsReceived >= height)
            {
                Answered(0x43);
            }
            Log($"rx 0xC3 bitmap rows {startRow}-{startRow + rows - 1} of {height}, width {width}" +
                (BitmapRowsReceived >= height ? $": bitmap {width}x{height} complete, {bitmapRows.Sum(r => r?.Sum(b => BitOperations.PopCount(b)) ?? 0)} black pixels" : string.Empty));
        }

        private static string Describe(PositionReport report)
        {
            string target = report.Index == PositionReport.RequestIndex ? "for the unit's request" : $"for measurement {report.Index}";
            string flags = report.Flags.HasValue ? $", flags 0x{report.Flags:X2}{(report.Confirmed ? " confirmed" : string.Empty)}" : string.Empty;
            string address = report.Address != null ? $", '{report.Address}'" : string.Empty;
            return $"{target}: {Coordinates(report.Latitude, report.Longitude)}{flags}{address}";
        }

        private static string Coordinates(double lat, double lon)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.#####}, {1:0.#####}", lat, lon);
        }

        private static byte Byte(byte[] p, int at)
        {
            return at < p.Length ? p[at] : (byte)0;
        }

        private static ushort U16(byte[] p, int at)
        {
            return (ushort)(Byte(p, at) | Byte(p, at + 1) << 8);
        }

        private static uint U32(byte[] p, int at)
        {
            return (uint)(U16(p, at) | U16(p, at + 2) << 16);
        }
    }
}
