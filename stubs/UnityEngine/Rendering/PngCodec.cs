// Part of the Texture2D stand-in: a small PNG encoder (8-bit RGBA) and decoder (non-interlaced; grey, RGB, palette, with alpha), for EncodeToPNG and LoadImage.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class PngCodec
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>Pixels are in Unity's order (bottom row first); PNG rows go top first.</summary>
        internal static byte[] Encode(int width, int height, Color32[] pixels)
        {
            var raw = new byte[height * (width * 4 + 1)];
            int o = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[row * width + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    raw[o++] = c.a;
                }
            }
            var output = new MemoryStream();
            output.Write(Signature, 0, Signature.Length);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            // Every texture is written as 8-bit RGBA, colour type 6, whatever its format; Unity
            // writes RGB24 textures without an alpha channel.
            header[9] = 6;
            WriteChunk(output, "IHDR", header);
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) zlib.Write(raw, 0, raw.Length);
            WriteChunk(output, "IDAT", compressed.ToArray());
            WriteChunk(output, "IEND", new byte[0]);
            return output.ToArray();
        }

        /// <summary>
        /// Unity's LoadImage also reads JPG data, but here anything that is not a PNG gives false.
        /// </summary>
        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data == null || data.Length < Signature.Length + 12) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;

            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, transparency = null;
            var idat = new MemoryStream();
            int pos = Signature.Length;
            while (pos + 8 <= data.Length)
            {
                int length = (int)ReadBigEndian(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (length < 0 || start + length + 4 > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = (int)ReadBigEndian(data, start);
                        height = (int)ReadBigEndian(data, start + 4);
                        bitDepth = data[start + 8];
                        colorType = data[start + 9];
                        interlace = data[start + 12];
                        break;
                    case "PLTE":
                        palette = new byte[length];
                        Array.Copy(data, start, palette, 0, length);
                        break;
                    case "tRNS":
                        transparency = new byte[length];
                        Array.Copy(data, start, transparency, 0, length);
                        break;
                    case "IDAT":
                        idat.Write(data, start, length);
                        break;
                }
                pos = start + length + 4;
                if (type == "IEND") break;
            }

            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            bool depthOk = bitDepth == 8 || (bitDepth == 16 && colorType != 3) || (bitDepth < 8 && (colorType == 0 || colorType == 3) && (bitDepth == 1 || bitDepth == 2 || bitDepth == 4));
            if (width <= 0 || height <= 0 || channels == 0 || !depthOk || interlace != 0 || (colorType == 3 && palette == null)) return false;

            int bitsPerPixel = channels * bitDepth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[height * (stride + 1)];
            try
            {
                idat.Position = 0;
                using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = zlib.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return false;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }

            var rows = new byte[height][];
            var previous = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                var line = new byte[stride];
                Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                if (!Unfilter(filter, line, previous, bpp)) return false;
                rows[y] = line;
                previous = line;
            }

            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                byte[] line = rows[y];
                int target = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    pixels[target + x] = ReadPixel(line, x, colorType, bitDepth, channels, palette, transparency);
                }
            }
            return true;
        }

        static Color32 ReadPixel(byte[] line, int x, int colorType, int bitDepth, int channels, byte[] palette, byte[] transparency)
        {
            if (bitDepth < 8)
            {
                int bit = x * bitDepth;
                int value = (line[bit / 8] >> (8 - bitDepth - bit % 8)) & ((1 << bitDepth) - 1);
                if (colorType == 3) return FromPalette(value, palette, transparency);
                byte grey = (byte)(value * 255 / ((1 << bitDepth) - 1));
                bool keyed = transparency != null && transparency.Length >= 2 && ((transparency[0] << 8) | transparency[1]) == value;
                return new Color32(grey, grey, grey, keyed ? (byte)0 : (byte)255);
            }
            int size = bitDepth / 8;
            int offset = x * channels * size;
            byte Sample(int channel) => line[offset + channel * size];
            int Full(int channel) => size == 2 ? (line[offset + channel * 2] << 8) | line[offset + channel * 2 + 1] : line[offset + channel];
            bool Keyed(params int[] samples)
            {
                if (transparency == null || transparency.Length < samples.Length * 2) return false;
                for (int i = 0; i < samples.Length; i++)
                {
                    int key = (transparency[i * 2] << 8) | transparency[i * 2 + 1];
                    if (size == 1) key &= 0xFF;
                    if (key != samples[i]) return false;
                }
                return true;
            }
            switch (colorType)
            {
                case 0: return new Color32(Sample(0), Sample(0), Sample(0), Keyed(Full(0)) ? (byte)0 : (byte)255);
                case 2: return new Color32(Sample(0), Sample(1), Sample(2), Keyed(Full(0), Full(1), Full(2)) ? (byte)0 : (byte)255);
                case 3: return FromPalette(line[x], palette, transparency);
                case 4: return new Color32(Sample(0), Sample(0), Sample(0), Sample(1));
                default: return new Color32(Sample(0), Sample(1), Sample(2), Sample(3));
            }
        }

        static Color32 FromPalette(int index, byte[] palette, byte[] transparency)
        {
            if (index * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
            byte alpha = transparency != null && index < transparency.Length ? transparency[index] : (byte)255;
            return new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha);
        }

        static bool Unfilter(int filter, byte[] line, byte[] previous, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0;
                int up = previous[i];
                int upLeft = i >= bpp ? previous[i - bpp] : 0;
                switch (filter)
                {
                    case 0: break;
                    case 1: line[i] = (byte)(line[i] + left); break;
                    case 2: line[i] = (byte)(line[i] + up); break;
                    case 3: line[i] = (byte)(line[i] + (left + up) / 2); break;
                    case 4: line[i] = (byte)(line[i] + Paeth(left, up, upLeft)); break;
                    default: return false;
                }
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            return pb <= pc ? b : c;
        }

        static void WriteChunk(Stream output, string type, byte[] data)
        {
            var header = new byte[8];
            WriteBigEndian(header, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, header, 4);
            output.Write(header, 0, 8);
            output.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = CrcTable[(crc ^ header[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var footer = new byte[4];
            WriteBigEndian(footer, 0, crc ^ 0xFFFFFFFF);
            output.Write(footer, 0, 4);
        }

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        static uint ReadBigEndian(byte[] buffer, int offset) =>
            (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
    }
}
