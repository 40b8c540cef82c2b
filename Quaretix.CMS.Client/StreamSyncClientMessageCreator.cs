/*
 * Decoder callback that wraps each decoded descriptor and message id in a plain Message or
 * Response.
 */
namespace Quaretix.CMS.Client
{
	using Quaretix.CMS.Common;
	using Quaretix.CMS.Common.Core;

	internal class StreamSyncClientMessageCreator : IDecodedMessageCreator
	{
		#region IDecodedMessageCreator

		public IMessage CreateMessage(MessageDescriptor mdesc, uint mid)
		{
			return new Message(mdesc, mid);
		}

		public IResponse CreateResponse(MessageDescriptor mdesc, uint mid)
		{
			return new Response(mdesc, mid);
		}

		#endregion
	}
}
