/*
 * Map from table names to DataTable instances, holding a message's tables.
 */
using System.Collections.Generic;

namespace Quaretix.CMS.Common
{
    public class DataTableDictionary: Dictionary<string, DataTable>
    {
        public DataTableDictionary()
        {
        }
    }

}
