/*
 * Extends a message with a settable descriptor that holds the result.
 */
namespace Quaretix.CMS.Common
{
    public interface IResponse : IMessage
    {
        MessageDescriptor Result { get; set; }
    }
}
