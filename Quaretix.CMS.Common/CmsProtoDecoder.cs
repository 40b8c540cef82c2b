/*
 * Abstract contract for reading protocol messages: implementations expose their text encoding,
 * WaitForMessage, and ReceiveMessage together with settable message and response handler
 * delegates.
 */
using System.Text;

namespace Quaretix.CMS.Common
{
	
	public abstract class CmsProtoDecoder
	{
		public abstract void Prepare();
		
		public abstract System.Text.Encoding Encoding { get; }
		
		public abstract IMessage WaitForMessage();
		
		public abstract MessageHandlerDelegate MessageHandler { set; }
		public abstract ResponseHandlerDelegate ResponseHandler { set; }

		public abstract bool ReceiveMessage();
	}
    
}
