/*
 * Declares a factory that builds either a message or a response from a descriptor and a numeric
 * id.
 */
using System;

namespace Quaretix.CMS.Common
{
    public interface IDecodedMessageCreator
    {
        Quaretix.CMS.Common.IMessage CreateMessage(MessageDescriptor mdesc, UInt32 mid);
        Quaretix.CMS.Common.IResponse CreateResponse(MessageDescriptor mdesc, UInt32 mid);
    }
}
