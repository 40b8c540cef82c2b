/*
 * A Message built as a response with its request's descriptor and mid, plus a writable Result
 * descriptor starting as a default instance.
 */
namespace Quaretix.CMS.Common.Core
{
	public class Response: Message, IResponse
	{
		MessageDescriptor m_result = new MessageDescriptor();
		
		public Response(MessageDescriptor mdesc, uint mid): 
			base(true, mdesc, mid)
		{
		}
		
		public Response(Message msg): 
			base(true, msg.MDesc, msg.Mid)
		{
		}

		public MessageDescriptor Result
		{
			get {
				return m_result;
			}
			set {
				m_result = value;
			}
		}
	}
}
