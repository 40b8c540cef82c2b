/*
 * Wraps contact operations as blocking request/reply calls over the shared QUAVIVELClient
 * connection. Every public method runs the same steps. It connects if needed and remembers whether
 * it did. It builds a Message from a command code and the caller's mid, fills named parameters and
 * sends it. On the one expected success code it reads the reply parameters; on any other code it
 * turns the reply into a CZError through the owning CZRegistration. The bool return mirrors that
 * outcome, and error stays a CZNoError on success. Two private converters map IdentType values to
 * and from their wire strings.
 */
namespace QUAVIVEL.Client
{
	using Quaretix.CMS.Common;
	using Quaretix.CMS.Common.Core;

	/// <summary>
	/// CZRegistration builds this handler with the shared client and itself; the constructor is
	/// internal, so code outside the assembly cannot create one.
	/// </summary>
	public class CZContact
	{
		/// <summary>
		/// Connection shared with the other handlers; each method here may open it and then close
		/// it again.
		/// </summary>
		private QUAVIVELClient client;
		/// <summary>
		/// Owner, used in this class only to turn failed replies into CZError objects.
		/// </summary>
		private CZRegistration reg;

		internal CZContact(QUAVIVELClient client, CZRegistration reg)
		{
			this.client = client;
			this.reg    = reg;
		}

		/// <summary>
		/// Maps each named IdentType to its lower-case wire string; IdentType.None or any value not
		/// listed gives null, which Create and UpdateByPassword hand to SetParamOrNone as
		/// ident_type.
		/// </summary>
		private static string ConvertIdentTypeToString(IdentType ident)
		{
			switch(ident)
			{
				case IdentType.Birthday: return "birthday";
				case IdentType.Ico     : return "ico";
				case IdentType.Mpsv    : return "mpsv";
				case IdentType.Op      : return "op";
				case IdentType.Passport: return "passport";
				default: return null;
			}
		}

		/// <summary>
		/// Inverse of ConvertIdentTypeToString, used when reading replies; the string switch is
		/// exact and case-sensitive, so "Passport", an unknown word or a null parameter all come
		/// back as IdentType.None.
		/// </summary>
		private static IdentType ConvertStringToIdentType(string ident)
		{
			switch(ident)
			{
				case "birthday": return IdentType.Birthday;
				case "ico"     : return IdentType.Ico;
				case "mpsv"    : return IdentType.Mpsv;
				case "op"      : return IdentType.Op;
				case "passport": return IdentType.Passport;
				default        : return IdentType.None;
			}
		}
		
		/// <summary>
		/// Asks whether contact id cId is available and returns the answer in check.Avail plus any
		/// reasons in check.Reason.
		/// </summary>
		public bool Check(string cId, out CheckType check, uint mid, out CZError error)
		{
			// The out values are set before any other work so they are defined on every path;
			// error is replaced only when the call fails.
			check=default(CheckType);
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			// A connection is opened only when none is open, and that is recorded, so a call made
			// inside the caller's own Connect/Disconnect pair leaves the connection open for the
			// caller.
			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(Commands.ContactCheck.Code, mid);
			
			msg.SetParamOrNone("id", cId);

			// Blocks until the reply arrives; SendMessage throws if the reply does not belong to
			// this message, and no Disconnect runs in that case.
			IResponse response=client.SendMessage(msg);
			bool exists=false;

			// Any result other than this exact success code is treated as failure and goes to
			// ResolveError.
			if (response.Result.Value == (ulong) Results.DATACZ_CONTACTCHECK_SUCCESS)
			{
				tmpresult=true;
				// BoolTryParse accepts "true"/"false" as well as "1", "0" or "-1"; an unreadable
				// value leaves Avail false, reports CZUnknownError and makes the method return
				// false.
				if (!QUAVIVELClient.BoolTryParse(response.GetParam("avail", ref exists), out check.Avail))
				{
					error=new CZUnknownError();
					tmpresult=false;
				}
				// Reason is read even when Avail could not be parsed; it is null when the reply
				// has no "reason" rows.
				check.Reason=QUAVIVELClient.ReadTable(response, "reason");
			}
			else
			{
				// ResolveError picks the error subclass from the result code and copies its detail
				// parameters.
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			// Closes only a connection this call opened; one the caller opened stays open.
			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Registers a new contact from every field of contact. Unlike Check, the command and
		/// success codes are literal numbers rather than Commands/Results members. The method
		/// returns true only for that exact reply code.
		/// </summary>
		public bool Create(ContactType contact, uint mid, out CZError error)
		{
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685251ul, mid);

			msg.SetParamOrNone("id",            contact.Id);
			msg.SetParamOrNone("name",          contact.Name);
			msg.SetParamOrNone("org",           contact.Org);
			msg.SetParamOrNone("street_1",      contact.Street1);
			msg.SetParamOrNone("street_2",      contact.Street2);
			msg.SetParamOrNone("street_3",      contact.Street3);
			msg.SetParamOrNone("city",          contact.City);
			msg.SetParamOrNone("sp",            contact.Sp);
			msg.SetParamOrNone("pc",            contact.Pc);
			msg.SetParamOrNone("cc",            contact.Cc);
			msg.SetParamOrNone("voice",         contact.Voice);
			msg.SetParamOrNone("fax",           contact.Fax);
			msg.SetParamOrNone("email",         contact.Email);
			msg.SetParamOrNone("vat",           contact.Vat);
			msg.SetParamOrNone("ident_value",   contact.IdentValue);
			// IdentType.None goes out as a null value through ConvertIdentTypeToString.
			msg.SetParamOrNone("ident_type",    ConvertIdentTypeToString(contact.IdentType));
			msg.SetParamOrNone("notify_email",  contact.NotifyEmail);
			msg.SetParamOrNone("auth_info",     contact.AuthInfo);
			// Disclose flags are sent with bool.ToString(), that is "True" or "False", not the
			// "1"/"0" that ConvertBool would give; BoolTryParse reads either form back in Query.
			msg.SetParamOrNone("disclose_email",      contact.Disclose.DiscloseEmail.ToString());
			msg.SetParamOrNone("disclose_fax",        contact.Disclose.DiscloseFax.ToString());
			msg.SetParamOrNone("disclose_voice",      contact.Disclose.DiscloseVoice.ToString());
			msg.SetParamOrNone("disclose_vat",        contact.Disclose.DiscloseVat.ToString());
			msg.SetParamOrNone("disclose_ident",      contact.Disclose.DiscloseIdent.ToString());
			msg.SetParamOrNone("disclose_notify_email", contact.Disclose.DiscloseNotifyEmail.ToString());

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735251ul)
			{
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Reads contact cId into info. Unlike Query, it also reads the creator, updater, client
		/// and date fields. It gets the street lines as a table instead of street_1 to street_3,
		/// and it reads no auth_info or disclose flags. On failure info stays at its default.
		/// </summary>
		public bool Whois(string cId, out ContactWhoisType info, uint mid, out CZError error)
		{
			info=default(ContactWhoisType);
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(Commands.ContactWhois.Code, mid);
			
			msg.SetParamOrNone("id", cId);

			IResponse response=client.SendMessage(msg);
			bool exists=false;

			if (response.Result.Value == (ulong) Results.DATACZ_CONTACTWHOIS_SUCCESS)
			{
				info.Id          =response.GetParam("id", ref exists);
				info.ClId        =response.GetParam("cl_id", ref exists);
				// Dates are kept as the strings the server sends; nothing here parses them.
				info.CrDate      =response.GetParam("cr_date", ref exists);
				info.CrId        =response.GetParam("cr_id", ref exists);
				info.UpId        =response.GetParam("up_id", ref exists);
				info.UpDate      =response.GetParam("up_date", ref exists);
				info.TrDate      =response.GetParam("tr_date", ref exists);

				info.Name        =response.GetParam("name", ref exists);
				info.Org         =response.GetParam("org", ref exists);
				// Street is null when the reply has no street rows; otherwise it holds one entry
				// per row, taken from column 0.
				info.Street      =QUAVIVELClient.ReadTable(response, "street");
				info.City        =response.GetParam("city", ref exists);
				info.Sp          =response.GetParam("sp", ref exists);
				info.Pc          =response.GetParam("pc", ref exists);
				info.Cc          =response.GetParam("cc", ref exists);
				info.Voice       =response.GetParam("voice", ref exists);
				info.Fax         =response.GetParam("fax", ref exists);
				info.Email       =response.GetParam("email", ref exists);
				info.Vat         =response.GetParam("vat", ref exists);
				info.IdentValue  =response.GetParam("ident_value", ref exists);
				// An ident_type the converter does not know becomes IdentType.None rather than an
				// error.
				info.IdentType   =ConvertStringToIdentType(response.GetParam("ident_type", ref exists));
				info.NotifyEmail =response.GetParam("notify_email", ref exists);
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Reads the editable record of contact cId into a new ContactType: the same fields Create
		/// sends, including auth_info and the disclose flags. contact is a fresh object even on
		/// failure, so callers must check the return value instead of testing contact for null.
		/// </summary>
		public bool Query(string cId, out ContactType contact, uint mid, out CZError error)
		{
			contact=new ContactType();
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(Commands.ContactQuery.Code, mid);
			
			msg.SetParamOrNone("id", cId);

			IResponse response=client.SendMessage(msg);
			bool exists=false;

			if (response.Result.Value == (ulong) Results.DATACZ_CONTACTQUERY_SUCCESS)
			{
				contact.Id            =response.GetParam("id", ref exists);
				contact.Name          =response.GetParam("name", ref exists);
				contact.Org           =response.GetParam("org", ref exists);
				contact.Street1       =response.GetParam("street_1", ref exists);
				contact.Street2       =response.GetParam("street_2", ref exists);
				contact.Street3       =response.GetParam("street_3", ref exists);
				contact.City          =response.GetParam("city", ref exists);
				contact.Sp            =response.GetParam("sp", ref exists);
				contact.Pc            =response.GetParam("pc", ref exists);
				contact.Cc            =response.GetParam("cc", ref exists);
				contact.Voice         =response.GetParam("voice", ref exists);
				contact.Fax           =response.GetParam("fax", ref exists);
				contact.Email         =response.GetParam("email", ref exists);
				contact.Vat           =response.GetParam("vat", ref exists);
				contact.IdentValue    =response.GetParam("ident_value", ref exists);
				contact.IdentType     =ConvertStringToIdentType(response.GetParam("ident_type", ref exists));
				contact.NotifyEmail   =response.GetParam("notify_email", ref exists);
				contact.AuthInfo 	  =response.GetParam("auth_info", ref exists);
				// BoolTryParse's own result is ignored here, so a missing or unreadable flag just
				// stays false while the query still returns true.
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_email", ref exists),       out contact.Disclose.DiscloseEmail);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_fax", ref exists),         out contact.Disclose.DiscloseFax);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_voice", ref exists),       out contact.Disclose.DiscloseVoice);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_vat", ref exists),         out contact.Disclose.DiscloseVat);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_ident", ref exists),       out contact.Disclose.DiscloseIdent);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_notify_email", ref exists),out contact.Disclose.DiscloseNotifyEmail);
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Works like Query but also sends password with the id under its own command code. The
		/// reply is mapped field by field exactly as in Query.
		/// </summary>
		public bool QueryByPassword(string cId, string password, out ContactType contact, uint mid, out CZError error)
		{
			contact=new ContactType();
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(Commands.ContactQueryByPassword.Code, mid);
			
			msg.SetParamOrNone("id", cId);
			msg.SetParamOrNone("password", password);

			IResponse response=client.SendMessage(msg);
			bool exists=false;

			// The reply is checked against the same success code as Query, so a change to that
			// Results member affects both methods.
			if (response.Result.Value == (ulong) Results.DATACZ_CONTACTQUERY_SUCCESS)
			{
				contact.Id            =response.GetParam("id", ref exists);
				contact.Name          =response.GetParam("name", ref exists);
				contact.Org           =response.GetParam("org", ref exists);
				contact.Street1       =response.GetParam("street_1", ref exists);
				contact.Street2       =response.GetParam("street_2", ref exists);
				contact.Street3       =response.GetParam("street_3", ref exists);
				contact.City          =response.GetParam("city", ref exists);
				contact.Sp            =response.GetParam("sp", ref exists);
				contact.Pc            =response.GetParam("pc", ref exists);
				contact.Cc            =response.GetParam("cc", ref exists);
				contact.Voice         =response.GetParam("voice", ref exists);
				contact.Fax           =response.GetParam("fax", ref exists);
				contact.Email         =response.GetParam("email", ref exists);
				contact.Vat           =response.GetParam("vat", ref exists);
				contact.IdentValue    =response.GetParam("ident_value", ref exists);
				contact.IdentType     =ConvertStringToIdentType(response.GetParam("ident_type", ref exists));
				contact.NotifyEmail   =response.GetParam("notify_email", ref exists);
				contact.AuthInfo 	  =response.GetParam("auth_info", ref exists);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_email", ref exists),       out contact.Disclose.DiscloseEmail);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_fax", ref exists),         out contact.Disclose.DiscloseFax);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_voice", ref exists),       out contact.Disclose.DiscloseVoice);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_vat", ref exists),         out contact.Disclose.DiscloseVat);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_ident", ref exists),       out contact.Disclose.DiscloseIdent);
				QUAVIVELClient.BoolTryParse(response.GetParam("disclose_notify_email", ref exists),out contact.Disclose.DiscloseNotifyEmail);
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Deletes contact cId, sending password alongside the id; only the result code is read
		/// from the reply.
		/// </summary>
		public bool DeleteByPassword(string cId, string password, uint mid, out CZError error)
		{
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685256ul, mid);

			msg.SetParamOrNone("id", cId);
			msg.SetParamOrNone("password", password);

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735254ul)
			{
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Sends only the id under its own literal command code; success is the single literal code
		/// below, and no reply parameters are read.
		/// </summary>
		public bool SendAuthInfo(string cId, uint mid, out CZError error)
		{
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685257ul, mid);

			msg.SetParamOrNone("id", cId);

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735255ul)
			{
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Sends the id with a lifetime in days; only the result code matters.
		/// </summary>
		public bool SendPassword(string cId, int expireInDays, uint mid, out CZError error)
		{
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685258ul, mid);

			msg.SetParamOrNone("id", cId);
			// expireInDays goes out as its decimal string, for example 30 becomes "30"; no range
			// check happens here, so zero or negative values reach the server unchanged.
			msg.SetParamOrNone("expire_in_days", expireInDays.ToString());

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735256ul)
			{
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Sends the contact id with curAuthInfo under current_auth_info; the outcome is only the
		/// result code.
		/// </summary>
		public bool Transfer(string cId, string curAuthInfo, uint mid, out CZError error)
		{
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685252ul, mid);

			msg.SetParamOrNone("id", cId);
			msg.SetParamOrNone("current_auth_info", curAuthInfo);

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735252ul)
			{
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Sends the whole contact plus password, so every field is transmitted, not only changed
		/// ones; null fields go through SetParamOrNone like any other.
		/// </summary>
		public bool UpdateByPassword(ContactType contact, string password, uint mid, out CZError error)
		{
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685254ul, mid);

			msg.SetParamOrNone("id",            contact.Id);
			msg.SetParamOrNone("name",          contact.Name);
			msg.SetParamOrNone("org",           contact.Org);
			msg.SetParamOrNone("street_1",      contact.Street1);
			msg.SetParamOrNone("street_2",      contact.Street2);
			msg.SetParamOrNone("street_3",      contact.Street3);
			msg.SetParamOrNone("city",          contact.City);
			msg.SetParamOrNone("sp",            contact.Sp);
			msg.SetParamOrNone("pc",            contact.Pc);
			msg.SetParamOrNone("cc",            contact.Cc);
			msg.SetParamOrNone("voice",         contact.Voice);
			msg.SetParamOrNone("fax",           contact.Fax);
			msg.SetParamOrNone("email",         contact.Email);
			msg.SetParamOrNone("vat",           contact.Vat);
			msg.SetParamOrNone("ident_value",   contact.IdentValue);
			msg.SetParamOrNone("ident_type",    ConvertIdentTypeToString(contact.IdentType));
			msg.SetParamOrNone("notify_email",  contact.NotifyEmail);
			msg.SetParamOrNone("auth_info",     contact.AuthInfo);
			msg.SetParamOrNone("disclose_email",      contact.Disclose.DiscloseEmail.ToString());
			msg.SetParamOrNone("disclose_fax",        contact.Disclose.DiscloseFax.ToString());
			msg.SetParamOrNone("disclose_voice",      contact.Disclose.DiscloseVoice.ToString());
			msg.SetParamOrNone("disclose_vat",        contact.Disclose.DiscloseVat.ToString());
			msg.SetParamOrNone("disclose_ident",      contact.Disclose.DiscloseIdent.ToString());
			msg.SetParamOrNone("disclose_notify_email", contact.Disclose.DiscloseNotifyEmail.ToString());
			// disclose_reset is sent only by this method; Create does not include it.
			msg.SetParamOrNone("disclose_reset",      contact.Disclose.DiscloseReset.ToString());
			msg.SetParamOrNone("password",      password);

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735253ul)
			{
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Lists entries linked to contact cId from the reply's "list" table.
		/// </summary>
		public bool ListDomains(string cId, out string[] list, uint mid, out CZError error)
		{
			list=null;
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685259ul, mid);
			msg.SetParamOrNone("id", cId);

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735257ul)
			{
				// On success list is still null when the table is missing or empty, so null means
				// an empty result only when the method returned true.
				list=QUAVIVELClient.ReadTable(response, "list");
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Same flow as ListDomains with its own command and success codes; list is null both on
		/// failure and on an empty result.
		/// </summary>
		public bool ListNsSets(string cId, out string[] list, uint mid, out CZError error)
		{
			list=null;
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685260ul, mid);
			msg.SetParamOrNone("id", cId);

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735258ul)
			{
				list=QUAVIVELClient.ReadTable(response, "list");
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Same flow as ListNsSets, using the key-set command code and its own success code.
		/// </summary>
		public bool ListKeySets(string cId, out string[] list, uint mid, out CZError error)
		{
			list=null;
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685264ul, mid);
			msg.SetParamOrNone("id", cId);

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735261ul)
			{
				list=QUAVIVELClient.ReadTable(response, "list");
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}

		/// <summary>
		/// Private variant that sends no parameters at all, only the command code and mid, and
		/// reads the "list" table the same way.
		/// </summary>
		private bool List(out string[] list, uint mid, out CZError error)
		{
			list=null;
			error=new CZNoError();
			bool tmpresult=false;
			bool closeConnection=false;

			if (!client.Connected)
			{
				client.Connect();
				closeConnection=true;
			}

			Message msg=new Message(2251799813685261ul, mid);

			IResponse response=client.SendMessage(msg);
			if (response.Result.Value == 2251799813735259ul)
			{
				list=QUAVIVELClient.ReadTable(response, "list");
				tmpresult=true;
			}
			else
			{
				error=reg.ResolveError(response);
				tmpresult=false;
			}

			if (closeConnection)
			{
				client.Disconnect();
			}
			return tmpresult;
		}
	}
}
