/*
 * Encodes an RGB buffer as a PNG made of the signature, an IHDR chunk for 8-bit truecolor, one
 * IDAT chunk holding the whole image as a zlib stream, and IEND. Each row is stored with the Up
 * filter, as its difference from the row above, so a row equal to the one above becomes all zeros.
 * The zlib stream is DeflateStream output framed by a header and an Adler-32 checksum. Every chunk
 * gets a CRC-32 from a table built once.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace FenraTix.Networking.Master
{
    /// <summary>Writes plain 24-bit PNG files, so a game can put its world top down on the
    /// master server's website without shipping an image library with it.</summary>
    public static class PngWriter
    {
        static readonly uint[] CrcTable = CreateCrcTable();

        /// <summary>Rows are given top down, three bytes a pixel, red first.</summary>
        public static byte[] Encode(int width, int height, byte[] rgb)
        {
            using var output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            // Bit depth 8 and color type 2 (truecolor); compression, filter and interlace stay
            // zero.
            header[8] = 8;
            header[9] = 2;
            WriteChunk(output, "IHDR", header);

            int rowBytes = width * 3;
            // One filter byte comes before each row; rgb must hold at least width*height*3 bytes.
            byte[] raw = new byte[(rowBytes + 1) * height];
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * (rowBytes + 1);
                raw[rowStart] = 2; // the same pixel above
                for (int i = 0; i < rowBytes; i++)
                {
                    int at = y * rowBytes + i;
                    // Differences wrap in a byte: 200 under 190 stores 10, and 10 under 250 stores
                    // 16. The first row is stored as it is, because there is no row above.
                    raw[rowStart + 1 + i] = (byte)(rgb[at] - (y > 0 ? rgb[at - rowBytes] : 0));
                }
            }
            using var compressed = new MemoryStream();
            // DeflateStream writes raw deflate, so the zlib header and the trailing Adler-32 are
            // added by hand around it.
            compressed.WriteByte(0x78);
            compressed.WriteByte(0x9C);
            // Disposing the deflate stream writes its final block before the checksum follows;
            // leaveOpen keeps compressed usable afterwards.
            using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                deflate.Write(raw, 0, raw.Length);
            var checksum = new byte[4];
            WriteBigEndian(checksum, 0, Adler32(raw));
            compressed.Write(checksum, 0, 4);
            WriteChunk(output, "IDAT", compressed.ToArray());
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            stream.Write(length, 0, 4);
            var body = new byte[4 + data.Length];
            // The CRC covers the four type characters and the data, not the length.
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            stream.Write(body, 0, body.Length);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, Crc(body));
            stream.Write(crc, 0, 4);
        }

        static void WriteBigEndian(byte[] buffer, int at, uint value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }

        static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte value in data)
            {
                // Example: the bytes 1 and 2 give a = 2 then 4 and b = 2 then 6, so the result is
                // 0x00060004.
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        static uint Crc(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte value in data)
                crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        static uint[] CreateCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
