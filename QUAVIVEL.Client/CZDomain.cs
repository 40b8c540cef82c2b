/*
 * Wraps the registry's domain operations as synchronous request/response calls over a shared
 * QUAVIVELClient. Each method follows the same path. It connects if the client is not yet
 * connected, then builds a Message from a fixed request code and the caller's mid. It copies its
 * arguments into named parameters or tables, sends the message, and compares the result value with
 * one success code. On success it reads response parameters or tables into its out values; any
 * other result is handed to the registration object's ResolveError to produce the CZError. A
 * connection opened by a call is closed by that call, while one the caller opened stays open, so
 * several calls can share one connection.
 */
using System;
using System.Collections.Generic;
using Quaretix.CMS.Common.Core;
using Quaretix.CMS.Common;

namespace QUAVIVEL.Client
{
    /// <summary>
    /// Has no state beyond two references, so every call is independent. All error mapping goes to
    /// the CZRegistration passed in.
    /// </summary>
    public class CZDomain
    {
        /// <summary>
        /// Shared transport. Its Connected flag decides whether a method opens and closes the
        /// connection itself.
        /// </summary>
        QUAVIVELClient m_client;
        /// <summary>
        /// Used only for its ResolveError, which turns a non-success response into a CZError for
        /// every method in this class.
        /// </summary>
        CZRegistration m_reg;

        /// <summary>
        /// Internal, so instances are created from inside the assembly. Neither argument is
        /// checked, and a null client would first fail at the Connected check of whichever method
        /// is called.
        /// </summary>
        internal CZDomain(QUAVIVELClient client, CZRegistration reg)
        {
            m_client = client;
            m_reg = reg;
        }

        /// <summary>
        /// Turns a two-column response table into DomainSpecRegType items, with column 0 as the
        /// domain name and column 1 as a date string. Returns null rather than an empty array when
        /// the table is absent or has no rows.
        /// </summary>
        DomainSpecRegType[] ReadDomainSpecRegTable(IResponse resp, string tableName)
        {
            DomainSpecRegType[] ret = null;

            // Reused for every row. It is overwritten by each TryParse call, so no value carries
            // over from the previous row.
            DateTime ddate;
            bool tableFound = false;
            // GetTable sets tableFound. The table is only read after that flag is checked, so its
            // value when no table is found is never relied on.
            Quaretix.CMS.Common.DataTable table = resp.GetTable(tableName, ref tableFound);

            // The Count check also makes an empty table give null instead of a zero-length array.
            if (tableFound && table.Count > 0)
            {
                // Elements of a struct array are assigned field by field in place, so no per-row
                // construction is needed.
                ret = new DomainSpecRegType[table.Count];
                for (int i = 0; i < table.Count; i++)
                {
                    ret[i].DomainName = table[i][0];
                    // A date that DateTime.TryParse cannot read, for example an empty cell,
                    // becomes DateTime.MinValue instead of failing the whole list. Parsing follows
                    // the current culture.
                    if (!DateTime.TryParse(table[i][1], out ddate))
                        ddate = DateTime.MinValue;
                    ret[i].DeletedDate = ddate;
                }
            }

            return ret;
        }

        /// <summary>
        /// Metoda slouží k dotazu na informace o doméně. 
        /// Tato funkce je u Registra volně přístupná.
        /// </summary>
        /// <param name="domainName">jméno domény ASCII formatu</param>
        /// <param name="info">informace o doméně</param>
        /// <param name="error">chyba při provádění funkce</param>
        /// <param name="mid">identifikátor message, lze zadat konstantu MessageCatalog.Unknown</param>
        /// <returns>true, pokud nedošlo k chybě při provádění funkce, false pokud došlo k chybě při provádění funkce</returns>
        public bool Whois(string domainName, out DomainWhoisType info, uint mid, out CZError error)
        {
            // Out values are set first so they are defined on every return path. On failure info
            // stays an empty struct and error is replaced.
            info = new DomainWhoisType();
            error = new CZNoError();

            bool ret = false;

            // Connect only if needed and remember that this call did so. The flag is checked at
            // the end to leave the caller's connection state as it was.
            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            // The request code selects the operation and mid is forwarded unchanged. The reply
            // counts as success only if it carries the one result value checked below.
            Message msg = new Message(2251799813816322UL, mid);
            msg.SetParamOrNone("domain_name", domainName);

            IResponse resp = m_client.SendMessage(msg);

            // paramFound is written by each GetParam but never read afterwards. A field missing
            // from the reply therefore does not fail the call; the field simply gets whatever
            // GetParam returns.
            bool paramFound = false;
            if (resp.Result.Value == 2251799813866322UL)
            {
                // The response parameter names match the DomainWhoisType fields one to one, except
                // that nsset and keyset map to NsSet and KeySet.
                info.DomainName = resp.GetParam("domain_name", ref paramFound);
                info.CrDate = resp.GetParam("cr_date", ref paramFound);
                info.ClId = resp.GetParam("cl_id", ref paramFound);
                info.CrId = resp.GetParam("cr_id", ref paramFound);
                info.UpId = resp.GetParam("up_id", ref paramFound);
                info.UpDate = resp.GetParam("up_date", ref paramFound);
                info.TrDate = resp.GetParam("tr_date", ref paramFound);
                info.Registrant = resp.GetParam("registrant", ref paramFound);
                info.NsSet = resp.GetParam("nsset", ref paramFound);
                info.KeySet = resp.GetParam("keyset", ref paramFound);
                info.ExDate = resp.GetParam("ex_date", ref paramFound);
                // admin and temp_contact are lists, so they go through the shared table reader
                // rather than GetParam.
                info.Admin = QUAVIVELClient.ReadTable(resp, "admin");
                info.TempContact = QUAVIVELClient.ReadTable(resp, "temp_contact");
                ret = true;
            }
            else
            {
                // Every result other than the single success value, known or unknown, is mapped by
                // the registration object.
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            // Disconnect only a connection this call opened. A connection the caller opened
            // beforehand stays up.
            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Metoda slouží k dotazu, zdali je daná doména obsazená. Metoda je u Registra volně přístupná. 
        /// </summary>
        /// <param name="domainName">jméno domény v ASCII formátu</param>
        /// <param name="check">informace o stavu domény</param>
        /// <param name="error">chyba při provádění funkce</param>
        /// <param name="mid">identifikátor message, lze zadat konstantu MessageCatalog.Unknown</param>
        /// <returns>true pokud nedošlo k chybě při provádění funkce, false pokud došlo k chybě při provádění funkce</returns>
        public bool Check(string domainName, out CheckType check, uint mid, out CZError error)
        {
            // check starts as a default struct, so Avail is false and Reason is null until a
            // successful reply fills them.
            check = new CheckType();
            error = new CZNoError();

            bool ret = false;

            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816321UL, mid);
            msg.SetParamOrNone("domain_name", domainName);

            IResponse resp = m_client.SendMessage(msg);
            bool paramFound = false;
            // ret is set to true before parsing and can still be turned back to false inside this
            // branch.
            if (resp.Result.Value == 2251799813866321UL)
            {
                ret = true;
                // A successful reply whose avail parameter cannot be parsed as a bool is still
                // reported as failure. ret becomes false and error becomes a CZUnknownError, with
                // check.Avail left as BoolTryParse leaves it.
                if (!QUAVIVELClient.BoolTryParse(resp.GetParam("avail", ref paramFound), out check.Avail))
                {
                    error = new CZUnknownError();
                    ret = false;
                }
                // The reason table is read even after a parse failure, so check.Reason may be
                // filled while the method returns false.
                check.Reason = QUAVIVELClient.ReadTable(resp, "reason");
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Sends a request with no parameters and returns the list table as strings. list stays
        /// null on failure.
        /// </summary>
        private bool List(out string[] list, uint mid, out CZError error)
        {
            list = null;
            error = new CZNoError();

            bool ret = false;

            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816325UL, mid);

            IResponse resp = m_client.SendMessage(msg);

            // Only this exact result value counts as success; any other goes to ResolveError.
            if (resp.Result.Value == 2251799813866324UL)
            {
                list = QUAVIVELClient.ReadTable(resp, "list");
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Same shape as List, but with its own request and success values. It returns the list
        /// table as plain strings, or null on failure.
        /// </summary>
        public bool ListInvoiced(out string[] list, uint mid, out CZError error)
        {
            list = null;
            error = new CZNoError();

            bool ret = false;

            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816334UL, mid);

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2251799813866332UL)
            {
                list = QUAVIVELClient.ReadTable(resp, "list");
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Returns domains with their deletion dates. list is null on failure, and also on success
        /// when the server sends a missing or empty table.
        /// </summary>
        public bool ListToBeDeleted(out DomainSpecRegType[] list, uint mid, out CZError error)
        {
            list = null;
            error = new CZNoError();

            bool ret = false;

            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816335UL, mid);

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2251799813866333UL)
            {
                // Uses the local two-column reader rather than QUAVIVELClient.ReadTable, because
                // each row carries a date as well as a name.
                list = ReadDomainSpecRegTable(resp, "list");
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;

        }

        /// <summary>
        /// Submits a creation order for a domain. respondTo and requestId go out unchanged as
        /// parameters, and no result data is read back, only success or error.
        /// </summary>
        public bool CreateOrder(
            DomainType domain,
            string respondTo,
            string requestId,
            uint mid,
            out CZError error)
        {
            error = new CZNoError();

            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816326UL, mid);
            msg.SetParamOrNone("domain_name", domain.DomainName);
            // Period is sent as its decimal string, so 12 becomes "12", and a default DomainType
            // sends "0".
            msg.SetParamOrNone("period", domain.Period.ToString());
            msg.SetParamOrNone("nsset", domain.NsSet);
            msg.SetParamOrNone("registrant", domain.Registrant);
            // Admin goes out as a table, not as a single parameter.
            QUAVIVELClient.AddTableToMessage(msg, "admin", domain.Admin);
            msg.SetParamOrNone("auth_info", domain.AuthInfo);
            msg.SetParamOrNone("respond_to", respondTo);
            msg.SetParamOrNone("request_id", requestId);

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2251799813866325UL)
            {
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Updates a domain, authorised by a contact id and password. Only the fields written below
        /// are sent: KeySet, but not Period, Registrant or Admin. The add/remove arrays are sent as
        /// tables.
        /// </summary>
        public bool UpdateByPassword(
            DomainType domain,
            string cId,
            string password,
            uint mid,
            out CZError error)
        {
            error = new CZNoError();

            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816328UL, mid);
            msg.SetParamOrNone("domain_name", domain.DomainName);
            msg.SetParamOrNone("nsset", domain.NsSet);
            msg.SetParamOrNone("keyset", domain.KeySet);
            // Three separate tables let the server add and remove admin contacts and drop
            // temporary contacts in one request.
            QUAVIVELClient.AddTableToMessage(msg, "admin_add", domain.AdminAdd);
            QUAVIVELClient.AddTableToMessage(msg, "admin_rem", domain.AdminRem);
            QUAVIVELClient.AddTableToMessage(msg, "temp_contact_rem", domain.TempContactRem);
            msg.SetParamOrNone("auth_info", domain.AuthInfo);
            msg.SetParamOrNone("contact", cId);
            msg.SetParamOrNone("password", password);

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2251799813866326UL)
            {
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Sends only the domain name and reads nothing back but the result.
        /// </summary>
        public bool SendAuthInfo(
            string domainName,
            uint mid,
            out CZError error)
        {
            error = new CZNoError();

            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816330UL, mid);
            msg.SetParamOrNone("domain_name", domainName);

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2251799813866328UL)
            {
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }


        /// <summary>
        /// Funkce slouží k provedení změny na dané doméně spojené s aktualizací obslužné množiny jmenné služby.
        /// Pokud není zadán contact a password, je provádění změny podmíněno zadáním správného AuthInfo jmenné služby.
        /// </summary>
        /// <param name="oldNsSet">identifikátor staré obslužné množiny jmenné služby</param>
        /// <param name="newNsSet">identifikátor nové obslužné množiny jmenné služby </param>
        /// <param name="cId">identifikátor technického kontaktu</param>
        /// <param name="password">heslo technického kontaktu, zadané v EPP volání ContactCreate</param>
        /// <param name="changeList">seznam změněných domén - klíč obsahuje jméno změněné domény, value - je true, pokud se i jmenná služba podílela na plnění funkce</param>
        /// <param name="mid">identifikátor message, lze zadat konstantu MessageCatalog.Unknown</param>
        /// <param name="error">chyba při provádění funkce</param>
        /// <returns>true, pokud nedošlo k chybě při provádění funkce, false pokud došlo k chybě při provádění funkce</returns>
        public bool ReplaceNsSetByPassword(
            string oldNsSet,
            string newNsSet,
            string cId,
            string password,
            out Dictionary<string, bool> changeList,
            uint mid,
            out CZError error)
        {
            // changeList stays null on failure, and also on success when change_list is missing or
            // empty, so callers must check for null before enumerating.
            changeList = null;
            error = new CZNoError();

            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816332UL, mid);
            msg.SetParamOrNone("old_nsset", oldNsSet);
            msg.SetParamOrNone("new_nsset", newNsSet);
            msg.SetParamOrNone("contact", cId);
            msg.SetParamOrNone("password", password);
            IResponse resp = m_client.SendMessage(msg);

            bool tableFound=false;
            if (resp.Result.Value == 2251799813866330UL)
            {
                // Read only inside the success branch; on failure the response is not searched for
                // this table.
                Quaretix.CMS.Common.DataTable list = resp.GetTable("change_list", ref tableFound);
                // Each row holds a domain name in column 0 and a bool string in column 1.
                if (tableFound && list.Count > 0)
                {
                    changeList = new Dictionary<string, bool>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        bool involved=false;
                        // The return value of BoolTryParse is not used. Unlike in Check, an
                        // unreadable flag therefore does not turn the call into a failure.
                        QUAVIVELClient.BoolTryParse(list[i][1], out involved);
                        // Dictionary.Add throws ArgumentException if the same domain name appears
                        // in two rows.
                        changeList.Add(list[i][0], involved);
                    }
                }
                // Success is reported whether or not any changed domains were listed.
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Funkce smaže doménu v registru. Volání je úspěšné pouze v případě, že doména je v dané chvíli smazatelná. 
        /// Volání je podmíněno uvedením cId a password, nebo uvedením správného AuthInfo jmenné služby jako parametru authInfo.
        /// </summary>
        /// <param name="domainName">jméno domény v ASCII formátu</param>
        /// <param name="cId">identifikátor technického kontaktu</param>
        /// <param name="password">hesloto technického kontaktu</param>
        /// <param name="mid">identifikátor message, lze zadat konstantu MessageCatalog.Unknown</param>
        /// <param name="error">chyba při provádění funkce</param>
        /// <returns>true, pokud nedošlo k chybě při provádění funkce, false pokud došlo k chybě při provádění funkce</returns>
        public bool DeleteByPassword(
            string domainName,
            string cId,
            string password,
            uint mid,
            out CZError error)
        {
            error = new CZNoError();
            
            bool ret = false;
            

            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            // Every argument goes through SetParamOrNone, and contact and password are sent as
            // given.
            Message msg = new Message(2251799813816324UL, mid);
            msg.SetParamOrNone("domain_name", domainName);
            msg.SetParamOrNone("contact", cId);
            msg.SetParamOrNone("password", password);

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2251799813866323UL)
            {
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Funkce provede transfer domény. Volání je podmíněno uvedením správného AuthInfo jmenné služby jako parametru authInfo.
        /// </summary>
        /// <param name="domainName">jméno domény v ASCII formátu</param>
        /// <param name="nId">identifikátor nového registrátora</param>
        /// <param name="curAuthInfo">bezpečnostní heslo jmenné služby</param>
        /// <param name="mid">identifikátor message, lze zadat konstantu MessageCatalog.Unknown</param>
        /// <param name="error">chyba při provádění funkce</param>
        /// <returns>true, pokud nedošlo k chybě při provádění funkce, false pokud došlo k chybě při provádění funkce</returns>
        public bool Transfer(
            string domainName,
            string nId,
            string curAuthInfo,
            uint mid,
            out CZError error)
        {
            error = new CZNoError();

            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            // The new registrar and the current auth info are sent as registrar and
            // current_auth_info.
            Message msg = new Message(2251799813816331UL, mid);
            msg.SetParamOrNone("domain_name", domainName);
            msg.SetParamOrNone("registrar", nId);
            msg.SetParamOrNone("current_auth_info", curAuthInfo);

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2251799813866329UL)
            {
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }

        /// <summary>
        /// Places a renewal order. As in CreateOrder, respondTo and requestId pass straight through
        /// and only the result value is checked.
        /// </summary>
        public bool RenewOrder(
            string domainName,
            int dPeriod,
            string respondTo,
            string requestId,
            uint mid,
            out CZError error)
        {
            error = new CZNoError();

            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2251799813816333UL, mid);
            msg.SetParamOrNone("domain_name", domainName);
            // dPeriod is sent with int.ToString and is not checked first, so -1 goes out as "-1".
            msg.SetParamOrNone("period", dPeriod.ToString());
            msg.SetParamOrNone("respond_to", respondTo);
            msg.SetParamOrNone("request_id", requestId);

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2251799813866331UL)
            {
                ret = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;
        }
    }
}
