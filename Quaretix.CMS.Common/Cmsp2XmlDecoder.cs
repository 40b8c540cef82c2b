/*
 * Decodes a continuous XML stream wrapped in a single cms-stream root element into message and
 * response objects, one per call, without reading the whole document first. Prepare must be called
 * first: it builds the XmlReader and consumes everything up to the opening cms-stream tag. Each
 * later call to WaitForMessage (return-based) or ReceiveMessage (delegate-based) reads one cmsm or
 * resp subtree. Nested parsers fill that object with params, tables, binary data and a result, and
 * each leaves the reader on its own closing tag. A shared State field records whether the body was
 * entered, has ended or failed, and any failure sets Error so later reads refuse to continue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.IO.Compression;
using Quaretix.CMS.Common.Exceptions;

namespace Quaretix.CMS.Common
{
	/**
	* Synchroniczny dekoder cmsp2 XML.
	*/
	public class Cmsp2XmlDecoder : CmsProtoDecoder
	{
		/// <summary>
		/// Caller-owned input; the reader is created with CloseInput off, so disposing it leaves
		/// this stream open.
		/// </summary>
		private readonly Stream m_Stream;
		/// <summary>
		/// Factory for the message and response objects that the parse methods fill in.
		/// </summary>
		private readonly IDecodedMessageCreator m_Creator;
		/// <summary>
		/// Null until Prepare runs; its presence is what Prepared reports.
		/// </summary>
		private XmlReader m_Reader;

		public override MessageHandlerDelegate MessageHandler { set { m_MsgDelegate = value; } }
		public override ResponseHandlerDelegate ResponseHandler { set { m_RespDelegate = value; } }

		/// <summary>
		/// Chooses which public entry point may run: SyncReturn allows only WaitForMessage, while
		/// SyncDelegate and AsyncDelegate allow only ReceiveMessage.
		/// </summary>
		private readonly MessageNotifyType m_MessageNotifyType = MessageNotifyType.SyncReturn;
		private MessageHandlerDelegate m_MsgDelegate;
		private ResponseHandlerDelegate m_RespDelegate;
		/// <summary>
		/// Taken from the encoding attribute of the XML declaration and passed to every param,
		/// table name and table cell decode; UTF-8 when no usable declaration is seen.
		/// </summary>
		private Encoding m_InputEncoding = Encoding.UTF8;
		/// <summary>
		/// Turns raw attribute text into param values using m_InputEncoding.
		/// </summary>
		private IParamEncoder m_ParamEncoder;

		/// <summary>
		/// Progress through the stream: BeforeBody until the cms-stream start tag, Body while
		/// messages are read, End after its closing tag, Error after any failure.
		/// </summary>
		private enum State
		{
			BeforeBody,
			Body,
			AfterBody,
			End,
			Error
		}

		private State m_State = State.BeforeBody;

		/// <summary>
		/// 512 &lt;&lt; 10 = 524288, the ceiling on the buffer sizes preallocated for bindata
		/// bodies, whatever size attribute is sent.
		/// </summary>
		private const int MaxBindataCapacity = 512 << 10;

		/// <summary>
		/// Fields are assigned before the null checks, so a null stream or creator still throws
		/// ArgumentException and the decoder cannot be used.
		/// </summary>
		internal Cmsp2XmlDecoder(Stream stream, MessageNotifyType mnt, IDecodedMessageCreator creator, IParamEncoder param_encoder)
		{
			m_Stream = stream;
			m_MessageNotifyType = mnt;
			m_Creator = creator;
			m_ParamEncoder = param_encoder;
			if (m_Stream == null)
				throw new ArgumentException("Input stream to Cmsp2XmlDecoder is null.");
			if (m_Creator == null)
				throw new ArgumentException("Cmsp2XmlDecoder's message creator is null.");
		}

		/**
		* Standardowy konstruktor synchronicznego dekodera cmsp2.
		* Tworzy egzemplarz dekodera pracuj±cy da ®ródle danych w postaci
		* strumienia stream, powiadamiaj±cy o nowych wiadomo¶ciach poprzez
		* MessageNotifyType - sposób powiadamiania, a wiadomo¶ci tworzy za
		* po¶rednictwem obiektu creator.
		*/
		public Cmsp2XmlDecoder(Stream stream, MessageNotifyType mnt, IDecodedMessageCreator creator)
			: this(stream, mnt, creator, new Cmsp2ParamEncoder())
		{
		}

		/// <summary>
		/// True once Prepare has created the reader, even if reading has since failed.
		/// </summary>
		public bool Prepared { get { return m_Reader != null; } }

		public override Encoding Encoding
		{
			get
			{
				// Before Prepare no declaration has been read, so UTF-8 is reported rather than
				// the field.
				return Prepared ? m_InputEncoding : Encoding.UTF8;
			}
		}

		/// <summary>
		/// Must be called exactly once before reading; a second call throws. It leaves the state at
		/// Body, or throws if no cms-stream element starts the stream.
		/// </summary>
		public override void Prepare()
		{
			if (Prepared)
				throw new XmlDecoderAlreadyPreparedException();

			XmlReaderSettings reader_settings = new XmlReaderSettings();
			reader_settings.CloseInput = false;
			reader_settings.ConformanceLevel = ConformanceLevel.Auto;
			reader_settings.CheckCharacters = true;
			reader_settings.IgnoreComments = true;
			// Processing instructions are reported, so one placed before cms-stream or inside a
			// message hits a default branch and is rejected as a syntax error.
			reader_settings.IgnoreProcessingInstructions = false;
			reader_settings.IgnoreWhitespace = true;
			reader_settings.ProhibitDtd = false;
			// With no resolver, external entities and DTD references are not fetched.
			reader_settings.XmlResolver = null;
			reader_settings.ValidationFlags = XmlSchemaValidationFlags.None;
			reader_settings.ValidationType = ValidationType.None;
			m_Reader = XmlReader.Create(m_Stream, reader_settings);

			// Reads up to and including the cms-stream start tag and records the declared encoding
			// on the way.
			ReadStartCmsStreamNode();
		}

		/// <summary>
		/// True only for the two delegate notification types.
		/// </summary>
		public bool DelegateBasedNotification
		{
			get
			{
				return ((m_MessageNotifyType == MessageNotifyType.SyncDelegate) ||
					(m_MessageNotifyType == MessageNotifyType.AsyncDelegate));
			}
		}

		public bool ReturnBasedNotification
		{
			get { return m_MessageNotifyType == MessageNotifyType.SyncReturn; }
		}

		/// <summary>
		/// Reads one message and hands it to the matching delegate. Returns true after a delegate
		/// call and false once the closing cms-stream tag is reached. Both delegates must be set
		/// even if the stream only ever carries one kind.
		/// </summary>
		public override bool ReceiveMessage()
		{
			if (!Prepared)
				throw new XmlDecoderNotPreparedException();
			if (!DelegateBasedNotification)
				throw new CannotRunXmlDecoderException("Cannot run Cmsp2 xml decoder. Message notification is not delegate-based.");
			if (m_MsgDelegate == null)
				throw new MissingMessageHandlerDelegateException();
			if (m_RespDelegate == null)
				throw new MissingResponseHandlerDelegateException();

			// Every catch branch sets Error before rethrowing, so the next call fails at the check
			// at the top of ReadNextMessage instead of resuming mid-document.
			try
			{
				IMessage message = ReadNextMessage();
				if (message != null)
				{
					InvokeDelegateWithMessage(message);
					return true;
				}
				// A null message is only accepted as the normal end of the stream.
				if (m_State != State.End)
					throw new UnexpectedEndOfXmlDecoderStreamException();

				return false;
			}
			catch (HandledXmlDecoderException)
			{
				m_State = State.Error;
				throw;
			}
			catch (XmlException e)
			{
				// Reader-level XML errors are wrapped as stream syntax errors.
				m_State = State.Error;
				throw new XmlStreamSyntaxErrorException("XmlException occured.", e);
			}
			catch (System.IO.IOException)
			{
				m_State = State.Error;
				throw;
			}
			catch (Exception)
			{
				// tutaj moze zostac utracony jakis istotny komunikat
				m_State = State.Error;
				// Any other exception is replaced by a generic one and its original is not
				// attached.
				throw new UnhandledXmlDecoderException("Cmsp2 xml stream decoder exception.");
			}
		}

		/// <summary>
		/// Return-based reading: yields the next message or response, or null once the closing
		/// cms-stream tag has been read. Here an XmlException is not caught separately, so it falls
		/// into the generic branch and becomes UnhandledXmlDecoderException.
		/// </summary>
		public override IMessage WaitForMessage()
		{
			if (!Prepared)
				throw new XmlDecoderNotPreparedException();
			if (!ReturnBasedNotification)
				throw new CannotRunXmlDecoderException("Cannot run Cmsp2 xml decoder. Message notification is not return-based.");
			try
			{
				return ReadNextMessage();
			}
			catch (HandledXmlDecoderException)
			{
				m_State = State.Error;
				throw;
			}
			catch (IOException)
			{
				m_State = State.Error;
				throw;
			}
			catch (Exception)
			{
				// tutaj moze zostac utracony jakis istotny komunikat
				m_State = State.Error;
				throw new UnhandledXmlDecoderException("Cmsp2 xml stream decoder exception.");
			}
		}

		/// <summary>
		/// Advances the reader to the next top-level child of cms-stream and dispatches to the cmsm
		/// or resp parser. The parser stops on that child's end tag, so the next call resumes right
		/// after it.
		/// </summary>
		private IMessage ReadNextMessage()
		{
			if (m_State == State.Error)
				throw new XmlDecoderErrorException("Cmsp2 xml decoder is in error state.");
			// After Prepare the state is already Body, so this branch only runs if the state was
			// never advanced.
			if (m_State == State.BeforeBody)
			{
				ReadStartCmsStreamNode();
				if (m_State != State.Body)
				{
					m_State = State.Error;
					throw new XmlStreamSyntaxErrorException("Cannot enter cms-stream body.");
				}
			}
			// Once the end has been reached, later calls keep returning null without touching the
			// reader.
			if (m_State == State.End)
				return null;
        
			// Running out of input before the closing cms-stream tag falls through to the
			// exception below the loop.
			while (m_Reader.Read())
			{
				switch (m_Reader.NodeType)
				{
					case XmlNodeType.Element:
						// Any element other than cmsm or resp at this level stops decoding with a
						// syntax error.
						if (m_Reader.IsStartElement("cmsm"))
							return ParseCmsmTree();
						if (m_Reader.IsStartElement("resp"))
							return ParseRespTree();
						else
							throw new XmlStreamSyntaxErrorException("Unexpected element in cms-stream body.");
					case XmlNodeType.EndElement:
						// Only the closing cms-stream tag can be an end element here, because
						// nested closing tags are consumed by the subtree parsers.
						if (m_Reader.Name == "cms-stream")
						{
							m_State = State.End;
							return null;
						}
						else
							throw new XmlStreamSyntaxErrorException("Unexpected end element in cms-stream body.");
					case XmlNodeType.Comment:
					case XmlNodeType.Whitespace:
						continue;
					default:
						throw new XmlStreamSyntaxErrorException("Unexpected node type in cms-stream body.");
				}
			}
        
			throw new UnexpectedEndOfXmlDecoderStreamException();
		}

		/// <summary>
		/// Parses one cmsm element into a message. Unknown attributes are ignored, and missing msg
		/// or mid leave a default descriptor and mid 0.
		/// </summary>
		private IMessage ParseCmsmTree()
		{
			MessageDescriptor descriptor = default(MessageDescriptor);
			uint mid = 0;
			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					switch (m_Reader.Name)
					{
						case "msg":
							if (!MessageDescriptor.TryParse(m_Reader.Value, out descriptor))
								throw new XmlStreamSyntaxErrorException("Invalid message descriptor.");
							break;
						case "mid":
							if (!uint.TryParse(m_Reader.Value, out mid))
								throw new XmlStreamSyntaxErrorException("Invalid message identifier number (mid).");
							break;
					}
				}
				// Returns from the attribute nodes to the element, so that IsEmptyElement and the
				// next Read refer to the cmsm element itself.
				m_Reader.MoveToElement();
			}
			// The message is created before its body is read so child parsers can fill it
			// directly.
			IMessage msg = m_Creator.CreateMessage(descriptor, mid);
			// A self-closing <cmsm .../> has no end tag to wait for, so it is returned as is.
			if (m_Reader.IsEmptyElement)
				return msg;
			bool end_found = false;
			while (!end_found && m_Reader.Read())
			{
				switch (m_Reader.NodeType)
				{
					case XmlNodeType.Element:
						if (m_Reader.IsStartElement("param"))
							ParseParamTree(msg);
						else if (m_Reader.IsStartElement("table"))
							ParseTableTree(msg);
						else if (m_Reader.IsStartElement("bindata"))
							ParseBindataTree(msg);
						else
							throw new XmlStreamSyntaxErrorException("Unexpected element in cmsm body.");
						break;
					case XmlNodeType.EndElement:
						if (m_Reader.Name == "cmsm")
							end_found = true;
						else
							throw new XmlStreamSyntaxErrorException("Unexpected end element in cmsm body.");
						break;
					case XmlNodeType.Comment:
					case XmlNodeType.Whitespace:
						break;
					default:
						throw new XmlStreamSyntaxErrorException("Unexpected node type in cmsm body.");
				}
			}
			if (!end_found)
				throw new UnexpectedEndOfXmlDecoderStreamException();

			return msg;
		}

		/// <summary>
		/// Same as ParseCmsmTree but builds a response through CreateResponse, and also accepts a
		/// result child.
		/// </summary>
		private IMessage ParseRespTree()
		{
			MessageDescriptor descriptor = default(MessageDescriptor);
			uint mid = 0;
			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					switch (m_Reader.Name)
					{
						case "msg":
							if (!MessageDescriptor.TryParse(m_Reader.Value, out descriptor))
								throw new XmlStreamSyntaxErrorException("Invalid message descriptor.");
							break;
						case "mid":
							if (!uint.TryParse(m_Reader.Value, out mid))
								throw new XmlStreamSyntaxErrorException("Invalid message identifier number (mid).");
							break;
					}
				}
				m_Reader.MoveToElement();
			}
			// Declared as IResponse so ParseResultTree can set its Result, while param, table and
			// bindata parsers take it as IMessage.
			IResponse msg = m_Creator.CreateResponse(descriptor, mid);
			if (m_Reader.IsEmptyElement)
				return msg;
			bool end_found = false;
			while (!end_found && m_Reader.Read())
			{
				switch (m_Reader.NodeType)
				{
					case XmlNodeType.Element:
						if (m_Reader.IsStartElement("param"))
							ParseParamTree(msg);
						else if (m_Reader.IsStartElement("result"))
							ParseResultTree(msg);
						else if (m_Reader.IsStartElement("table"))
							ParseTableTree(msg);
						else if (m_Reader.IsStartElement("bindata"))
							ParseBindataTree(msg);
						else
							throw new XmlStreamSyntaxErrorException("Unexpected element in resp body.");
						break;
					case XmlNodeType.EndElement:
						if (m_Reader.Name == "resp")
							end_found = true;
						else
							throw new XmlStreamSyntaxErrorException("Unexpected end element in resp body.");
						break;
					case XmlNodeType.Comment:
					case XmlNodeType.Whitespace:
						break;
					default:
						throw new XmlStreamSyntaxErrorException("Unexpected node type in resp body.");
				}
			}
			if (!end_found)
				throw new UnexpectedEndOfXmlDecoderStreamException();

			return msg;
		}

		/**
		* Przetworzenie wêz³a param. Wêze³ zawiera
		* n parametrów (lub nie) w nastêpuj±cej formie:
		* <param name1="value1" .../>
		* lub
		* <param>
		*	<name1 v="value1">
		*	...
		* </param>
		*/
		private void ParseParamTree(IMessage msg)
		{
			// Both forms may appear in one element: attributes are applied first, then child
			// pairs. A repeated name is passed to SetParam again.
			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					string name = m_Reader.Name;
					string value = m_Reader.Value;
            
					// Every attribute name becomes a param name; none is reserved here.
					msg.SetParam(name, m_ParamEncoder.Decode(value, m_InputEncoding));
				}
				m_Reader.MoveToElement();
			}
			// A self-closing param has no children, so the method ends while the reader is still
			// on it.
			if (m_Reader.IsEmptyElement)
				return;
        
			bool end_param_found = false;
			// Stops on the param end tag; running out of input ends the loop without an error
			// here, and the caller's loop then sees no data either.
			while (!end_param_found && m_Reader.Read())
			{
				switch (m_Reader.NodeType)
				{
					case XmlNodeType.Element:
						ParseParamPair(msg);
						break;
					case XmlNodeType.EndElement:
						if (m_Reader.Name == "param")
							end_param_found = true;
						else
							throw new XmlStreamSyntaxErrorException("Unexpected end element in param body.");
						break;
					case XmlNodeType.Comment:
					case XmlNodeType.Whitespace:
						break;
					default:
						throw new XmlStreamSyntaxErrorException("Unexpected node type in param body.");
				}
			}
		}

		/**
		* Przetworzenie wêz³a param w rozszerzonej postaci poprzez parê:
		*	<param-name v=value />
		*/
		private void ParseParamPair(IMessage msg)
		{
			// The element name itself is the param name, for example <timeout v="30"/> sets param
			// timeout.
			String name = m_Reader.Name;
			String value = null;

			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					if (m_Reader.Name == "v")
					{
						value = m_Reader.Value;
						msg.SetParam(name, m_ParamEncoder.Decode(value, m_InputEncoding));
						// Only the first v attribute counts, and attributes after it are not
						// examined.
						break;
					}
				}
				m_Reader.MoveToElement();
			}
			// An element with no v attribute is rejected rather than producing an empty param.
			if (value == null)
				throw new XmlStreamSyntaxErrorException("Missing 'v' attribute of param node.");

			// The pair element may not have children; this consumes up to its end tag when it is
			// not self-closing.
			ParseEmptyNodeRemainder(name);
		}

		/**
		* Przetworzenie wêz³a table. Wêze³ zawiera
		* dwuwymiarow± tablicê danych w nastêpuj±cej formie:
		*	<table name="TableName" dim="X">
		*		<i value1="value1" value2="value2" ... valueX="valueX"/>
		*		...
		*	</table>
		*/
		private void ParseTableTree(IMessage msg)
		{
			// Both name and dim are required; their order among the attributes does not matter,
			// and other attributes are ignored.
			string table_name = null;
			bool dimension_ok = false;
			int table_dimension = 0;
			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					switch (m_Reader.Name)
					{
						case "name":
							table_name = m_ParamEncoder.Decode(m_Reader.Value, m_InputEncoding);
							// An empty decoded name is rejected, unlike an empty param value.
							if (table_name.Length < 1)
								throw new XmlStreamSyntaxErrorException("Invalid table name.");
							break;
						case "dim":
							if (!int.TryParse(m_Reader.Value, out table_dimension))
								throw new XmlStreamSyntaxErrorException("Invalid table width (dim field).");
							dimension_ok = true;
							break;
					}
				}
				m_Reader.MoveToElement();
			}
			if (table_name == null)
				throw new XmlStreamSyntaxErrorException("Missing name of the table.");
			if (!dimension_ok)
				throw new XmlStreamSyntaxErrorException("Missing width of the table (dim field)");
			List<DataTableRow> table_data = new List<DataTableRow>();
			// An empty <table .../> still produces a table with zero rows.
			if (!m_Reader.IsEmptyElement)
			{
				bool end_table_found = false;
				while (!end_table_found && m_Reader.Read())
				{
					switch (m_Reader.NodeType)
					{
						case XmlNodeType.Element:
							if (m_Reader.IsStartElement("i"))
								ParseTableItem(table_dimension, table_data);
							else
								throw new XmlStreamSyntaxErrorException("Unexpected element in table body.");
							break;
						case XmlNodeType.EndElement:
							if (m_Reader.Name == "table")
								end_table_found = true;
							else
								throw new XmlStreamSyntaxErrorException("Unexpected end element in table body.");
							break;
						case XmlNodeType.Comment:
						case XmlNodeType.Whitespace:
							break;
						default:
							throw new XmlStreamSyntaxErrorException("Unexpected node type in table body.");
					}
				}
				if (!end_table_found)
					throw new UnexpectedEndOfXmlDecoderStreamException();
			}
			// The table is stored only after all rows have been read, so a failure mid-table
			// stores nothing.
			msg.SetTable(table_name, new DataTable(table_dimension, table_data));
		}

		/**
		* Przetworzenie wêz³a table/i.
		*/
		private void ParseTableItem(int dim, List<DataTableRow> rows)
		{
			// Builds one row from the attribute values in document order; attribute names are
			// ignored. With dim 3, <i a="x" b="y" c="z"/> fills columns 0, 1 and 2 with x, y and
			// z.
			DataTableRow row = new DataTableRow(dim);
			int cols = 0;
			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					// Checked before writing, so a fourth attribute with dim 3 throws instead of
					// indexing past the row.
					if (cols >= dim)
						throw new XmlStreamSyntaxErrorException("Invalid table item width.");
					string item_val = m_Reader.Value;
					row[cols++] = m_ParamEncoder.Decode(item_val, m_InputEncoding);
				}
				m_Reader.MoveToElement();
			}
			// Too few attributes is also an error, so every row has exactly dim cells; with dim 0
			// only an attribute-less i is accepted.
			if (cols != dim)
				throw new XmlStreamSyntaxErrorException("Invalid table item width.");
			ParseEmptyNodeRemainder("i");
			rows.Add(row);
		}

		/**
		* Przetworzenie wêz³a bindata. Wêze³ zawiera binarny
		* blok danych w nastêpuj±cej formie:
		*	<bindata fmt="format" size="100"><![CDATA[...]]></bindata>
		*/
		private void ParseBindataTree(IMessage msg)
		{
			// Without an fmt attribute the body is read as hex; an fmt value outside hex, base64
			// and b64gz is rejected.
			BinaryDataFormat fmt = BinaryDataFormat.Hex;
			int size = 0;
			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					if (m_Reader.Name == "fmt")
					{
						string vl = m_Reader.Value;
						if (vl == "hex")
							fmt = BinaryDataFormat.Hex;
						else if (vl == "base64")
							fmt = BinaryDataFormat.Base64;
						else if (vl == "b64gz")
							fmt = BinaryDataFormat.B64Gz;
						else
							throw new XmlStreamSyntaxErrorException("Unsupported binary data format.");
					}
					else if (m_Reader.Name == "size")
					{
						int num;
						// A size that is not a number is ignored and leaves 0. Size is only a hint
						// for preallocation and, for b64gz, is passed on to the decompression
						// read.
						if (int.TryParse(m_Reader.Value, out num))
							size = num;
					}
				}
				m_Reader.MoveToElement();
			}

			switch (fmt)
			{
				case BinaryDataFormat.Hex:
					ParseHexBindataBody(msg, size);
					break;
				case BinaryDataFormat.Base64:
					ParseBase64BindataBody(msg, size);
					break;
				case BinaryDataFormat.B64Gz:
					ParseB64GzBindataBody(msg, size);
					break;
				default:
					throw new Exception(string.Format("Internal error: no binary data parser defined for fmt '{0}'", fmt));
			}

		}

		/// <summary>
		/// Decodes hex text into bytes, two digits per byte, high digit first, skipping any non-hex
		/// character. For example "4a 3F" gives 0x4A and 0x3F.
		/// </summary>
		private void ParseHexBindataBody(IMessage msg, int size)
		{
			// With no usable size, 256 bytes are preallocated; the buffers still grow if the data
			// is longer.
			if (size <= 0)
				size = 256;

			int capacity = Math.Min(size, MaxBindataCapacity);
			// Two hex characters per byte: 256 bytes means a 512-character initial builder.
			StringBuilder bindata = ReadBindataTextBody(2 * capacity);
			MemoryStream bin_stream = new MemoryStream(capacity);

			// nibble is true while a high digit is waiting in w for its low digit.
			bool nibble = false;
			byte w = 0;
			for (int i = 0; i < bindata.Length; ++i)
			{
				char c = bindata[i];
				byte v = 0;
				if (c >= '0' && c <= '9')
					v = (byte)(c - '0');
				else if (c >= 'a' && c <= 'f')
					v = (byte)(c - 'a' + 10);
				else if (c >= 'A' && c <= 'F')
					v = (byte)(c - 'A' + 10);
				else
					continue;
				if (nibble)
				{
					byte b = (byte)((w << 4) | v);
					nibble = false;
					bin_stream.WriteByte(b);
				}
				else
				{
					w = v;
					nibble = true;
				}
			}
			// An odd number of hex digits leaves a half byte and is rejected.
			if (nibble)
				throw new XmlStreamSyntaxErrorException("Hex binary data incomplete.");
			msg.SetBinaryData(new BinaryData(bin_stream.ToArray()));
		}

		/// <summary>
		/// Decodes base64 text with Convert.FromBase64String; whitespace trimmed from each text or
		/// CDATA piece never reaches it.
		/// </summary>
		private void ParseBase64BindataBody(IMessage msg, int size)
		{
			int capacity = Math.Min(size, MaxBindataCapacity);
			// Four base64 characters per three bytes plus slack: size 300 gives 4 * 100 + 8 = 408
			// characters.
			StringBuilder bindata = ReadBindataTextBody(4 * (capacity / 3) + 8);
			try
			{
				byte[] data = Convert.FromBase64String(bindata.ToString());
				msg.SetBinaryData(new BinaryData(data));
			}
			catch (FormatException)
			{
				throw new XmlStreamSyntaxErrorException("Base64 binary data incomplete.");
			}
		}

		private void ParseB64GzBindataBody(IMessage msg, int size)
		{
			// Text capacity is a tenth of the declared unpacked size, clamped between 512 and
			// 524288: size 100000 gives 10000, while size 1000 gives 512.
			StringBuilder b64_array = ReadBindataTextBody(Math.Min(Math.Max(size / 10, 512), MaxBindataCapacity));
			byte[] data;
			try
			{
				data = Convert.FromBase64String(b64_array.ToString());
			}
			catch (FormatException)
			{
				throw new XmlStreamSyntaxErrorException("B64Gz binary data incomplete.");
			}
			byte[] plain;
			// The output buffer is presized to the declared size, capped at 524288 bytes.
			using (WriteBufferStream buffer = new WriteBufferStream(Math.Min(size, MaxBindataCapacity)))
			{
				try
				{
					// The GZip stream reads from a read-only view of the decoded array; any
					// failure while decompressing is reported as corrupted data.
					using (GZipStream gzs = new GZipStream(new MemoryStream(data, 0, data.Length, false), CompressionMode.Decompress, true))
					{
						buffer.ReadAll(gzs, size);
					}
				}
				catch
				{
					throw new XmlStreamSyntaxErrorException("B64Gz binary data corrupted.");
				}
				// GrabBuffer hands back the internal array and the count of bytes written; when
				// the array is larger, only that many bytes are copied out.
				int plain_l = buffer.GrabBuffer(out plain);
				if (plain_l != plain.Length)
				{
					byte[] tmp = new byte[plain_l];
					Buffer.BlockCopy(plain, 0, tmp, 0, plain_l);
					plain = tmp;
				}
			}
			msg.SetBinaryData(new BinaryData(plain));
		}

		/// <summary>
		/// Joins every text and CDATA piece of a bindata element after trimming each, and returns
		/// an empty builder for a self-closing element. The capacity is only the initial size and
		/// does not limit the length read.
		/// </summary>
		private StringBuilder ReadBindataTextBody(int capacity)
		{
			StringBuilder bindata = new StringBuilder(capacity);
			if (!m_Reader.IsEmptyElement)
			{
				bool end_bindata_found = false;
				while (!end_bindata_found && m_Reader.Read())
				{
					switch (m_Reader.NodeType)
					{
						case XmlNodeType.CDATA:
							// Trimming each piece drops the line breaks around CDATA sections, but
							// inner spaces remain for the format decoders to deal with.
							bindata.Append(m_Reader.Value.Trim());
							break;
						case XmlNodeType.Text:
							bindata.Append(m_Reader.Value.Trim());
							break;
						case XmlNodeType.Element:
							throw new XmlStreamSyntaxErrorException("Unexpected element in bindata node body.");
						case XmlNodeType.EndElement:
							if (m_Reader.Name == "bindata")
								end_bindata_found = true;
							else
								throw new XmlStreamSyntaxErrorException("Unexpected end element in bindata node body.");
							break;
						case XmlNodeType.Comment:
						case XmlNodeType.Whitespace:
							break;
						default:
							throw new XmlStreamSyntaxErrorException(
									string.Format("Unexpected node type in bindata node body: {0}.", m_Reader.NodeType)
									);
					}
				}
				if (!end_bindata_found)
					throw new UnexpectedEndOfXmlDecoderStreamException();
			}
			return bindata;
		}
    
		/**
		* Przetworzenie wêz³a result.
		*/
		private void ParseResultTree(IResponse msg)
		{
			// Every attribute value that parses as a message descriptor sets Result, whatever the
			// attribute is named, so the last parsable one wins; values that do not parse are
			// skipped.
			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					string vl = m_Reader.Value;
					MessageDescriptor result_d;
					if (MessageDescriptor.TryParse(vl, out result_d))
						msg.Result = result_d;
				}
				m_Reader.MoveToElement();
			}
			ParseEmptyNodeRemainder("result");
		}
    
		/**
		* Funkcja ta przetwarza wêze³ XML, zak³adaj±c wyst±pienie jednego z dwóch przypadków:
		*	- wêze³ jest pusty: <node att1="..." att2="..." ... />
		*	- wêze³ zawiera inne wêz³y, co jest niedozwolone: <node><**ANY**></node>
		*/
		private void ParseEmptyNodeRemainder(string node)
		{
			// For a self-closing node the reader already sits at its end, so nothing more is read.
			if (m_Reader.IsEmptyElement)
				return;
        
			bool end_node_found = false;
			while (!end_node_found && m_Reader.Read())
			{
				switch (m_Reader.NodeType)
				{
					case XmlNodeType.Element:
						throw new XmlStreamSyntaxErrorException(
								string.Format("Unexpected element in {0} node body.", node)
								);
					case XmlNodeType.EndElement:
						if (m_Reader.Name == node)
							end_node_found = true;
						else
							throw new XmlStreamSyntaxErrorException(
									string.Format("Unexpected end element in {0} node body.", node)
									);
						break;
					case XmlNodeType.Comment:
					case XmlNodeType.Whitespace:
						break;
					default:
						throw new XmlStreamSyntaxErrorException(
								string.Format("Unexpected node type in {0} node body.", node)
								);
				}
			}
			if (!end_node_found)
				throw new UnexpectedEndOfXmlDecoderStreamException();
		}

		/**
		* Z³o¿ona funkcja przetwarzaj±ca wêze³ otwieraj±cy <cms-stream> oraz
		* parsuj±ca wêze³ <?xml?>. Po uko³czeniu ustawia status na Body,
		* wskazuj±cy poprawne rozpoczêcie parsowania wiadomo¶ci.
		* Sprawdzanie wstêpnej konstrukcji dokumentu:
		*  - dokument mo¿e zawieraæ wêze³ <?xml?> przekazuj±cy kodowanie w dokumencie (m_InputEncoding);
		*  - wêz³y XML pomiêdzy <?xml?> a <cms-stream> musz± zawieraæ wy³±cznie bia³e znaki lub byæ puste.
		*/
		private void ReadStartCmsStreamNode()
		{
			// Skips the XML declaration and whitespace until the first element, which must be
			// cms-stream; any comment, processing instruction or other element before it is
			// rejected.
			while (m_Reader.Read())
			{
				switch (m_Reader.NodeType)
				{
					case XmlNodeType.Element:
						if (m_Reader.IsStartElement("cms-stream"))
						{
							m_State = State.Body;
							return;
						}
						else
							throw new XmlStreamSyntaxErrorException("Unexpected element while looking for cms-stream node.");
					case XmlNodeType.XmlDeclaration:
						// Only a declaration with attributes can carry an encoding.
						if (m_Reader.HasAttributes)
							ReadDeclarationEncoding();
						break;
					case XmlNodeType.Whitespace:
						break;
					default:
						throw new XmlStreamSyntaxErrorException("Unexpected node type while looking for cms-stream node.");
				}
			}
			// Reached only when input runs out before any cms-stream element.
			if (m_State != State.Body)
				throw new UnexpectedEndOfXmlDecoderStreamException("No cms-stream node.");
		}
    
		/**
		* Funkcja ta rozszyfrowuje informacjê o kodowaniu znaków z wêz³a <?xml?>.
		*/
		private void ReadDeclarationEncoding()
		{
			// Falls back to UTF-8 whenever no encoding attribute is present or none is recognized.
			Encoding enc = Encoding.UTF8;
			if (m_Reader.HasAttributes)
			{
				while (m_Reader.MoveToNextAttribute())
				{
					string name = m_Reader.Name;
					string value = m_Reader.Value;
					if (name == "encoding")
					{
						try
						{
							// Encoding names unknown to the platform throw here; the catch skips
							// to the next attribute instead of failing the stream.
							enc = Encoding.GetEncoding(value);
						}
						catch
						{
							continue;
						}
						break;
					}
				}
				m_Reader.MoveToElement();
			}
			// Only the encoding handed to the param decoder changes here; the reader has already
			// chosen how to decode the bytes.
			m_InputEncoding = enc;
		}
    
		/**
		* Funkcja wywo³uj±ca przekazane delegaty z odczytan± wiadomo¶ci±,
		* synchronicznie lub asynchronicznie, zale¿nie od sposobu powiadamiania.
		*/
		private void InvokeDelegateWithMessage(IMessage msg)
		{
			// Responses go to the response delegate and everything else to the message delegate,
			// based on IsResponse.
			switch (m_MessageNotifyType)
			{
				case MessageNotifyType.SyncDelegate:
					if (msg.IsResponse)
						m_RespDelegate((IResponse)msg);
					else
						m_MsgDelegate(msg);
					break;
				// BeginInvoke returns without waiting for the handler, and the decoder never
				// collects its result.
				case MessageNotifyType.AsyncDelegate:
					if (msg.IsResponse)
						m_RespDelegate.BeginInvoke((IResponse)msg, null, null);
					else
						m_MsgDelegate.BeginInvoke(msg, null, null);
					break;
				default:
					throw new XmlDecoderErrorException("No delegate-based invocation type.");
			}
		}
	}
}
