/*
 * Names three notify options: asynchronous delegate, synchronous delegate, or synchronous return.
 */
namespace Quaretix.CMS.Common
{
    public enum MessageNotifyType
    {
        AsyncDelegate,
        SyncDelegate,
        SyncReturn
    }
}
