namespace Quaretix.CMS.Common
{
    /// <summary>
    /// Each value picks a protocol version and whether the socket uses SSL.
    /// </summary>
    public enum CmsSocketProtocol
    {
        /// <summary>
        /// cmsp-2.0 over non-SSL socket
        /// </summary>
        OpenCmsp = 0,
        /// <summary>
        /// cmsp-2.0 over V2 SSL socket
        /// </summary>
        SslCmsp = 1,
        /// <summary>
        /// cmsp-2.1 over non-SSL socket
        /// </summary>
        OpenCmsp2 = 2,
        /// <summary>
        /// cmsp-2.1 over V2 SSL socket
        /// </summary>
        SslCmsp2 = 3
    }
}
