/*
 * Writes protocol messages as XML onto a stream through an XmlWriter that Prepare creates and
 * Close flushes and releases, so Write must come between them. Each message becomes a cmsm or resp
 * element holding its parameters, tables and binary data, followed by CRLF. Values pass through
 * the injected parameter encoder, and binary data is written as hex, Base64 or gzip-compressed
 * Base64. Subclasses change the parameter encoder, conformance level, default format and accepted
 * formats.
 */
using System;
using System.Collections.Generic;
using System.IO; 
using System.IO.Compression;
using System.Text;
using System.Xml;
using Quaretix.CMS.Common.Exceptions;

namespace Quaretix.CMS.Common
{
	public class CmspXmlEncoder
		: CmsProtoEncoder
		, IDisposable
	{
		private readonly Encoding m_StreamEncoding;
		private Stream            m_Stream;
		/// <summary>
		/// Null before Prepare and after Close; subclasses write their wrapper elements through it
		/// directly.
		/// </summary>
		protected internal XmlWriter m_Writer;
		//
		private IParamEncoder  m_ParamEncoder;
		
		private readonly BinaryDataFormat    m_DefaultBinDataFormat = BinaryDataFormat.Hex;
		private bool           m_XmlFragment = true;


		protected internal CmspXmlEncoder
		(
			Stream stream, 
			Encoding stream_encoding, 
			IParamEncoder param_encoder,
			bool xml_fragment,
			BinaryDataFormat binfmt
		)
		{
			if(stream == null) {
				throw new ArgumentNullException("stream");
			}
			if(stream_encoding == null) {
				throw new ArgumentNullException("stream_encoding");
			}
			// Auto is refused because Write replaces Auto or unsupported formats with this
			// default, which must name a concrete format.
			if(binfmt == BinaryDataFormat.Auto) {
				throw new ArgumentException("Default protocol binary data format cannot be Auto");
			}
			//
			m_Stream   = stream;
			m_StreamEncoding = stream_encoding;
			m_ParamEncoder = param_encoder;
			m_XmlFragment = xml_fragment;
			m_DefaultBinDataFormat = binfmt;
		}



		/// <summary>
		/// Plain protocol setup: ASCII, fragment conformance so messages follow one another with no
		/// root element, CmspParamEncoder and hex binary data.
		/// </summary>
		public CmspXmlEncoder(Stream stream) :
			this(stream, Encoding.GetEncoding("ascii"), 
				new CmspParamEncoder(), true, BinaryDataFormat.Hex)
		{
		}
		

		~CmspXmlEncoder()
		{
			// Dispose(false) does nothing, so finalization never touches the writer.
			Dispose(false);
		}


		// *********************************

		public override void Prepare()
		{
			// A second Prepare while a writer exists throws; after Close it may be called again.
			if(m_Writer != null) {
				throw new XmlEncoderAlreadyPreparedException();
			}
			XmlWriterSettings xws = new XmlWriterSettings();
			xws.Encoding = m_StreamEncoding;
			
			xws.ConformanceLevel = (m_XmlFragment ? 
					ConformanceLevel.Fragment : ConformanceLevel.Document);
			
			
			xws.CheckCharacters = true;
			xws.Indent = false;
			
			
			m_Writer = XmlWriter.Create(m_Stream, xws);
		}

		public override void Write(IMessage msg)
		{
			if(msg == null) {
				throw new ArgumentNullException("msg");
			}
			if(m_Writer == null) {
				throw new XmlEncoderNotPreparedException();
			}
			if(m_Writer.WriteState == WriteState.Closed) {
				throw new XmlEncoderWriterClosedException();
			}
			m_Writer.WriteStartElement(msg.IsResponse ? "resp" : "cmsm");
			//
			m_Writer.WriteAttributeString("msg", msg.MDesc.ToString());
			m_Writer.WriteAttributeString("mid", Convert.ToString(msg.Mid));
			//
			if(msg.IsResponse) {
				IResponse resp = (IResponse)msg;
				//
				m_Writer.WriteStartElement("result");
				{
					m_Writer.WriteAttributeString("v", resp.Result.ToString());
				}
				m_Writer.WriteEndElement();
			}
			//
			if(msg.Params.Count > 0) {
				m_Writer.WriteStartElement("param");
				foreach(KeyValuePair<string, string> kvp in msg.Params) {
					// The key becomes the element name, so it has to be a valid XML name.
					m_Writer.WriteStartElement(kvp.Key);
					string val = kvp.Value;
					if(val == null) {
						// A null value is written as an empty attribute, so null and empty look
						// the same to the reader.
						val = ""; // messy workaround
					}
					m_Writer.WriteAttributeString("v", m_ParamEncoder.Encode(val));
					m_Writer.WriteEndElement();
				}
				m_Writer.WriteEndElement();
			}
			//
			if(msg.Tables != null && msg.Tables.Count > 0) {
				foreach(KeyValuePair<string, DataTable> kvp in msg.Tables) {
					DataTable table = kvp.Value;
					if(table == null) {
						throw new TableMustNotBeNullException(kvp.Key);
					}
					m_Writer.WriteStartElement("table");
					{
						m_Writer.WriteAttributeString("name", m_ParamEncoder.Encode(kvp.Key));
						m_Writer.WriteAttributeString("dim", Convert.ToString(table.Width));
						m_Writer.WriteAttributeString("count", Convert.ToString(table.Count));
						//
						foreach(DataTableRow row in table.TableRep) {
							m_Writer.WriteStartElement("i");
							// write values
							char chcode = 'a';
							int unnamed_code = 0;
							for(int ii = 0; ii < row.Width; ++ ii) {
								m_Writer.WriteAttributeString(
									(chcode != 0) ? chcode.ToString() : string.Format("x{0}", unnamed_code), 
									m_ParamEncoder.Encode(row[ii]));
								//
								if(chcode != 0) {
									++ chcode;
									if(chcode > 'z') {
										// Setting chcode to 0 marks the switch to x-names,
										// which count from zero.
										chcode = (char)0;
									}
								} else {
									++ unnamed_code;
								}
							}
							m_Writer.WriteEndElement();
						}
					}
					m_Writer.WriteEndElement();
				}
			}
			if(msg.HasBinaryData) {
				BinaryData bindata = msg.GetBinaryData();
				//
				BinaryDataFormat fmt = bindata.SuggestedFormat;
				// Auto, or a format this protocol does not accept, falls back to the constructor's
				// default.
				if(fmt == BinaryDataFormat.Auto || !ProtocolSupportsBinaryDataFormat(fmt)) {
					fmt = m_DefaultBinDataFormat;
				}
				switch(fmt) {
					case BinaryDataFormat.Auto:
					case BinaryDataFormat.Hex:
						WriteHexBinaryData(bindata);
						break;
					case BinaryDataFormat.Base64:
						WriteBase64BinaryData(bindata);
						break;
					case BinaryDataFormat.B64Gz:
						WriteB64GzBinaryData(bindata);
						break;
					default:
						throw new Exception("Internal error, unsupported binary data format.");
				}
			}
			m_Writer.WriteEndElement();
			// CRLF after each element separates messages in the stream.
			m_Writer.WriteString("\r\n");
		}

			
		private void WriteB64GzBinaryData(BinaryData bd)
		{
			byte[] bytes = bd.Data;
			int cnt = bytes.Length;
			//
			if(bytes.LongLength >= int.MaxValue) {
				// too big... fall back
				WriteBase64BinaryData(bd);
				return;
			}
			//
			byte[] ba;
			int ccnt = 0;
			// Gzip output goes into a memory buffer; leaveOpen keeps that buffer alive when the
			// GZipStream is disposed, which writes its final block before the buffer is taken.
			using(WriteBufferStream memstream = new WriteBufferStream(cnt)) {
				using(GZipStream gzip = new GZipStream(memstream, CompressionMode.Compress, true)) {
					gzip.Write(bytes, 0, cnt);
				}
				ccnt = memstream.GrabBuffer(out ba);				
			}
			// Compression that does not shrink the data is dropped and plain Base64 is written
			// instead.
			if(ccnt >= cnt) {
				// the gzipped data is not smaller than the raw data, so write raw Base64
				ba = null; // drop
				WriteBase64BinaryData(bd);
				return;
			}
			//
			int b64block = (ccnt / 3) * 4;
			if((ccnt % 3) != 0) {
				b64block += 4;
			}
			char[] b64chars = new char[b64block];
			Convert.ToBase64CharArray(ba, 0, ccnt, b64chars, 0);
			//
			m_Writer.WriteStartElement("bindata");
			{
				m_Writer.WriteAttributeString("fmt", "b64gz");
				// size is the uncompressed byte count, not the compressed length.
				m_Writer.WriteAttributeString("size", Convert.ToString(cnt));
				//
				m_Writer.WriteChars(b64chars, 0, b64block);
			}
			m_Writer.WriteEndElement();
		}

		private void WriteBase64BinaryData(BinaryData bd)
		{
			byte[] bytes = bd.Data;
			int cnt = bytes.Length;
			int b64block = (cnt / 3) * 4;
			if((cnt % 3) != 0) {
				b64block += 4;
			}
			char[] b64chars = new char[b64block];
			Convert.ToBase64CharArray(bytes, 0, cnt, b64chars, 0);
			//
			m_Writer.WriteStartElement("bindata");
			{
				m_Writer.WriteAttributeString("fmt", "base64");
				m_Writer.WriteAttributeString("size", Convert.ToString(cnt));
				//
				m_Writer.WriteChars(b64chars, 0, b64block);
			}
			m_Writer.WriteEndElement();
		}


		private static char[] HexCodes = new char[] { 
			'0', '1', '2', '3', '4', '5', '6', '7', 
			'8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};
		
		
		private void WriteHexBinaryData(BinaryData bd)
		{
			// Write as #-list:
			//  <bindata size="#"> CODE [x2*size] </bindata>			
			//
			// convert...
			byte[] bytes = bd.Data;
			int cnt = bytes.Length;
			//
			m_Writer.WriteStartElement("bindata");
			m_Writer.WriteAttributeString("fmt", "hex");
			m_Writer.WriteAttributeString("size", Convert.ToString(cnt));
			//
			char[] text = new char[2 * cnt];
			int tp = 0;
			for(int ii = 0; ii != cnt; ++ ii) {
			    // High nibble first in lowercase, so byte 0xA7 becomes "a7" and size bytes give
			    // 2*size characters.
			    text[tp] = HexCodes[(bytes[ii] >> 4) & 0xF];
				text[tp + 1] = HexCodes[bytes[ii] & 0xF];
				tp += 2;
			}
			m_Writer.WriteChars(text, 0, text.Length);
			//
			m_Writer.WriteEndElement();
		}
		


		/// <summary>
		/// Flushes but closes neither the writer nor the stream; later Writes throw until Prepare
		/// runs again.
		/// </summary>
		public override void Close()
		{
			m_Writer.Flush();
			m_Writer = null;
		}


		public override void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			// Only an explicit Dispose with a live writer flushes it.
			if(disposing && m_Writer != null) {
				Close();
			}
		}

		public override void Flush()
		{
			if(m_Writer != null) {
				m_Writer.Flush();
			}
		}

		/// <summary>
		/// The base protocol accepts only hex; subclasses widen this list.
		/// </summary>
		protected virtual bool ProtocolSupportsBinaryDataFormat(BinaryDataFormat fmt)
		{
			switch(fmt) {
				case BinaryDataFormat.Hex:
					return true;
				default:
					return false;
			}
		}
	}
}
