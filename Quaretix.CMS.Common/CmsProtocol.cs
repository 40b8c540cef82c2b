/*
 * Enumerates two protocol variants, numbered zero and one.
 */
namespace Quaretix.CMS.Common
{
    public enum CmsProtocol
    {
        Cmsp = 0,
        Cmsp2 = 1
    }
}
