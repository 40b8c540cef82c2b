/*
 * Wraps a caller's stream in a synchronous protocol client. The constructor picks a stream wrapper
 * and an encoder by protocol, while reads go through one XML decoder built over the same stream.
 * Send and Flush take the encoder lock, WaitForMessage takes the decoder lock and the timeouts
 * take the stream lock, so reading and writing can run on different threads. A failed read closes
 * the client. After Close, sending, reading and timeout access throw InvalidOperationException.
 * SyncClient adds constructors that open a TCP connection stream from a host name or an address.
 */
using System;
using System.IO;
using System.Threading;

namespace Quaretix.CMS.Client
{
	using Quaretix.CMS.Common;
	using Quaretix.CMS.Common.Exceptions;

	/// <summary>
	///   Synchronous CMS Protocol Client.
	/// </summary>
	public class StreamSyncClient : ISyncClient
	{
		/// <summary>
		/// Shared by all instances; it holds no fields, so one copy serves every decoder.
		/// </summary>
		private static readonly StreamSyncClientMessageCreator m_Creator =
			new StreamSyncClientMessageCreator();

		public StreamSyncClient(Stream stream, CmsProtocol proto) 
			: this(stream, proto, true) {}

		/// <summary>
		/// Calls Dispose(false), which closes nothing; the stream is released only by Close or
		/// Dispose.
		/// </summary>
		~ StreamSyncClient() { Dispose(false); }

		/// <summary>
		/// When false, Close leaves m_Stream open; the two-argument constructor passes true.
		/// </summary>
		private readonly bool m_CloseInner = true;

		/// <summary>
		/// Each lock guards one field, so a reader blocked in the decoder does not stop Send on
		/// another thread; Close takes the locks one at a time and never nests them.
		/// </summary>
		private object m_DecoderLock = new object();
		private object m_EncoderLock = new object();
		private object m_StreamLock  = new object();

		private Stream           m_Stream;
		private CmsProtoDecoder  m_Decoder;
		private CmsProtoEncoder  m_Encoder;

		/// <summary>
		///   Initialize new Instance of StreamSyncClient class.
		/// </summary>
		public StreamSyncClient(Stream stream, CmsProtocol proto, bool close_inner)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			m_CloseInner = close_inner;
			// Cmsp wraps the caller's stream in a CmspProtocolStream, and Cmsp2 uses it directly;
			// any other value throws before anything is created.
			switch (proto)
			{
				case CmsProtocol.Cmsp:
					m_Stream = new CmspProtocolStream(stream);
					break;

				case CmsProtocol.Cmsp2:
					m_Stream = stream;
					break;

				default: 
					throw new ArgumentException(
						string.Format("Unsupported protocol: {0}", proto));
			}

			// The decoder is the Cmsp2 one for both protocols and reads from m_Stream, which is
			// the wrapper under Cmsp; it is built first because the Cmsp2 encoder takes its
			// Encoding.
			m_Decoder	= new Cmsp2XmlDecoder(
				m_Stream, MessageNotifyType.SyncReturn, m_Creator);
			// No default case is needed, because the first switch already rejected every other
			// protocol.
			switch (proto)
			{
				case CmsProtocol.Cmsp:
					m_Encoder = new CmspXmlEncoder(m_Stream);
					break;
				case CmsProtocol.Cmsp2:
					m_Encoder = new Cmsp2XmlEncoder(m_Stream, 
						m_Decoder.Encoding);
					break;
			}

			// If either Prepare throws, the constructor fails without closing the stream, since
			// Close is never reached.
			m_Encoder.Prepare();			
			m_Decoder.Prepare();
		}


		#region IDisposable Members

		/// <summary>
		/// Explicit, so it is reached through IDisposable or a using block; it closes the client
		/// now and skips the finalizer.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			if (disposing)
				Close();
		}

		#endregion

		#region ISyncClient Members

		/// <summary>
		/// Block and wait for complete message.
		/// </summary>
		/// <returns>Parsed message</returns>
		public IMessage WaitForMessage()
		{
			// Any exception, including the closed-client one, closes the client before it is
			// rethrown, so after one failed read every later read sees a closed client.
			try
			{
				// The decoder lock is held for the whole blocking read, so concurrent readers wait
				// in turn.
				lock (m_DecoderLock)
					if (m_Decoder == null)
						throw new InvalidOperationException("Client is closed.");
					else
						return m_Decoder.WaitForMessage();
			}
			catch (Exception)
			{
				this.Close();
				throw;
			}
		}

		/// <summary>
		/// Block and wait for complete response.
		/// </summary>
		/// <returns>Parsed response</returns>
		public IResponse WaitForResponse()
		{
			// A null message passes through as null; a non-response throws NotResponseException
			// without closing the client.
			IMessage msg = WaitForMessage();

			if (msg == null)
				return null;
			else if (msg.IsResponse)
				return (IResponse) msg;
			else
				throw new NotResponseException();
		}

		/// <summary>
		/// Applies read_timeout for this one call only: with a stream timeout of 5000 and
		/// read_timeout 1000, the read uses 1000 and the timeout is then set back to 5000.
		/// </summary>
		public IResponse WaitForResponse(int read_timeout)
		{
			int	old_timeout = ChangeReadTimeout(read_timeout);

			// Records whether the read failed, so an error while restoring the timeout does not
			// replace the read's own exception.
			bool	has_exception = false;
			try
			{
				return WaitForResponse();
			}
			catch
			{
				has_exception = true;
				throw;
			}
			finally
			{
				// If the read failed, the client is already closed, so the setter throws and that
				// error is swallowed; if the read succeeded but restoring fails, the client is
				// closed and the restore error is thrown instead of the response.
				try
				{
					this.ReadTimeout = old_timeout;
				}
				catch
				{
					if (!has_exception)
					{
						this.Close();
						throw;
					}
				}
			}
		}

		/// <summary>
		///   Close connection.
		/// </summary>
		public void Close()
		{
			// Each field is cleared under its own lock, so a second Close does nothing more;
			// encoder errors are ignored so that the stream is still closed.
			lock (m_EncoderLock)
			{
				if (m_Encoder != null)
				{
					try { m_Encoder.Close(); }
					catch	{}
					m_Encoder = null;
				}
			}

			lock (m_StreamLock)
			{
				// m_Stream is set to null even when the caller keeps the stream, so the timeout
				// properties throw afterwards.
				if (m_CloseInner && m_Stream != null)
					m_Stream.Close();
				m_Stream = null;
			}

			lock (m_DecoderLock)
			{
				// The decoder is only dropped, not closed.
				if (m_Decoder != null)
				   m_Decoder = null;
			}
		}

		/// <summary>
		///   Send complete message to remote, and flush stream buffer.
		/// </summary>
		/// <param name="msg">Message instance.</param>
		public void Send(IMessage msg)
		{
			// Write and Flush run under one lock, so messages from concurrent senders do not
			// interleave.
			lock (m_EncoderLock)
				if (m_Encoder == null)
					throw new InvalidOperationException("Client is closed.");
				else
				{
					m_Encoder.Write(msg);
					m_Encoder.Flush();
				}
		}

		/// <summary>
		///   Send complete message to remote, and flush stream buffer.
		/// </summary>
		/// <param name="msg">Message instance.</param>
		/// <param name="flush">Cause flush stream buffer.</param>
		public void Send(IMessage msg, bool flush)
		{
			// With flush false, the data may stay buffered until a later flush.
			lock (m_EncoderLock)
				if (m_Encoder == null )
					throw new InvalidOperationException("Client is closed.");
				else
				{
					m_Encoder.Write(msg);
					if (flush)
						m_Encoder.Flush();
				}
		}

		public void Flush()
		{
			lock (m_EncoderLock)
				if (m_Encoder == null)
					throw new InvalidOperationException("Client is closed.");
				else
					m_Encoder.Flush();
		}

		/// <summary>
		///   Gets or sets the read timeout value.
		/// </summary>
		public int ReadTimeout
		{
			// Reads m_Stream, which is the CmspProtocolStream wrapper under Cmsp; it throws once
			// the client is closed.
			get
			{
				lock (m_StreamLock)
					if (m_Stream != null)
						return m_Stream.ReadTimeout;
					else
						throw new InvalidOperationException(
							"Inner stream no available.");
			}
			set
			{
				lock (m_StreamLock)
					if (m_Stream != null)
						m_Stream.ReadTimeout = value;
					else
						throw new InvalidOperationException(
							"Inner stream no available.");
			}
		}

		/// <summary>
		/// Gets or sets the write timeout value.
		/// </summary>
		public int WriteTimeout
		{
			// Same rules as ReadTimeout, for writes.
			get
			{
				lock (m_StreamLock)
					if (m_Stream != null)
						return m_Stream.WriteTimeout;
					else
						throw new InvalidOperationException(
							"Inner stream no available.");
			}
			set
			{
				lock (m_StreamLock)
					if (m_Stream != null)
						m_Stream.WriteTimeout = value;
					else
						throw new InvalidOperationException(
							"Inner stream no available.");
			}
		}

		#endregion

		#region Utils
		/// <summary>
		///   Change read timeout and return old value of timeout.
		/// </summary>
		/// <param name="timeout">Timeout of reading in milliseconds.</param>
		/// <returns>Old timeout in milliseconds.</returns>
		private int ChangeReadTimeout(int timeout)
		{
			int	old_timeout;

			// The old value is read and the new one is set under one lock, so another thread's
			// change cannot land between them.
			lock (m_StreamLock)
			{
				if (m_Stream == null)
					throw new InvalidOperationException(
						"Inner stream no available.");

				old_timeout = m_Stream.ReadTimeout;
				m_Stream.ReadTimeout = timeout;
			}

			return old_timeout;
		}
		#endregion
	}

	/// <summary>
	///   Client for simple TCP connection.
	/// </summary>
	public class SyncClient : StreamSyncClient 
	{
		/// <summary>
		/// The stream is passed through the two-argument constructor, so the client closes it on
		/// Close.
		/// </summary>
		public SyncClient(
			CmsProtocol proto, System.Net.IPEndPoint remote_ep, 
			bool ssl, string ssl_target_host) :
			base(new CmsConnectionStream(remote_ep, ssl, ssl_target_host), proto) {}

		/// <summary>
		/// Uses the protocol's default port for the given ssl setting, and passes the host name on
		/// as the SSL target host.
		/// </summary>
		public SyncClient(CmsProtocol proto, 
			string remote_host, bool ssl) : 
			this(proto, GetEndPoint(remote_host, 
				CmsProtocolHelpers.GetDefaultPort(proto, ssl)), ssl, remote_host) {}

		/// <summary>
		/// The address's string form serves as the SSL target host.
		/// </summary>
		public SyncClient(CmsProtocol proto, 
			System.Net.IPAddress remote_host, bool ssl) : 
			this(proto, 
				new System.Net.IPEndPoint(remote_host, 
					CmsProtocolHelpers.GetDefaultPort(proto, ssl)), 
				ssl, remote_host.ToString()) {}

		public static System.Net.IPEndPoint GetEndPoint(
			string remote_host, int port)
		{
			// Only the first resolved address is used; the other addresses are not tried.
			System.Net.IPHostEntry info = System.Net.Dns.GetHostEntry(remote_host);
			return new System.Net.IPEndPoint(
				info.AddressList[0], port);
		}
	}
}
