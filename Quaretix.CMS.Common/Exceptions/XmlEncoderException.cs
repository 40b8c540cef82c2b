using System;

namespace Quaretix.CMS.Common.Exceptions
{
    /// <summary>
    /// pokus o volani prepare() podruhe
    /// </summary>
    public class XmlEncoderAlreadyPreparedException : Exception
    {
        public XmlEncoderAlreadyPreparedException() { }
    }

    /// <summary>
    /// Pokus o zapis bez toho zadat header
    /// </summary>
    public class XmlEncoderNotPreparedException : Exception
    {
        public XmlEncoderNotPreparedException() { }
    }

    /// <summary>
    /// pri zapisu do closed encoderWrited
    /// </summary>
    public class XmlEncoderWriterClosedException : Exception
    {
        public XmlEncoderWriterClosedException() { }
    }
}
