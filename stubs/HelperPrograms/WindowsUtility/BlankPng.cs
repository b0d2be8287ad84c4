// Part of the Windows utility stand-in: the desktop screenshot it writes, a black PNG of the screen's size.
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Writes an 8-bit RGB PNG whose pixels are all black.
/// </summary>
public static class BlankPng
{
    public static void Write(string path, int width, int height)
    {
        using (var file = File.Create(path))
        {
            file.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

            var header = new MemoryStream();
            WriteBigEndian(header, (uint)width);
            WriteBigEndian(header, (uint)height);
            // Bit depth 8, colour type 2 (RGB), deflate, no filter method, no interlace.
            header.Write(new byte[] { 8, 2, 0, 0, 0 });
            WriteChunk(file, "IHDR", header.ToArray());

            // Each row is its filter byte (0, none) and three zero bytes a pixel.
            var pixels = new MemoryStream();
            using (var deflate = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 3];
                for (var y = 0; y < height; y++)
                {
                    deflate.Write(row);
                }
            }

            WriteChunk(file, "IDAT", pixels.ToArray());
            WriteChunk(file, "IEND", new byte[0]);
        }
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        WriteBigEndian(stream, (uint)data.Length);
        stream.Write(typeBytes);
        stream.Write(data);
        WriteBigEndian(stream, Crc32(Crc32(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF);
    }

    private static uint Crc32(uint crc, byte[] bytes)
    {
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
        }

        return crc;
    }

    private static void WriteBigEndian(Stream stream, uint value)
    {
        stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
    }
}
