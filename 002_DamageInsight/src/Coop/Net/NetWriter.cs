using System;
using System.Runtime.InteropServices;
using System.Text;
using DamageInsight.Coop.Sync;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// Appends little-endian primitives into a growable byte array. One instance is reused per
    /// packet: call <c>Reset</c>, write, then read <c>ToSegment</c>, or copy it out with <c>ToArray</c>.
    /// </summary>
    public sealed class NetWriter : IStateWriter
    {
        /// <summary>
        /// Writes no byte-order mark, and replaces bad surrogates instead of throwing, so a
        /// malformed name still serializes.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

        /// <summary>
        /// Lays a float and a uint over the same four bytes, which reads the IEEE bits without
        /// BitConverter's array allocation.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct FloatBits
        {
            [FieldOffset(0)] public float Float;
            [FieldOffset(0)] public uint Bits;
        }

        byte[] _buffer;
        int _length;
        public NetWriter(int initialCapacity = 64) { _buffer = new byte[Math.Max(16, initialCapacity)]; }

        public int Length { get { return _length; } }
        public int Capacity { get { return _buffer.Length; } }

        public void Reset() { _length = 0; }
        /// <summary>
        /// Shares the internal buffer, so the segment stays valid only until the next Reset or a
        /// write that grows the buffer.
        /// </summary>
        public ArraySegment<byte> ToSegment() { return new ArraySegment<byte>(_buffer, 0, _length); }
        public byte[] ToArray() { var copy = new byte[_length]; Buffer.BlockCopy(_buffer, 0, copy, 0, _length); return copy; }

        void Ensure(int extra)
        {
            int needed = _length + extra;
            // Doubling keeps appends amortized constant time; taking needed as well covers one
            // write bigger than the whole buffer.
            if (needed > _buffer.Length)
                System.Array.Resize(ref _buffer, Math.Max(needed, _buffer.Length * 2));
        }

        public void WriteByte(byte value) { Ensure(1); _buffer[_length++] = value; }
        public void WriteSByte(sbyte value) { WriteByte(unchecked((byte)value)); }
        public void WriteBool(bool value) { WriteByte(value ? (byte)1 : (byte)0); }

        public void WriteInt16(short value) { WriteUInt16(unchecked((ushort)value)); }
        public void WriteUInt16(ushort value)
        {
            Ensure(2);
            _buffer[_length] = (byte)value;
            _buffer[_length + 1] = (byte)(value >> 8);
            _length += 2;
        }

        public void WriteInt32(int value) { WriteUInt32(unchecked((uint)value)); }
        public void WriteUInt32(uint value)
        {
            Ensure(4);
            _buffer[_length] = (byte)value;
            _buffer[_length + 1] = (byte)(value >> 8);
            _buffer[_length + 2] = (byte)(value >> 16);
            _buffer[_length + 3] = (byte)(value >> 24);
            _length += 4;
        }

        public void WriteInt64(long value) { WriteUInt64(unchecked((ulong)value)); }
        public void WriteUInt64(ulong value)
        {
            Ensure(8);
            for (int i = 0; i < 8; i++)
                _buffer[_length + i] = (byte)(value >> (8 * i));
            _length += 8;
        }

        /// <summary>LEB128, unsigned.</summary>
        public void WriteVarUInt(ulong value)
        {
            // Ten bytes is the most a 64-bit value takes at seven bits per byte, so the loop below
            // needs no further checks.
            Ensure(10);
            // Low seven bits first, high bit set while more follow: 300 becomes 0xAC 0x02.
            while (value >= 0x80)
            {
                _buffer[_length++] = (byte)(value | 0x80);
                value >>= 7;
            }
            _buffer[_length++] = (byte)value;
        }

        /// <summary>Zigzag LEB128, signed.</summary>
        public void WriteVarInt(long value) { WriteVarUInt(unchecked(((ulong)value << 1) ^ (ulong)(value >> 63))); }

        public void WriteFloat(float value)
        {
            FloatBits bits;
            bits = default(FloatBits);
            bits.Float = value;
            WriteUInt32(bits.Bits);
        }

        /// <summary>Exact, for times and carried server state. Quantize things that tolerate an
        /// error; do not quantize simulation time.</summary>
        public void WriteDouble(double value) { WriteUInt64(unchecked((ulong)BitConverter.DoubleToInt64Bits(value))); }

        public void WriteVector2(float x, float y) { WriteFloat(x); WriteFloat(y); }

        /// <summary>Length in bytes, UTF-8, no terminator. Longer than <paramref name="maxBytes"/>
        /// throws, because reading one would fail anyway and we should catch it before sending.</summary>
        public void WriteString(string value, int maxBytes = NetReader.DefaultMaxStringBytes)
        {
            // Null and empty both write a zero length, so a reader gets back an empty string for
            // either.
            if (string.IsNullOrEmpty(value))
            {
                WriteByte(0);
                return;
            }
            int count = Utf8.GetByteCount(value);
            if (count > maxBytes)
                throw new ArgumentException("string of " + count + " bytes is over the limit of " + maxBytes, "value");
            // The limit is checked in UTF-8 bytes rather than chars, since one char can take up to
            // three bytes.
            WriteVarUInt((uint)count);
            Ensure(count);
            _length += Utf8.GetBytes(value, 0, value.Length, _buffer, _length);
        }

        public void WriteBytes(ArraySegment<byte> bytes)
        {
            // Returning before the copy lets a default segment with a null array write nothing
            // rather than throw.
            if (bytes.Count == 0) return;
            Ensure(bytes.Count);
            Buffer.BlockCopy(bytes.Array, bytes.Offset, _buffer, _length, bytes.Count);
            _length += bytes.Count;
        }
        public void WriteBytes(byte[] bytes, int offset, int count) { WriteBytes(new ArraySegment<byte>(bytes, offset, count)); }

        public void WriteBlob(ArraySegment<byte> bytes) { WriteVarUInt((uint)bytes.Count); WriteBytes(bytes); }

        /// <summary>
        /// Writes <paramref name="value"/> as an integer step in [0, 2^bits - 1], rounded to the
        /// nearest step and clamped to the range. Round trips to within half a step:
        /// <c>(max - min) / (2^bits - 1) / 2</c>.
        /// Takes as many whole bytes as the bits need.
        /// </summary>
        public void WriteQuantized(float value, float min, float max, int bits = 16)
        {
            uint step = Quantize(value, min, max, bits);
            // Rounds up to whole bytes: 16 bits take 2 bytes, 12 bits also take 2, and 32 bits
            // take 4.
            int bytes = (bits + 7) >> 3;
            Ensure(bytes);
            for (int i = 0;i < bytes;i++)
                _buffer[_length + i] = (byte)(((ulong)step) >> (8 * i));
            _length += bytes;
        }


        // double on purpose: (max - min) / (2^16 - 1) is not exact in float.

        /// <summary>Largest step the encoding can hold, from 1 to 32 bits.</summary>
        public static uint MaxStep(int bits)
        {
            if (bits < 1 || bits > 32) throw new ArgumentOutOfRangeException("bits", bits, "1 to 32 bits");
            // C# masks a uint shift count to five bits, so 1u << 32 would be 1; 32 bits needs its
            // own case.
            return bits == 32 ? uint.MaxValue : ((1u) << bits) - 1u;
        }

        /// <summary>The world size of one step; the error bound is half of it.</summary>
        public static double QuantizeStep(float min, float max, int bits) { return ((double)max - min) / MaxStep(bits); }

        public static uint Quantize(float value, float min, float max, int bits)
        {
            uint top = MaxStep(bits);
            // Written as !(max > min) so a NaN bound is rejected too.
            if (!(max > min)) throw new ArgumentOutOfRangeException("max", max, "max must be above min");
            // Comparisons rather than Math.Clamp: `!(value > min)` also catches NaN.
            if (!(value > min)) return 0;
            if (value >= max) return top;
            // Adding 0.5 before Floor rounds to the nearest step: 5 in [0, 10] with 16 bits gives
            // 32768.
            double step = Math.Floor((value - (double)min) / ((double)max - min) * top + 0.5);
            // Floating point can land a hair above top even inside (min, max).
            return step >= top ? top : (uint)step;
        }

        public static float Dequantize(uint q, float min, float max, int bits)
        {
            uint top = MaxStep(bits);
            // Returns max itself for the top step, so an exact max round trips without rounding
            // error.
            if (q >= top) return max;
            // With the example above, 32768 reads back as about 5.00008.
            return (float)(min + ((double)max - min) * q / top);
        }
    }
}
