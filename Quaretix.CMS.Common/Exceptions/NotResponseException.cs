using System;

namespace Quaretix.CMS.Common.Exceptions
{
    /// <summary>
    /// Has no message or data; the type alone carries the meaning.
    /// </summary>
    public class NotResponseException : Exception
    {
        public NotResponseException() {}
    }
}
