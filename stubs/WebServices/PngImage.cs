// Stand-in for the static map service's image output: an RGB picture with a minimal PNG encoder
// (8-bit truecolour, no filtering, deflate through ZLibStream).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace WebServices
{
    public class PngImage
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        private readonly byte[] _pixels;

        public PngImage(int width, int height, uint background)
        {
            Width = width;
            Height = height;
            _pixels = new byte[width * height * 3];
            FillRect(0, 0, width, height, background);
        }

        public int Width { get; }

        public int Height { get; }

        public void SetPixel(int x, int y, uint rgb)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height)
            {
                return;
            }
            int i = (y * Width + x) * 3;
            _pixels[i] = (byte)(rgb >> 16);
            _pixels[i + 1] = (byte)(rgb >> 8);
            _pixels[i + 2] = (byte)rgb;
        }

        public void FillRect(int x0, int y0, int width, int height, uint rgb)
        {
            for (int y = y0; y < y0 + height; y++)
            {
                for (int x = x0; x < x0 + width; x++)
                {
                    SetPixel(x, y, rgb);
                }
            }
        }

        public void FillCircle(int cx, int cy, int radius, uint rgb)
        {
            for (int y = -radius; y <= radius; y++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    if (x * x + y * y <= radius * radius)
                    {
                        SetPixel(cx + x, cy + y, rgb);
                    }
                }
            }
        }

        public byte[] Encode()
        {
            using var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)Width);
            WriteBigEndian(header, 4, (uint)Height);
            header[8] = 8;  // bit depth
            header[9] = 2;  // truecolour RGB
            WriteChunk(png, "IHDR", header);

            using (var data = new MemoryStream())
            {
                using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true))
                {
                    for (int y = 0; y < Height; y++)
                    {
                        zlib.WriteByte(0);  // filter: none
                        zlib.Write(_pixels, y * Width * 3, Width * 3);
                    }
                }
                WriteChunk(png, "IDAT", data.ToArray());
            }
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var buffer = new byte[12 + data.Length];
            WriteBigEndian(buffer, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, buffer, 4);
            data.CopyTo(buffer, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }
            WriteBigEndian(buffer, 8 + data.Length, crc ^ 0xFFFFFFFF);
            stream.Write(buffer);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
