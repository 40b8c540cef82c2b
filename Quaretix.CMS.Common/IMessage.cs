/*
 * Declares the contract for a message: a descriptor and numeric id, named string parameters, named
 * data tables, an optional binary payload, and checks for being a response or answering another
 * message.
 */
using System;
using System.Data;

namespace Quaretix.CMS.Common
{
    public interface IMessage
    {
        MessageDescriptor MDesc { get; }
        UInt32 Mid { get; }

        /// <summary>
        /// Because found is passed by ref, callers must assign it before the call and read it
        /// afterwards.
        /// </summary>
        string GetParam(string key, ref bool found);
        string GetParam(string key);
        bool TryGetParam(string key, out string value);
        void SetParam(string key, string value);
        void SetParam(string key, int value);
        string this[string key] { get; set; }
        void SetTable(string key, DataTable tbl);
        DataTable GetTable(string key, ref bool found);
        DataTable GetTable(string key);
        BinaryData GetBinaryData();
        bool HasBinaryData { get; }
        bool IsResponse { get; }
        bool IsResponseOf(IMessage msg);
        void SetBinaryData(BinaryData binary_data);

        ParamDictionary Params { get; }
        DataTableDictionary Tables { get; }
    }
}
