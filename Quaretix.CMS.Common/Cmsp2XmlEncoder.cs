/*
 * Cmsp2 variant of the XML encoder: Cmsp2 parameter escaping, a complete document rooted at
 * cms-stream, and hex, Base64 or gzip Base64 binary data with Base64 as default.
 */
using System.Text;

using System.IO;

namespace Quaretix.CMS.Common
{
	public class Cmsp2XmlEncoder : CmspXmlEncoder
	{
		public Cmsp2XmlEncoder(Stream stream, Encoding encoding)
			: base(stream, encoding, new Cmsp2ParamEncoder(), false, 
					BinaryDataFormat.Base64)
		{
		}

		public override void Prepare()
		{
			base.Prepare();
			m_Writer.WriteStartDocument(true);
			m_Writer.WriteStartElement("cms-stream");						
			// Writing text closes the open start tag, so the flush sends a complete root opening.
			m_Writer.WriteString(" ");
			m_Writer.Flush();
		}

		public override void Close()
		{
			m_Writer.WriteEndElement();
			base.Close();
		}


		protected override bool ProtocolSupportsBinaryDataFormat(BinaryDataFormat fmt)
		{		
			switch(fmt) {
				case BinaryDataFormat.Hex:
				case BinaryDataFormat.Base64:
				case BinaryDataFormat.B64Gz:
					return true;
				default:
					return false;
			}
		}

	}
}
