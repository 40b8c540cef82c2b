/*
 * Presents an inner stream as a framed document when read: first a fixed XML declaration with an
 * opening cms-stream element, then the inner stream's bytes until its Read returns 0, then the
 * closing element. A state moves from header to body to footer, and m_Buffer with m_BufferOffset
 * tracks how much of the current fixed block has been handed out. Writes, flushing, timeouts and
 * closing go straight to the inner stream, so written data gets no framing. Seeking and setting
 * the length are not supported.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;

namespace Quaretix.CMS.Common
{
    /// <summary>
    /// Stream soubory CMSP modifikuje podkladovy stream,
    /// zapsany header a footer CMSP.
    /// CmspStream toto vse zvlada a vhodne meni,
    /// aby zasilana data byla ve spravnem tvaru.
    /// </summary>
    public class CmspProtocolStream : Stream
    {
        enum State
        {
            ReadHeader,
            Body,
            ReadFooter
        }
        static readonly byte[] m_HeaderData = Encoding.ASCII.GetBytes(
            "<?xml version=\"1.0\" encoding=\"iso-8859-2\"?>\r\n" +
            "<cms-stream>\r\n"
        );
        static readonly byte[] m_FooterData = Encoding.ASCII.GetBytes(
            "\r\n</cms-stream>\r\n"
        );
        readonly Stream m_Stream;
        /// <summary>
        /// Reading begins with the header; m_Buffer switches from the header bytes to the footer
        /// bytes when the body ends.
        /// </summary>
        State m_State = State.ReadHeader;
        int m_BufferOffset = 0;
        byte[] m_Buffer = m_HeaderData;
        public CmspProtocolStream(Stream stream)
        {
            if (stream == null) throw new ArgumentException("Inner stream of CmspProtocolStream must not be null.");
            m_Stream = stream;
        }
        public override bool CanRead
        {
            // Stays readable while footer bytes remain, even after the inner stream no longer
            // reports CanRead.
            get { return m_Stream.CanRead || (m_State == State.ReadFooter && m_BufferOffset < m_Buffer.Length); }
        }
        public override bool CanSeek
        {
            get { return false; }
        }
        public override bool CanWrite
        {
            get { return m_Stream.CanWrite; }
        }
        public override void Flush()
        {
            m_Stream.Flush();
        }
        public override long Length
        {
            // The inner stream's length plus the header and footer that Read adds.
            get { return m_HeaderData.Length + m_Stream.Length + m_FooterData.Length; }
        }
        public override long Position
        {
            get { throw new NotSupportedException("CmspProtocolStream does not support seeking."); }
            set { throw new NotSupportedException("CmspProtocolStream does not support seeking."); }
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("CmspProtocolStream does not support seeking.");
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException("Cannot set length of CmspProtocolStream.");
        }
        static int Min(int a, int b) { return (a < b ? a : b); }

        /// <summary>
        /// A header call returns after copying header bytes even if count has room left, so the
        /// first read of a large buffer yields only the header. A body read that returns 0 switches
        /// to the footer and fills from it in the same call. Once the footer is used up, every call
        /// returns 0, which marks the end.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int full_count = 0;
            if (m_State == State.ReadHeader)
            {
                int written = Min(count, m_Buffer.Length - m_BufferOffset);
                Array.Copy(m_Buffer, m_BufferOffset, buffer, offset, written);
                m_BufferOffset += written;
                offset += written;
                count -= written;
                full_count += written;
                if (m_BufferOffset == m_Buffer.Length)
                {
                    m_State = State.Body;
                }
                return full_count;
            }
            else if (m_State == State.Body)
            {
                // Example: with count 100 and 40 body bytes left, this call returns 40; the next
                // inner Read returns 0, and that call returns the footer bytes.
                int read_count = m_Stream.Read(buffer, offset, count);
                offset += read_count;
                count -= read_count;
                full_count += read_count;
                if (read_count == 0)
                {
                    m_State = State.ReadFooter;
                    m_Buffer = m_FooterData;
                    m_BufferOffset = 0;
                }
                // A buffer filled by the body returns at once. A partial body read also ends the
                // call, because the state is still Body and the footer block below is skipped.
                if (count == 0) return full_count;
            }

            if (m_State == State.ReadFooter)
            {
                // length is zero once the footer is exhausted, which gives the end-of-stream
                // result of 0.
                int length = Min(count, m_Buffer.Length - m_BufferOffset);
                if (length > 0)
                {
                    Array.Copy(m_Buffer, m_BufferOffset, buffer, offset, length);
                    m_BufferOffset += length;
                    offset += length;
                    count -= length;
                    full_count += length;
                }
            }
            return full_count;
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            m_Stream.Write(buffer, offset, count);
        }
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return m_Stream.BeginWrite(buffer, offset, count, callback, state);
        }
        public override void EndWrite(IAsyncResult asyncResult)
        {
            m_Stream.EndWrite(asyncResult);
        }
        public override bool CanTimeout
        {
            get
            {
                return m_Stream != null ? m_Stream.CanTimeout : false;
            }
        }
        public override void Close()
        {
            m_Stream.Close();
        }
        /// <summary>
        /// The inner stream is disposed only on explicit disposal; the base cleanup runs in finally
        /// even if that throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                    m_Stream.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        public override int ReadTimeout
        {
            get { return m_Stream.ReadTimeout; }
            set { m_Stream.ReadTimeout = value; }
        }
        public override int WriteTimeout
        {
            get { return m_Stream.WriteTimeout; }
            set { m_Stream.WriteTimeout = value; }
        }
        public override void WriteByte(byte value)
        {
            m_Stream.WriteByte(value);
        }
    }
}
