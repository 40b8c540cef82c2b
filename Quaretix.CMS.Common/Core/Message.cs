/*
 * In-memory protocol message: a descriptor and message id, a parameter map, named tables created
 * on first use and at most one binary payload. Responses are built through the protected
 * constructor, the only place IsResponse is set.
 */
using System;
using Quaretix.CMS.Common.Exceptions;

namespace Quaretix.CMS.Common.Core
{
	public class Message: IMessage
	{
		private readonly    MessageDescriptor   m_mdesc;
		private             uint                m_mid;
        //
        private             ParamDictionary     m_params = new ParamDictionary();
        private             DataTableDictionary m_tables;
        private             BinaryData          m_bindata;


		private bool m_is_response;
	
		
		public Message()
		{
		}
		
		/// <summary>
		/// mid pairs a message with its response, as IsResponseOf checks.
		/// </summary>
		public Message(MessageDescriptor mdesc, uint mid)
		{
			m_mdesc = mdesc;
			m_mid = mid;
		}
		
		public Message(ulong mdesc, uint mid): 
			this(new MessageDescriptor(mdesc), mid)
		{
		}


		protected Message(bool is_response, MessageDescriptor mdesc, uint mid)
			: this(mdesc, mid)
		{
			m_is_response = is_response;
		}
		
		
		public Message(ushort w3, ushort w2, ushort w1, ushort w0, uint mid):
			this(new MessageDescriptor(w3, w2, w1, w0), mid)
		{
		}
		
		public Message(ushort w3, ushort w2, ushort w1, ushort w0):
			this(new MessageDescriptor(w3, w2, w1, w0), 0)
		{
		}
		

		public MessageDescriptor MDesc
		{
			get {
				return this.m_mdesc;
			}
		}

		public uint Mid
		{
			get {
				return m_mid;
			}
		}
		
		
		public string this[string key]
		{
			get {
				return GetParam(key);
			}
			set {
				SetParam(key, value);
			}
		}
		
		public string GetParam(string key, ref bool found)
		{
			string retval;
			found = m_params.TryGetValue(key, out retval);
			return retval;
		}
		
		public string GetParam(string key)
		{
			return m_params[key];
		}
		
		public bool TryGetParam(string key, out string value)
		{
			return m_params.TryGetValue(key, out value);
		}
		
		/// <summary>
		/// A null value leaves any existing entry as it was instead of storing null.
		/// </summary>
		public void SetParamOrNone(string key, string value)
		{
			if(value != null) {
				m_params[key] = value;
			}
		}
		
		public void SetParam(string key, string value)
		{
		    m_params[key] = value;
		}
		
		public void SetParam(string key, int value)
		{
		    m_params[key] = Convert.ToString(value);
		}
		
		public void SetParam(string key, uint value)
		{
		    m_params[key] = Convert.ToString(value);
		}
		
		/// <summary>
		/// Null tables are refused here, so the encoder's null check only matters for tables added
		/// straight through the Tables dictionary.
		/// </summary>
		public void SetTable(string key, DataTable tbl)
		{
			if(tbl == null) {
				throw new TableMustNotBeNullException(key);
			}
			// let us initialize the tables
			if(m_tables == null) {
				m_tables = new DataTableDictionary();
			}
			m_tables[key] = tbl;
		}

		
		public DataTable GetTable(string key, ref bool found)
		{
			// m_tables is lazy-initialized
			if(m_tables == null) {
				// With no table set yet this reports not found without creating the dictionary.
				found = false;
				return null;
			}
			//
			DataTable ret;
			found = m_tables.TryGetValue(key, out ret);
			return ret;
		}
		
		public DataTable GetTable(string key)
		{
			// m_tables is lazy-initialized
			if(m_tables == null) {
				// A missing dictionary and a missing key throw the same exception.
				throw new DataTableNotFoundException(key);
			}
			//
			DataTable ret;
			bool found = m_tables.TryGetValue(key, out ret);
			if(!found) {
				throw new DataTableNotFoundException(key);
			}
			return ret;
		}

		public void SetBinaryData(BinaryData binary_data)
		{
			// The previous payload is disposed, so its Size and Data throw afterwards for any
			// other holder; null removes the payload.
			if(m_bindata != null) {
				m_bindata.Dispose();
			}
			m_bindata = binary_data;
		}
		
		public bool HasBinaryData
		{
			get {
				return m_bindata != null;
			}
		}
		
		public BinaryData GetBinaryData()
		{
			if(m_bindata == null) {
				throw new NoBinaryDataException();
			}
			return m_bindata;
		}

        public bool IsResponse
        {
            get {
                return m_is_response;
            }
        }
		

		public bool IsResponseOf(IMessage msg)
		{
			// True only for a response whose descriptor and mid both match msg.
			return (
				msg.MDesc == this.MDesc && 
				msg.Mid   == this.Mid   &&
				this.IsResponse
			);
		}

		public ParamDictionary Params
		{
			get {
				return m_params;
			}
		}

		public DataTableDictionary Tables
		{
			get {
				// Creating the dictionary here means callers never see null and can add tables
				// directly.
				if(m_tables == null) {
					m_tables = new DataTableDictionary();
				}
				return m_tables;
			}
		}
	}
}
