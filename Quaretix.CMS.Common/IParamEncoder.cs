/*
 * Declares conversion of parameter values to strings and back, where decoding takes the stream's
 * text encoding.
 */
using System.Text;

namespace Quaretix.CMS.Common
{
    public interface IParamEncoder
    {
        string Decode(string value, Encoding stream_encoding);
        string Encode(object value);
        string Encode(string value);        
    }
}
