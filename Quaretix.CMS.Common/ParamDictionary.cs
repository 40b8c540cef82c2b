using System.Collections.Generic;

namespace Quaretix.CMS.Common
{
    /// <summary>
    /// Named type for a message's parameters, keyed by parameter name.
    /// </summary>
    public class ParamDictionary: Dictionary<string, string>
    {
        public ParamDictionary()
        {
        }
    }

}
