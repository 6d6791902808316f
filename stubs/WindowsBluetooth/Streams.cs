// Stand-in for the Windows Runtime stream types (Windows.Storage.Streams) that carry GATT values.
using System;
using System.Collections.Generic;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// A block of bytes.
    /// </summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public uint Length => (uint)Data.Length;
    }

    /// <summary>
    /// Collects bytes into a buffer.
    /// </summary>
    public sealed class DataWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            _bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }
    }

    /// <summary>
    /// Reads bytes out of a buffer.
    /// </summary>
    public sealed class DataReader
    {
        private readonly byte[] _data;
        private int _position;

        private DataReader(byte[] data)
        {
            _data = data;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((ByteBuffer)buffer).Data);
        }

        public void ReadBytes(byte[] value)
        {
            if (_position + value.Length > _data.Length)
            {
                throw new InvalidOperationException("Not enough bytes left in the buffer");
            }

            Array.Copy(_data, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }
}
