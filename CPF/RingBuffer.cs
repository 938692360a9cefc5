/*
 * Provides a fixed-size circular byte buffer with separate read and write positions that wrap
 * modulo the size. One slot always stays unused so that equal positions mean empty; a buffer of
 * size N therefore holds at most N-1 bytes. Writing into a full buffer throws, while reads do not
 * check for emptiness.
 */
using System;
/// <summary>
/// Ring Buffer class, used for storing bytes
/// </summary>
namespace CPF
{
    public class RingBuffer
    {
        private byte[] _buffer;
        public readonly int _size;
        private int _readPos = 0;
        private int _writePos = 0;

        public void Clear()
        {
            _writePos = 0;
            _readPos = 0;
        }
        public RingBuffer(int Size)
        {
            _size = Size;
            _buffer = new byte[_size];
            Clear();
        }

        public bool IsEmpty() { return (_readPos == _writePos); }
        public int Count
        {
            get
            {
                // If the write position has wrapped below the read position, size is added back:
                // with size 8, write at 2 and read at 6, the count is 2-6+8 = 4.
                int ret = _writePos - _readPos;

                if (ret < 0)
                    ret += _size;                               // write has wrapped. compensate

                return ret;
            }
        }
        public void Write(byte[] data)
        {
            foreach (byte b in data)
                Write(b);
        }
        public void Write(byte[] data, int size)
        {
            for (int i = 0; i < size; ++i)
                Write(data[i]);
        }
        public void Write(byte[] data, int offset, int size)
        {
            for (int i = 0; i < size; ++i)
                Write(data[offset + i]);
        }
        public void Write(byte data)
        {
            // The buffer is full when one more write would make the positions equal: with size 8
            // and read at 0, the write that would move from 7 to 0 throws instead.
            if (_readPos == (_writePos + 1) % _size)
                throw new Exception("Buffer full");
            _buffer[_writePos] = data;
            _writePos = (_writePos + 1) % _size;
        }
        public byte Peek()
        {
            return _buffer[_readPos];
        }
        public byte Read()
        {
            int byteGot = _readPos;
            _readPos = (_readPos + 1) % _size;
            return _buffer[byteGot];
        }
        /// <summary>
        /// Steps the read position back one slot, wrapping from 0 to size-1, and stores the byte
        /// there so the next Read returns it.
        /// </summary>
        public void PushBack(byte data)
        {
            _readPos = (_readPos - 1 + _size) % _size;
            _buffer[_readPos] = data;
        }
        public void Read(byte[] buffer, int offset, int len)
        {
            for (int i = 0; i < len; ++i)
                buffer[i + offset] = Read();
        }
        /// <summary>
        /// A request larger than the stored count is cut down to the count, so the read position
        /// never passes the write position.
        /// </summary>
        public void Discard(int bytes)
        {
            if (Count < bytes)                                                  // attempt to discard more than we have?
                bytes = Count;                                                  // limit to what we have

            _readPos = (_readPos + bytes) % _size;
        }
    }
}
