/*
 * Declares callback signatures that take a response or a message and return nothing.
 */
namespace Quaretix.CMS.Common
{
    public delegate void ResponseHandlerDelegate(IResponse resp);

    public delegate void MessageHandlerDelegate(IMessage msg);
}
