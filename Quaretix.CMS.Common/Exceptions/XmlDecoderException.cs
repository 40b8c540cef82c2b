using System;

namespace Quaretix.CMS.Common.Exceptions
{
    /// <summary>
    /// pokus o volani prepare() podruhe
    /// </summary>
    public class XmlDecoderAlreadyPreparedException : Exception
    {
        public XmlDecoderAlreadyPreparedException() { }
    }

    /// <summary>
    /// Pokus o cteni bez toho, abychom proved prepare...
    /// </summary>
    public class XmlDecoderNotPreparedException : Exception
    {
        public XmlDecoderNotPreparedException() { }
    }

    /// <summary>
    /// zpracovatelna vyjimka, ktera se predavat nejspis nebude
    /// ale bude se na to zvlast reagovat uvnitr -- pri vyuziti decoderByte v passive socketu
    /// </summary>
    public class HandledXmlDecoderException : Exception
    {
        public HandledXmlDecoderException(string message, Exception inner_exception) : base(message, inner_exception) { }
        public HandledXmlDecoderException(string message) : base(message) { }
        public HandledXmlDecoderException() { }
    }

    /// <summary>
    /// Pro unexpected end of file atd.
    /// </summary>
    public class UnexpectedEndOfXmlDecoderStreamException : HandledXmlDecoderException
    {
        public UnexpectedEndOfXmlDecoderStreamException() { }
        public UnexpectedEndOfXmlDecoderStreamException(string message) : base(message) { }
    }

    /// <summary>
    /// Vyjimka, ktere vznikne pri chybe uvnitr deserializeru
    /// </summary>
    public class XmlDecoderErrorException : HandledXmlDecoderException
    {
        public XmlDecoderErrorException(string message) : base(message) { }
    }

    public class XmlStreamSyntaxErrorException : HandledXmlDecoderException
    {
        public XmlStreamSyntaxErrorException(string message, Exception inner_exception) : base(message, inner_exception) { }
        public XmlStreamSyntaxErrorException(string message) : base(message) { }
    }

    /// <summary>
    /// when attempting to run decoder in nonblocking Connection mode
    /// </summary>
    public class CannotRunXmlDecoderException : HandledXmlDecoderException
    {
        public CannotRunXmlDecoderException(string message) : base(message) { }
    }

    /// <summary>
    /// pro pripad, ze v passive socketu neni nastaven listener decoderu ktery by zachytaval MESSAGE
    /// </summary>
    public class MissingMessageHandlerDelegateException : HandledXmlDecoderException
    {
        public MissingMessageHandlerDelegateException() { }
    }

    /// <summary>
    /// pro pripad, ze v active socketu neni nastaven listener decoderu ktery by zachytaval RESPONSE
    /// </summary>
    public class MissingResponseHandlerDelegateException : HandledXmlDecoderException
    {
        public MissingResponseHandlerDelegateException() { }
    }

    /// <summary>
    /// jina, nez predpokladana pouzita exception, ktera nebyla osetrena uvnitr -- napr. pri pouziti v DecoderByte
    /// </summary>
    public class UnhandledXmlDecoderException : Exception
    {
        public UnhandledXmlDecoderException(string message) : base(message) { }
    }
}
