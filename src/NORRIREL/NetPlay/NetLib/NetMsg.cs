/*
 * A growable byte buffer with a separate read position: writes append at _length and reads advance
 * _readPos. A received message is built from a copy of part of the receive buffer, so it stays
 * valid after that buffer is reused. Reads past the end are served from a shared zero array.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// A message: bytes written in order and read back in the same order.
    /// Numbers are little-endian on every machine; strings are a 32-bit byte count
    /// followed by UTF-8. Reading past the end gives zero / empty values.
    /// </summary>
    public class NetMsg
    {
        /// <summary>
        /// Eight bytes covers the widest read, a long or an 8-byte ReadInt32(bits).
        /// </summary>
        private static readonly byte[] Zero = new byte[8];

        private byte[] _data;
        private int _length;
        private int _readPos;

        public NetMsg()
        {
            _data = new byte[32];
        }

        internal NetMsg(byte[] data, int offset, int count)
        {
            _data = new byte[count];
            // The copy matters because NetConn compacts and overwrites its receive buffer after
            // parsing.
            Buffer.BlockCopy(data, offset, _data, 0, count);
            _length = count;
        }

        /// <summary>
        /// Number of bytes in the message
        /// </summary>
        public int Length
        {
            get { return _length; }
        }

        public void ResetReadPointer()
        {
            _readPos = 0;
        }

        public byte[] ToArray()
        {
            // Only the written bytes are returned, not the spare capacity of _data.
            byte[] result = new byte[_length];
            Buffer.BlockCopy(_data, 0, result, 0, _length);
            return result;
        }

        #region write
        private Span<byte> Grow(int count)
        {
            if (_length + count > _data.Length)
            {
                // Growth at least doubles, or jumps straight to the needed size. Writing 100 bytes
                // into an empty 32-byte buffer resizes it to 100.
                Array.Resize(ref _data, Math.Max(_data.Length * 2, _length + count));
            }
            Span<byte> span = new Span<byte>(_data, _length, count);
            _length += count;
            return span;
        }

        public void Write(bool v)
        {
            Write((byte)(v ? 1 : 0));
        }

        public void Write(byte v)
        {
            Grow(1)[0] = v;
        }

        public void Write(byte[] v)
        {
            v.CopyTo(Grow(v.Length));
        }

        public void Write(ushort v)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), v);
        }

        public void Write(int v)
        {
            BinaryPrimitives.WriteInt32LittleEndian(Grow(4), v);
        }

        public void Write(uint v)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), v);
        }

        public void Write(long v)
        {
            BinaryPrimitives.WriteInt64LittleEndian(Grow(8), v);
        }

        public void Write(string v)
        {
            // Null is written the same as an empty string: a zero count and no bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(v ?? "");
            Write(bytes.Length);
            Write(bytes);
        }
        #endregion write

        #region read
        private ReadOnlySpan<byte> Take(int count)
        {
            if (_readPos + count > _length)
            {
                // A short read also moves the position to the end, so every later read returns
                // zeros, even one small enough to have fit.
                _readPos = _length;
                return new ReadOnlySpan<byte>(Zero, 0, count);
            }
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(_data, _readPos, count);
            _readPos += count;
            return span;
        }

        public bool ReadBoolean()
        {
            return ReadByte() != 0;
        }

        public byte ReadByte()
        {
            return Take(1)[0];
        }

        public ushort ReadUInt16()
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        }

        public int ReadInt32()
        {
            return BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        }

        /// <summary>
        /// Reads a value written with numberOfBits bits (8 to 64, whole bytes), e.g. 64 for a long
        /// </summary>
        public int ReadInt32(int numberOfBits)
        {
            // The byte count is the bit count rounded up and held to 1..8, and bytes are assembled
            // from last to first (little-endian). For 64 bits, all eight are read and only the low
            // 32 bits are returned.
            ReadOnlySpan<byte> bytes = Take(Math.Clamp((numberOfBits + 7) / 8, 1, 8));
            long value = 0;
            for (int i = bytes.Length - 1; i >= 0; i--)
            {
                value = (value << 8) | bytes[i];
            }
            return (int)value;
        }

        public uint ReadUInt32()
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        }

        public string ReadString()
        {
            int count = ReadInt32();
            // A non-positive count, or one running past the end, yields an empty string with the
            // read position left just after the count.
            if (count <= 0 || count > _length - _readPos)
            {
                return "";
            }
            string s = Encoding.UTF8.GetString(_data, _readPos, count);
            _readPos += count;
            return s;
        }
        #endregion read
    }
}
