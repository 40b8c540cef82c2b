/*
 * Wraps one connected TCP socket as a forward-only Stream, optionally layered with an SslStream.
 * Reads, writes, flushes and timeouts pass straight to the inner stream, while every seek or
 * length member throws NotSupportedException. The constructor connects and, when ssl is set,
 * finishes the client handshake before returning, so a caller gets either a stream ready for
 * traffic or an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace Quaretix.CMS.Common
{
    /// <summary>
    /// Stream over one TCP connection to a CMS server, through SSL when asked; the server's
    /// certificate gets the default validation against the target host name.
    /// </summary>
    public class CmsConnectionStream : Stream
    {
        readonly Socket m_Socket;
        readonly Stream m_Stream;

        public CmsConnectionStream(IPEndPoint remote_ep, bool ssl, string ssl_target_host)
        {
            m_Socket = new Socket(remote_ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            m_Socket.Connect(remote_ep);
            // ownsSocket is true, so closing this NetworkStream also closes m_Socket.
            m_Stream = new NetworkStream(m_Socket, true);
            if (ssl)
            {
                // leaveInnerStreamOpen is false, so closing the SslStream also closes the
                // NetworkStream beneath it.
                SslStream ssl_stream = new SslStream(m_Stream, false);
                // From here on, reads and writes go through the SslStream. The handshake checks
                // the server certificate against ssl_target_host.
                m_Stream = ssl_stream;
                ssl_stream.AuthenticateAsClient(ssl_target_host);
            }
        }
        public override bool CanRead
        {
            get { return m_Stream.CanRead; }
        }
        public override bool CanSeek
        {
            get { return false; }
        }
        public override bool CanWrite
        {
            get { return m_Stream.CanWrite; }
        }
        public override bool CanTimeout
        {
            get { return m_Stream.CanTimeout; }
        }
        public override void Flush()
        {
            m_Stream.Flush();
        }
        public override long Length
        {
            get { throw new NotSupportedException("CmsConnectionStream does not support seeking."); }
        }
        public override long Position
        {
            get { throw new NotSupportedException("CmsConnectionStream does not support seeking."); }
            set { throw new NotSupportedException("CmsConnectionStream does not support seeking."); }
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("CmsConnectionStream does not support seeking.");
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException("Cannot set length of CmsConnectionStream.");
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            return m_Stream.Read(buffer, offset, count);
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            m_Stream.Write(buffer, offset, count);
        }
        public override void Close()
        {
            // Through the ownership flags above, this close already reaches the socket. base.Close
            // then runs Stream's own disposal.
            m_Stream.Close();
            m_Socket.Close();
            base.Close();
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
    }
}
