/*
 * Holds one synchronous CMS connection, the handlers that share it, and static helpers that move
 * data between messages and plain arrays. QUAVIVELClient creates the connection lazily in Connect
 * and reuses it until Disconnect. Every request goes through SendMessage, which checks that each
 * reply belongs to its message. CZRegistration builds the domain, NS set, key set and contact
 * handlers around the same client and turns failed replies into typed CZError objects. Nothing can
 * be sent before Connect; CZContact calls it itself when Connected is false.
 */
namespace QUAVIVEL.Client
{
	using System;
	using Quaretix.CMS.Common;
	using Quaretix.CMS.Common.Core;
	using Quaretix.CMS.Client;

	public class QUAVIVELClient
	{
		/// <summary>
		/// Null whenever no connection is open; Connect and Disconnect keep connected in step with
		/// it.
		/// </summary>
		private SyncClient cms;
		private bool       connected;
		/// <summary>
		/// Host given to the constructor; it is the endpoint host and, in testing mode, also the
		/// last SyncClient argument.
		/// </summary>
		private string     remoteHost;
		private bool       useSsl;
		private bool       isTesting;

		public CZRegistration CZRegistration;
		public CAdmin         CAdmin;

		/// <summary>
		/// Only stores settings and builds the handlers, passing this client to each; no connection
		/// is made until Connect.
		/// </summary>
		public QUAVIVELClient(string quavivelRemoteHost, bool ssl, bool test)
		{
			this.remoteHost = quavivelRemoteHost;
			this.useSsl      = ssl;
			this.isTesting   = test;

			this.CZRegistration = new CZRegistration(this);
			this.CAdmin = new CAdmin(this);
		}
		
		/// <summary>
		/// The finalizer closes any connection still open when the object is collected.
		/// </summary>
		~QUAVIVELClient()
		{
			Disconnect();
		}

		public bool Connected
		{
			get
			{
				return connected;
			}
		}

		public void Connect()
		{
			// A second Connect while cms exists does nothing.
			if (cms == null)
			{
				try
				{
					// Testing mode builds an explicit endpoint on port 6735 with SSL and 6734
					// without; normal mode passes the host string alone.
					if (isTesting)
					{
						if (useSsl) cms=new SyncClient(CmsProtocol.Cmsp2, SyncClient.GetEndPoint(remoteHost, 6735), useSsl, remoteHost);
						else cms=new SyncClient(CmsProtocol.Cmsp2, SyncClient.GetEndPoint(remoteHost, 6734), useSsl, remoteHost);
					}
					else cms=new SyncClient(CmsProtocol.Cmsp2, remoteHost, useSsl);

					if (cms == null) throw new Exception("Cannot connect...");
					connected=true;
				}
				catch
				{
					// Every failure, including the one thrown just above, is replaced by the same
					// plain Exception, so callers see one message whatever the cause.
					throw new Exception("Cannot connect...");
				}
			}
		}

		/// <summary>
		/// After the first call cms is null, so repeated calls do nothing.
		/// </summary>
		public void Disconnect()
		{
			if (cms != null)
			{
				cms.Close();
				cms=null;
				connected=false;
			}
		}
		
		/// <summary>
		/// Sends msg and blocks on WaitForResponse; it throws when msg is null, when Connect has
		/// not run, or when the reply does not match msg.
		/// </summary>
		internal IResponse SendMessage(Message msg)
		{
			if (msg == null)
			{
				throw new Exception("Message is null.");
			}
			if (cms == null)
			{
				throw new Exception("Connection is null.");
			}

			cms.Send(msg);
			IResponse response=cms.WaitForResponse();
			if (!response.IsResponseOf(msg))
			{
				throw new Exception("Invalid response received.");
			}

			return response;
		}

		/// <summary>
		/// Tries Boolean.TryParse first (for example "True" or "false"), then "1" as true and "0"
		/// or "-1" as false. Anything else, null included, returns false with result false; for
		/// example "yes" gives false/false and "1" gives true/true.
		/// </summary>
		internal static bool BoolTryParse(string value, out bool result)
		{
			result=false;
			if (!Boolean.TryParse(value, out result))
			{
				switch(value)
				{
					case "-1" : result=false; break;
					case "0"  : result=false; break;
					case  "1" : result=true; break;
					default : return false;
				}
			}
			return true;
		}

		internal static string ConvertBool(bool value)
		{
			// Maps true to "1" and false to "0".
			return value ? "1" : "0";
		}

		/// <summary>
		/// Returns column 0 of each row, so a three-row table gives a three-element array; a
		/// missing or empty table gives null, not an empty array.
		/// </summary>
		internal static string[] ReadTable(IResponse resp, string tableName)
		{
			string[] list=null;
			bool exist=false;

			DataTable table=resp.GetTable(tableName, ref exist);
			if ((exist) && (table.Count > 0))
			{
				list=new string[table.Count];
				for (int i=0; i < table.Count; i++)
				{
					list[i]=table[i][0];
				}
			}
			return list;
		}

		/// <summary>
		/// Builds a one-column table with one row per element; a null or empty array leaves msg
		/// without the table.
		/// </summary>
		internal static void AddTableToMessage(Message msg, string tableName, string[] data)
		{
			if (data != null)
			{
				DataTable table=new DataTable(1);
				foreach(string element in data)
				{
					table.AddRow(element);
				}
				if (table.Count > 0)
				{
					msg.SetTable(tableName, table);
				}
			}
		}

		/// <summary>
		/// The column count comes from the first row, so every row is expected to have that width;
		/// null or zero rows add nothing.
		/// </summary>
		internal static void AddTableToMessage(Message msg, string tableName, string[][] data)
		{
			if ((data != null) && (data.Length > 0))
			{
				DataTable table=new DataTable(data[0].Length);
				foreach(string[] row in data)
				{
					table.AddRow(row);
				}
				if (table.Count > 0)
				{
					msg.SetTable(tableName, table);
				}
			}
		}
	}

	/// <summary>
	/// Groups the four handlers built around one client and owns the mapping from failure codes to
	/// CZError.
	/// </summary>
	public class CZRegistration
	{
		public CZDomain    Domain;
		public CZNsSet     NsSet;
		public CZKeySet    KeySet;
		public CZContact   Contact;

		internal CZRegistration(QUAVIVELClient client)
		{
			Domain  = new CZDomain (client, this);
			NsSet   = new CZNsSet  (client, this);
			KeySet  = new CZKeySet (client, this);
			Contact = new CZContact(client, this);
		}

		/// <summary>
		/// Throws on a null reply. Each known failure code gives its own CZError subclass, filled
		/// from parameters with the matching prefix; for example COMMAND_SQL_ERROR gives CZSqlError
		/// with Detail from sql_error_detail. CZAccessDenied carries no details, and any other
		/// code, an unexpected success code included, becomes CZUnknownError.
		/// </summary>
		internal CZError ResolveError(IResponse resp)
		{
			bool exists=false;
			if (resp == null)
			{
				throw new Exception("Response is null.");
			}
			CZError error;
			switch(resp.Result.Value)
			{
				case (ulong) Results.COMMAND_USE_ERROR : error=new CZSyntaxError();
														 ((CZSyntaxError)error).ParamName   =resp.GetParam("syntax_error_param", ref exists);
														 ((CZSyntaxError)error).Number      =resp.GetParam("syntax_error_number", ref exists);
														 ((CZSyntaxError)error).Description =resp.GetParam("syntax_error_desc", ref exists);
														 ((CZSyntaxError)error).ErrorValue  =resp.GetParam("syntax_error_value", ref exists);
														 break;
				case (ulong) Results.COMMAND_RUNTIME_ERROR	: error=new CZRuntimeError();
															  ((CZRuntimeError)error).Number      =resp.GetParam("runtime_error_number", ref exists);
      														  ((CZRuntimeError)error).Description =resp.GetParam("runtime_error_desc", ref exists);
      														  ((CZRuntimeError)error).ErrorValue  =resp.GetParam("runtime_error_value", ref exists);
      														  break;
				case (ulong) Results.COMMAND_CZNIC_ERROR : error=new CZNicError();
														   ((CZNicError)error).Code     =resp.GetParam("cznic_error_code", ref exists);
														   ((CZNicError)error).Message  =resp.GetParam("cznic_error_msg", ref exists);
														   ((CZNicError)error).ObjectId =resp.GetParam("cznic_error_objectid", ref exists);
														   break;
				case (ulong) Results.COMMAND_SQL_ERROR		: error=new CZSqlError();
															  ((CZSqlError)error).Detail=resp.GetParam("sql_error_detail", ref exists);
															  break;
				case (ulong) Results.COMMAND_CZNIC_EXCEPTION : error=new CZNicException();
															   ((CZNicException)error).Description=resp.GetParam("cznic_exception", ref exists);
															   break;
				case (ulong) Results.COMMAND_ACCESS_DENIED	: error=new CZAccessDenied();
															  break;
				default : error=new CZUnknownError();
						  break;
			}
			return error;
		}
	}
}
