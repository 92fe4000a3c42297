// Stand-in for Unity's ImageConversion (LoadImage, EncodeToPNG, EncodeToJPG) and Texture2D.LoadRawTextureData:
// not the real engine. PNG is read and written for real (8-bit images; zlib from System.IO.Compression); JPEG is
// written as a plain baseline file, and of a JPEG that is read only its size is taken (the pixels stay blank).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// markNonReadable is ignored here and the pixels stay readable. Unity, given true, marks
        /// the texture as no longer readable after loading.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 8)
            {
                return false;
            }
            try
            {
                return Png.Read(tex, data) || Jpeg.ReadSize(tex, data);
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Every texture is written as 8-bit RGBA whatever its format. Unity writes an RGB24
        /// texture without an alpha channel.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => Png.Write(tex);

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Jpeg.Write(tex, Mathf.Clamp(quality, 1, 100));
    }

    public sealed partial class Texture2D
    {
        // Raw pixel bytes in this texture's format, rows from the bottom up.
        public void LoadRawTextureData(byte[] data)
        {
            var size = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            if (data == null || data.Length < width * height * size)
            {
                // Unity reports this shortfall with a UnityException that carries the same
                // message. This stub throws ArgumentException, so a catch written for one does not
                // catch the other.
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            var pixels = RawPixels;
            for (var i = 0; i < width * height; i++)
            {
                var o = i * size;
                // Formats other than the four named here are read as four bytes per pixel in R, G,
                // B, A order, and the size check above uses four bytes for them too. Unity reads
                // the data in the texture's own layout, for example two bytes per pixel for
                // RGB565, or block data for compressed formats.
                pixels[i] = format switch
                {
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, data[o]),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                };
            }
        }
    }

    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = MakeCrcTable();

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        private static uint Crc(byte[] data, int offset, int length)
        {
            var c = 0xFFFFFFFFu;
            for (var i = offset; i < offset + length; i++)
            {
                c = CrcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            }
            return c ^ 0xFFFFFFFFu;
        }

        private static int Int(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

        private static void WriteInt(Stream s, int v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static void WriteChunk(Stream s, string type, byte[] body)
        {
            var chunk = new byte[4 + body.Length];
            for (var i = 0; i < 4; i++)
            {
                chunk[i] = (byte)type[i];
            }
            Array.Copy(body, 0, chunk, 4, body.Length);
            WriteInt(s, body.Length);
            s.Write(chunk, 0, chunk.Length);
            WriteInt(s, (int)Crc(chunk, 0, chunk.Length));
        }

        internal static byte[] Write(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var pixels = tex.RawPixels;
            var raw = new byte[h * (1 + w * 4)];
            for (var y = 0; y < h; y++)
            {
                var row = y * (1 + w * 4);
                var source = (h - 1 - y) * w;
                for (var x = 0; x < w; x++)
                {
                    var p = pixels[source + x];
                    var o = row + 1 + x * 4;
                    raw[o] = p.r;
                    raw[o + 1] = p.g;
                    raw[o + 2] = p.b;
                    raw[o + 3] = p.a;
                }
            }
            using var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
            {
                z.Write(raw, 0, raw.Length);
            }
            using var file = new MemoryStream();
            file.Write(Signature, 0, Signature.Length);
            var header = new byte[13];
            header[0] = (byte)(w >> 24);
            header[1] = (byte)(w >> 16);
            header[2] = (byte)(w >> 8);
            header[3] = (byte)w;
            header[4] = (byte)(h >> 24);
            header[5] = (byte)(h >> 16);
            header[6] = (byte)(h >> 8);
            header[7] = (byte)h;
            header[8] = 8;
            header[9] = 6;
            WriteChunk(file, "IHDR", header);
            WriteChunk(file, "IDAT", packed.ToArray());
            WriteChunk(file, "IEND", Array.Empty<byte>());
            return file.ToArray();
        }

        internal static bool Read(Texture2D tex, byte[] data)
        {
            for (var i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            int w = 0, h = 0, depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null;
            byte[] transparency = null;
            using var idat = new MemoryStream();
            var at = 8;
            while (at + 8 <= data.Length)
            {
                var length = Int(data, at);
                var type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                var body = at + 8;
                switch (type)
                {
                    case "IHDR":
                        w = Int(data, body);
                        h = Int(data, body + 4);
                        depth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE":
                        palette = new byte[length];
                        Array.Copy(data, body, palette, 0, length);
                        break;
                    case "tRNS":
                        transparency = new byte[length];
                        Array.Copy(data, body, transparency, 0, length);
                        break;
                    case "IDAT":
                        idat.Write(data, body, length);
                        break;
                }
                if (type == "IEND")
                {
                    break;
                }
                at = body + length + 4;
            }
            if (w <= 0 || h <= 0)
            {
                return false;
            }
            tex.Reinitialize(w, h);
            if (depth != 8 || interlace != 0)
            {
                return true; // only the size of such an image is taken
            }
            var channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0)
            {
                return true;
            }
            idat.Position = 0;
            var stride = w * channels;
            var raw = new byte[h * (stride + 1)];
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                var read = 0;
                int n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0)
                {
                    read += n;
                }
            }
            var previous = new byte[stride];
            var line = new byte[stride];
            var pixels = tex.RawPixels;
            for (var y = 0; y < h; y++)
            {
                var filter = raw[y * (stride + 1)];
                for (var i = 0; i < stride; i++)
                {
                    var x = raw[y * (stride + 1) + 1 + i];
                    var a = i >= channels ? line[i - channels] : 0;
                    var b = previous[i];
                    var c = i >= channels ? previous[i - channels] : 0;
                    line[i] = filter switch
                    {
                        1 => (byte)(x + a),
                        2 => (byte)(x + b),
                        3 => (byte)(x + (a + b) / 2),
                        4 => (byte)(x + Paeth(a, b, c)),
                        _ => x,
                    };
                }
                var target = (h - 1 - y) * w;
                for (var px = 0; px < w; px++)
                {
                    var o = px * channels;
                    pixels[target + px] = colorType switch
                    {
                        0 => new Color32(line[o], line[o], line[o], 255),
                        2 => new Color32(line[o], line[o + 1], line[o + 2], 255),
                        3 => palette != null && line[o] * 3 + 2 < palette.Length
                            ? new Color32(palette[line[o] * 3], palette[line[o] * 3 + 1], palette[line[o] * 3 + 2], transparency != null && line[o] < transparency.Length ? transparency[line[o]] : (byte)255)
                            : new Color32(0, 0, 0, 255),
                        4 => new Color32(line[o], line[o], line[o], line[o + 1]),
                        _ => new Color32(line[o], line[o + 1], line[o + 2], line[o + 3]),
                    };
                }
                (previous, line) = (line, previous);
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            var p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    // A baseline JPEG writer: YCbCr without subsampling, one flat quantization table set by the quality, and
    // Huffman tables of fixed-length codes (4 bits for DC categories, 8 bits for AC run/size symbols).
    internal static class Jpeg
    {
        private static readonly int[] ZigZag = MakeZigZag();

        private static int[] MakeZigZag()
        {
            var order = new int[64];
            int i = 0, x = 0, y = 0;
            var up = true;
            while (i < 64)
            {
                order[i++] = y * 8 + x;
                if (up)
                {
                    if (x == 7)
                    {
                        y++;
                        up = false;
                    }
                    else if (y == 0)
                    {
                        x++;
                        up = false;
                    }
                    else
                    {
                        x++;
                        y--;
                    }
                }
                else
                {
                    if (y == 7)
                    {
                        x++;
                        up = true;
                    }
                    else if (x == 0)
                    {
                        y++;
                        up = true;
                    }
                    else
                    {
                        x--;
                        y++;
                    }
                }
            }
            return order;
        }

        internal static bool ReadSize(Texture2D tex, byte[] data)
        {
            if (data[0] != 0xFF || data[1] != 0xD8)
            {
                return false;
            }
            var at = 2;
            while (at + 9 < data.Length)
            {
                if (data[at] != 0xFF)
                {
                    return false;
                }
                var marker = data[at + 1];
                var length = (data[at + 2] << 8) | data[at + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    var h = (data[at + 5] << 8) | data[at + 6];
                    var w = (data[at + 7] << 8) | data[at + 8];
                    tex.Reinitialize(w, h);
                    return w > 0 && h > 0;
                }
                at += 2 + length;
            }
            return false;
        }

        private sealed class BitWriter
        {
            public readonly MemoryStream Out = new MemoryStream();
            private int buffer;
            private int count;

            public void Write(int bits, int length)
            {
                for (var i = length - 1; i >= 0; i--)
                {
                    buffer = (buffer << 1) | ((bits >> i) & 1);
                    if (++count == 8)
                    {
                        Flush();
                    }
                }
            }

            private void Flush()
            {
                Out.WriteByte((byte)buffer);
                if (buffer == 0xFF)
                {
                    Out.WriteByte(0);
                }
                buffer = 0;
                count = 0;
            }

            public void Pad()
            {
                while (count != 0)
                {
                    Write(1, 1);
                }
            }
        }

        // AC symbols in table order: EOB, ZRL, then run/size pairs; each symbol's code is its index (8 bits).
        private static readonly byte[] AcSymbols = MakeAcSymbols();

        private static byte[] MakeAcSymbols()
        {
            var symbols = new byte[162];
            symbols[0] = 0x00;
            symbols[1] = 0xF0;
            var i = 2;
            for (var run = 0; run < 16; run++)
            {
                for (var size = 1; size <= 10; size++)
                {
                    symbols[i++] = (byte)((run << 4) | size);
                }
            }
            return symbols;
        }

        private static int AcCode(int symbol) => symbol == 0x00 ? 0 : symbol == 0xF0 ? 1 : 2 + (symbol >> 4) * 10 + (symbol & 15) - 1;

        private static int Category(int v)
        {
            v = Math.Abs(v);
            var n = 0;
            while (v > 0)
            {
                n++;
                v >>= 1;
            }
            return n;
        }

        private static int Bits(int v, int category) => v >= 0 ? v : v + (1 << category) - 1;

        private static void Segment(Stream s, int marker, byte[] body)
        {
            s.WriteByte(0xFF);
            s.WriteByte((byte)marker);
            s.WriteByte((byte)((body.Length + 2) >> 8));
            s.WriteByte((byte)(body.Length + 2));
            s.Write(body, 0, body.Length);
        }

        internal static byte[] Write(Texture2D tex, int quality)
        {
            int w = tex.width, h = tex.height;
            var q = Math.Max(1, (int)Math.Round(1 + (100 - quality) * 0.6));
            using var file = new MemoryStream();
            file.WriteByte(0xFF);
            file.WriteByte(0xD8);
            Segment(file, 0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            var dqt = new byte[65];
            for (var i = 1; i < 65; i++)
            {
                dqt[i] = (byte)q;
            }
            Segment(file, 0xDB, dqt);
            Segment(file, 0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
            var dht = new byte[1 + 16 + 12 + 1 + 16 + 162];
            dht[0] = 0x00;
            dht[1 + 3] = 12;
            for (var i = 0; i < 12; i++)
            {
                dht[17 + i] = (byte)i;
            }
            dht[29] = 0x10;
            dht[30 + 7] = 162;
            Array.Copy(AcSymbols, 0, dht, 46, 162);
            Segment(file, 0xC4, dht);
            Segment(file, 0xDA, new byte[] { 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });
            var bits = new BitWriter();
            var pixels = tex.RawPixels;
            var previousDc = new int[3];
            var block = new float[3][] { new float[64], new float[64], new float[64] };
            for (var by = 0; by < h; by += 8)
            {
                for (var bx = 0; bx < w; bx += 8)
                {
                    for (var i = 0; i < 64; i++)
                    {
                        var x = Math.Min(bx + i % 8, w - 1);
                        var y = Math.Min(by + i / 8, h - 1);
                        var p = pixels[(h - 1 - y) * w + x];
                        block[0][i] = 0.299f * p.r + 0.587f * p.g + 0.114f * p.b - 128f;
                        block[1][i] = -0.168736f * p.r - 0.331264f * p.g + 0.5f * p.b;
                        block[2][i] = 0.5f * p.r - 0.418688f * p.g - 0.081312f * p.b;
                    }
                    for (var c = 0; c < 3; c++)
                    {
                        var coefficients = Dct(block[c]);
                        var dc = Clamp((int)Math.Round(coefficients[0] / q));
                        var diff = dc - previousDc[c];
                        previousDc[c] = dc;
                        var cat = Category(diff);
                        bits.Write(cat, 4);
                        bits.Write(Bits(diff, cat), cat);
                        var run = 0;
                        for (var k = 1; k < 64; k++)
                        {
                            var v = Clamp((int)Math.Round(coefficients[ZigZag[k]] / q));
                            if (v == 0)
                            {
                                run++;
                                continue;
                            }
                            while (run > 15)
                            {
                                bits.Write(AcCode(0xF0), 8);
                                run -= 16;
                            }
                            var size = Category(v);
                            bits.Write(AcCode((run << 4) | size), 8);
                            bits.Write(Bits(v, size), size);
                            run = 0;
                        }
                        if (run > 0)
                        {
                            bits.Write(AcCode(0x00), 8);
                        }
                    }
                }
            }
            bits.Pad();
            bits.Out.WriteTo(file);
            file.WriteByte(0xFF);
            file.WriteByte(0xD9);
            return file.ToArray();
        }

        private static int Clamp(int v) => Math.Max(-1023, Math.Min(1023, v));

        private static float[] Dct(float[] input)
        {
            var output = new float[64];
            var temp = new float[64];
            for (var y = 0; y < 8; y++)
            {
                for (var u = 0; u < 8; u++)
                {
                    var sum = 0f;
                    for (var x = 0; x < 8; x++)
                    {
                        sum += input[y * 8 + x] * (float)Math.Cos((2 * x + 1) * u * Math.PI / 16);
                    }
                    temp[y * 8 + u] = sum * (u == 0 ? (float)Math.Sqrt(0.125) : 0.5f);
                }
            }
            for (var u = 0; u < 8; u++)
            {
                for (var v = 0; v < 8; v++)
                {
                    var sum = 0f;
                    for (var y = 0; y < 8; y++)
                    {
                        sum += temp[y * 8 + u] * (float)Math.Cos((2 * y + 1) * v * Math.PI / 16);
                    }
                    output[v * 8 + u] = sum * (v == 0 ? (float)Math.Sqrt(0.125) : 0.5f);
                }
            }
            return output;
        }
    }
}
