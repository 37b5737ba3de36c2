// Stand-in support (not Unity): writes and reads 8-bit RGBA PNG files for Texture2D.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        static readonly uint[] crcTable = new uint[256];
        static Png() { for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; crcTable[n] = c; } }
        static uint Crc(byte[] data, int start, int length) { uint c = 0xFFFFFFFF; for (int i = start; i < start + length; i++) c = crcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFF; }
        static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            BigEndian(s, (uint)data.Length);
            byte[] body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length); BigEndian(s, Crc(body, 0, body.Length));
        }

        /// <summary>Rows go top first in the file, while texture row 0 is the bottom.</summary>
        public static byte[] Encode(Texture2D texture)
        {
            int w = texture.width, h = texture.height;
            byte[] raw = new byte[(w * 4 + 1) * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = texture.GetPixel(x, h - 1 - y);
                    int o = y * (w * 4 + 1) + 1 + x * 4; raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            using MemoryStream output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            MemoryStream header = new MemoryStream(); BigEndian(header, (uint)w); BigEndian(header, (uint)h); header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(output, "IHDR", header.ToArray());
            using (MemoryStream packed = new MemoryStream()) { using (ZLibStream z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length); Chunk(output, "IDAT", packed.ToArray()); }
            Chunk(output, "IEND", new byte[0]);
            return output.ToArray();
        }

        /// <summary>Reads non-interlaced 8-bit greyscale, RGB or RGBA images; false for anything else.</summary>
        public static bool Decode(byte[] data, Texture2D texture)
        {
            // Only PNG data is read here, while Unity's LoadImage also accepts JPG.
            if (data == null || data.Length < 33 || data[0] != 137 || data[1] != 80) return false;
            int w = 0, h = 0, type = 0; MemoryStream idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int length = data[p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3];
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                // This stub needs bit depth 8 and no interlacing, and it decodes only colour types
                // 0, 2 and 6. Unity also reads palette and greyscale-with-alpha PNGs.
                if (kind == "IHDR") { w = data[p + 8] << 24 | data[p + 9] << 16 | data[p + 10] << 8 | data[p + 11]; h = data[p + 12] << 24 | data[p + 13] << 16 | data[p + 14] << 8 | data[p + 15]; if (data[p + 16] != 8 || data[p + 20] != 0) return false; type = data[p + 17]; }
                else if (kind == "IDAT") idat.Write(data, p + 8, length);
                p += 12 + length;
            }
            int channels = type == 6 ? 4 : type == 2 ? 3 : type == 0 ? 1 : 0;
            if (channels == 0 || w <= 0 || h <= 0) return false;
            idat.Position = 0; MemoryStream raw = new MemoryStream(); using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] bytes = raw.ToArray(); int stride = w * channels; byte[] previous = new byte[stride], row = new byte[stride];
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                int filter = bytes[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? row[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0, v = bytes[y * (stride + 1) + 1 + i];
                    int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                    row[i] = (byte)(v + (filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0));
                }
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    pixels[(h - 1 - y) * w + x] = channels == 1 ? new Color32(row[o], row[o], row[o], 255) : new Color32(row[o], row[o + 1], row[o + 2], channels == 4 ? row[o + 3] : (byte)255);
                }
                (previous, row) = (row, previous);
            }
            texture.SetAll(w, h, pixels);
            return true;
        }
    }
}
