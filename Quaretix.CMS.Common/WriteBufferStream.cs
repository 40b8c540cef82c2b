/*
 * Collects written bytes in a growing in-memory array that cannot be read or seeked through the
 * Stream API. Write and WriteByte append at m_End and call GrowCapacity when space runs out, while
 * ReadAll fills the array directly from another stream. GrabBuffer hands the array out and resets
 * the stream to empty. Disposal discards the array, after which writing, Length, GrabBuffer and
 * ReadAll throw ObjectDisposedException.
 */
using System;
using System.IO;

namespace Quaretix.CMS.Common
{
    internal sealed class WriteBufferStream : Stream
    {
        /// <summary>
        /// Shared empty array used before the first allocation and after GrabBuffer or Dispose, so
        /// nothing is allocated until data arrives.
        /// </summary>
        static readonly byte[] m_EmptyBuffer = new byte[0];
        const int m_MaxBufferSize = 429495705;

        /// <summary>
        /// Smallest size GrowCapacity will allocate; 256 by default.
        /// </summary>
        readonly int m_MinimalCapacity;

        bool m_Open = true;
        byte[] m_Buffer = m_EmptyBuffer;
        int m_Capacity = 0;
        /// <summary>
        /// Bytes written so far. m_Capacity is the usable length of m_Buffer, and m_End never
        /// exceeds it.
        /// </summary>
        int m_End = 0;

        public WriteBufferStream() : this(256) { }
        public WriteBufferStream(int minimal_capacity)
        {
            if (minimal_capacity < 0 || minimal_capacity > m_MaxBufferSize)
                throw new ArgumentException("Minimal capacity out of range.");
            m_MinimalCapacity = minimal_capacity;
        }

        public override bool CanRead
        {
            get
            {
                return false;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return m_Open;
            }
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get
            {
                EnsureOpen();
                return m_End;
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException("Stream does not support seeking.");
            }
            set
            {
                throw new NotSupportedException("Stream does not support seeking.");
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Stream does not support reading.");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Stream does not support seeking.");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("Stream does not support seeking.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            EnsureOpen();
            // The buffer grows only when the new end passes the capacity; the count bytes are then
            // copied at the end.
            int needed = this.m_End + count;
            if (this.m_Capacity < needed)
            {
                this.GrowCapacity(needed);
            }
            System.Buffer.BlockCopy(buffer, offset, this.m_Buffer, this.m_End, count);
            this.m_End += count;
        }

        public override void WriteByte(byte value)
        {
            EnsureOpen();
            // Asks for one more byte; GrowCapacity raises that to the 5/3 rule or to the minimum.
            if (this.m_Capacity == this.m_End)
            {
                this.GrowCapacity(this.m_Capacity + 1);
            }
            this.m_Buffer[this.m_End++] = value;
        }

        /// <summary>
        /// The caller takes the array itself, and only the first length bytes are valid. Later
        /// writes start over in a new array.
        /// </summary>
        public int GrabBuffer(out byte[] buffer)
        {
            this.EnsureOpen();
            int length = this.m_End;
            buffer = this.m_Buffer;
            this.m_End = 0;
            this.m_Capacity = 0;
            this.m_Buffer = m_EmptyBuffer;
            return length;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // On finalization only the base cleanup runs; explicit disposal also drops the
                // buffer and closes the stream for writing.
                if (!disposing)
                {
                    return;
                }
                this.m_Buffer = m_EmptyBuffer;
                this.m_Open = false;
                this.m_Capacity = 0;
                this.m_End = 0;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        public override bool CanTimeout
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the largest of the request, 5/3 of the current capacity (capped at the maximum)
        /// and the minimal capacity, then copies the used bytes over. With a minimum of 256, a
        /// 10-byte request from 0 gets 256, and a 300-byte request from 256 gets 426. A result
        /// above the maximum throws InternalBufferOverflowException.
        /// </summary>
        void GrowCapacity(int capacity)
        {
            int grown = (this.m_Capacity * 5) / 3;
            if (grown > m_MaxBufferSize)
            {
                grown = m_MaxBufferSize;
            }
            if (capacity < grown)
            {
                capacity = grown;
            }
            if (capacity < this.m_MinimalCapacity)
            {
                capacity = this.m_MinimalCapacity;
            }
            if (capacity > m_MaxBufferSize)
            {
                throw new InternalBufferOverflowException("Memory buffer too large.");
            }
            byte[] newBuffer = new byte[capacity];
            if (this.m_End > 0)
            {
                System.Buffer.BlockCopy(this.m_Buffer, 0, newBuffer, 0, this.m_End);
            }
            this.m_Capacity = capacity;
            this.m_Buffer = newBuffer;
        }

        void EnsureOpen()
        {
            if (!this.m_Open)
            {
                throw new ObjectDisposedException(null, "Stream is closed.");
            }
        }

        /// <summary>
        /// Reads input into the buffer until it ends. A negative expect_size counts as 0. Room for
        /// expect_size more bytes is made first: a fresh array when the buffer is empty, or
        /// otherwise a copy of size m_End + expect_size. If input ends before that many bytes
        /// arrive, the method stops there.
        /// </summary>
        public void ReadAll(Stream input, int expect_size)
        {
            this.EnsureOpen();
            if (expect_size < 0)
            {
                expect_size = 0;
            }
            int free = this.m_Capacity - this.m_End;
            for (; ; )
            {
                if (free < expect_size)
                {
                    if (this.m_End == 0)
                    {
                        this.m_Buffer = new byte[expect_size];
                        this.m_Capacity = expect_size;
                        free = expect_size;
                    }
                    else
                    {
                        this.m_Capacity = this.m_End + expect_size;
                        byte[] newBuffer = new byte[this.m_Capacity];
                        System.Buffer.BlockCopy(this.m_Buffer, 0, newBuffer, 0, this.m_End);
                        this.m_Buffer = newBuffer;
                        free = expect_size;
                    }
                }
                while (expect_size > 0)
                {
                    int read = input.Read(this.m_Buffer, m_End, free);
                    if (read == 0)
                    {
                        return;
                    }
                    m_End += read;
                    expect_size -= read;
                    free -= read;
                }
                // After the expected bytes arrive, a probe read of up to 64 bytes checks for more.
                // The scratch array is static, so it is taken with Interlocked.Exchange, which
                // leaves null for concurrent callers (who allocate their own), and is put back in
                // finally.
                byte[] checkBuffer = System.Threading.Interlocked.Exchange<byte[]>(ref m_ReadAllCheckBuffer, null);
                if (checkBuffer == null)
                {
                    checkBuffer = new byte[64];
                }
                try
                {
                    int read = input.Read(checkBuffer, 0, 64);
                    // No further data: the buffer ends at the expected size without extra growth.
                    if (read == 0)
                    {
                        break;
                    }
                    if (free < m_End + read)
                    {
                        GrowCapacity(m_End + read);
                    }
                    System.Buffer.BlockCopy(checkBuffer, 0, m_Buffer, m_End, read);
                    m_End += read;
                }
                finally
                {
                    m_ReadAllCheckBuffer = checkBuffer;
                }
                // Extra data was found, so the rest is read without a size hint.
                ReadAll(input);
                break;
            }
            return;
        }

        /// <summary>
        /// Reads until input returns 0, growing by at least 1024 bytes whenever 32 or fewer bytes
        /// are free. Example: capacity 256 with 240 used leaves 16 free, so GrowCapacity(1280)
        /// yields 1280, because 5/3 of 256 is only 426.
        /// </summary>
        void ReadAll(Stream input)
        {
            int free = this.m_Capacity - this.m_End;
            int read = 0;
            do
            {
                if (free <= 32)
                {
                    this.GrowCapacity(this.m_Capacity + 1024);
                    free = this.m_Capacity - this.m_End;
                }
                read = input.Read(this.m_Buffer, this.m_End, free);
                this.m_End += read;
                free -= read;
            }
            while (read != 0);
        }

        static byte[] m_ReadAllCheckBuffer = null;
    }
}
