namespace Quaretix.CMS.Common
{
    /// <summary>
    /// The numbers are fixed values; changing them changes the meaning of any stored or sent format
    /// code.
    /// </summary>
    public enum BinaryDataFormat
    {
        /// <summary>
        /// automaticky formát kódování -- se nepoužívá
        /// </summary>
        Auto = 0,
        /// <summary>
        /// binární data budou kódována ve formátu HEX
        /// </summary>
        Hex = 1,
        /// <summary>
        /// binární data budou kódována Base64
        /// </summary>
        Base64 = 2,
        /// <summary>
        /// binární data budou kódována Base64 a komprimována pomocí GZip
        /// </summary>
        B64Gz = 3
    }
}
