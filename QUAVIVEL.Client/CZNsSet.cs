/*
 * Sends name-server-set requests to the registry through one shared client and turns each reply
 * into a bool plus a typed error. Every public method follows the same steps: assign its out
 * values, connect if the client is not connected, build a Message from a request code and the
 * caller's mid, send it, and compare the result with one success code. On a match it reads the
 * reply fields; on any other code it hands the response to the registration object's ResolveError.
 * A connection the method opened itself is closed before it returns. Create and UpdateByPassword
 * flatten an NsSetType into ten numbered name parameters and ten numbered address tables, and
 * Whois reads them back in that slotted shape. Because each method connects on demand, a caller
 * that calls Connect first can run several requests over one connection, which these methods then
 * leave open.
 */
using System.Collections.Generic;
using Quaretix.CMS.Common;
using Quaretix.CMS.Client;
using Quaretix.CMS.Common.Core;

namespace QUAVIVEL.Client
{
    /// <summary>
    /// Wraps the name-server-set requests for one client connection; every public method returns
    /// true only when the server answers with the success code expected for that request, and
    /// otherwise reports the failure through the error out parameter.
    /// </summary>
    public class CZNsSet
    {
        /// <summary>
        /// The connection every request goes through. Its Connected state at the start of a call
        /// decides whether that call opens and closes its own connection.
        /// </summary>
        private QUAVIVELClient m_client;
        /// <summary>
        /// Used only on the failure path, to turn a response whose result code did not match into a
        /// CZError.
        /// </summary>
        private CZRegistration m_reg;

        /// <summary>
        /// Only the owning library creates this; the client and registration objects are shared
        /// with it, not copied.
        /// </summary>
        internal CZNsSet(QUAVIVELClient client, CZRegistration reg)
        {
            m_client = client;
            m_reg = reg;
        }

        /// <summary>
        /// Seznam domen, ktere pouzivaji jmennou sluzbu.
        /// </summary>
        public bool ListDomains(string nId, out string[] list, uint mid, out CZError error)
        {
            // Stays null unless the success code matches, so callers must check the return value
            // before they use the list.
            list = null;
            // Starts as no-error so the success path never leaves the out parameter unset.
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            // Connects on demand and remembers that it did, so the method closes only a connection
            // it opened itself and leaves a caller's open connection alone.
            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Request and success codes are paired per method and do not share one fixed gap. Here
            // the success code is 49998 above the request code, while Check, Whois, Create and
            // Transfer use a gap of 50000. Change a pair only as a pair.
            Message msg = new Message(2251799813750794ul, mid);
            // The set id is the only parameter; the server looks up which domains use that set.
            msg.SetParamOrNone("id", nId);

            IResponse resp = m_client.SendMessage(msg);
            // Success is recognised by one exact result code per request; any other code,
            // including another success code, is treated as a failure.
            if (resp.Result.Value == 2251799813800792ul)
            {
                // The domain names come from the reply table named list. ListWithNameServer and
                // List read the same table name.
                list = QUAVIVELClient.ReadTable(resp, "list");
                retVal = true;
            }
            else
            {
                // Every non-matching result goes to the registration object, which turns it into
                // one of the typed error results.
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            // Disconnect only runs when SendMessage returns; if it throws, a connection opened
            // here stays open.
            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }


        /// <summary>
        /// Seznam jmenných sad pro zadaný nameserver
        /// </summary>
        public bool ListWithNameServer(string nName, out string[] list, uint mid, out CZError error)
        {
            // Same shape as ListDomains, but the request is keyed by a name-server host name
            // rather than by a set id.
            list = null;
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            Message msg = new Message(2251799813750795ul, mid);
            // The host name goes under ns_name, not id, which is how the server tells this lookup
            // apart from an id-based one.
            msg.SetParamOrNone("ns_name", nName);

            IResponse resp = m_client.SendMessage(msg);
            // This success code is also 49998 above its request code, like ListDomains.
            if (resp.Result.Value == 2251799813800793ul)
            {
                list = QUAVIVELClient.ReadTable(resp, "list");
                retVal = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Seznam jmennych sad.
        /// </summary>
        private bool List(out string[] list, uint mid, out CZError error)
        {
            // On failure the list stays null, as in the other list methods.
            list = null;
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // No parameters are set, so the request carries only its code and the caller's mid.
            Message msg = new Message(2251799813750796ul, mid);
            IResponse resp = m_client.SendMessage(msg);
            // The matching success code for this request, 49998 above it.
            if (resp.Result.Value == 2251799813800794ul)
            {
                list = QUAVIVELClient.ReadTable(resp, "list");
                retVal = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Presun jmenne sady do dane registratury. 
        /// </summary>
        public bool Transfer(string nId, string curAuthInfo, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Moving a set needs both its id and its current auth info, sent as two separate
            // parameters.
            Message msg = new Message(2251799813750788ul, mid);
            msg.SetParamOrNone("id", nId);
            // The caller's curAuthInfo is sent unchanged under current_auth_info.
            msg.SetParamOrNone("current_auth_info", curAuthInfo);


            IResponse resp = m_client.SendMessage(msg);
            // Here the success code is exactly 50000 above the request code.
            if (resp.Result.Value == 2251799813800788ul)
                retVal = true;
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Kontrola pro vytvoreni jmenne sady. 
        /// </summary>
        public bool Check(string nId, out CheckType check, uint mid, out CZError error)
        {
            // Assigned before any request, so the out value is set on every path, including a
            // failed or unparsable reply.
            check = new CheckType();
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            Message msg = new Message(2251799813750785ul, mid);
            msg.SetParamOrNone("id", nId);

            IResponse resp = m_client.SendMessage(msg);
            // Set by GetParam but never read, so a missing field and an empty one are handled the
            // same way.
            bool param_exists = false;
            // Only this code counts as success; any other code goes to ResolveError, and check
            // keeps the values it was created with.
            if (resp.Result.Value == 2251799813800785ul)
            {
                retVal = true;
                // If avail cannot be parsed the call fails with an unknown error even though the
                // server reported success; the reason table is still read.
                if (!QUAVIVELClient.BoolTryParse(resp.GetParam("avail", ref param_exists), out check.Avail))
                {
                    error = new CZUnknownError();
                    retVal = false;
                }
                check.Reason = QUAVIVELClient.ReadTable(resp, "reason");
            }
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Vytvoreni jmenne sady. 
        /// </summary>
        public bool Create(NsSetType nsset, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // The set id is sent first, followed by every field of nsset, whether or not it was
            // filled in.
            Message msg = new Message(2251799813750787ul, mid);
            msg.SetParamOrNone("id", nsset.Id);
            // Names go into ten fixed parameters, ns_name_1 to ns_name_10. The same number is used
            // for the ns_addr table below, so a name and its addresses must sit in the same slot.
            msg.SetParamOrNone("ns_name_1", nsset.NsName1);
            msg.SetParamOrNone("ns_name_2", nsset.NsName2);
            msg.SetParamOrNone("ns_name_3", nsset.NsName3);
            msg.SetParamOrNone("ns_name_4", nsset.NsName4);
            msg.SetParamOrNone("ns_name_5", nsset.NsName5);
            msg.SetParamOrNone("ns_name_6", nsset.NsName6);
            msg.SetParamOrNone("ns_name_7", nsset.NsName7);
            msg.SetParamOrNone("ns_name_8", nsset.NsName8);
            msg.SetParamOrNone("ns_name_9", nsset.NsName9);
            msg.SetParamOrNone("ns_name_10", nsset.NsName10);
            // Each slot's addresses are sent as their own table rather than as one shared list.
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_1", nsset.NsAddr1);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_2", nsset.NsAddr2);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_3", nsset.NsAddr3);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_4", nsset.NsAddr4);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_5", nsset.NsAddr5);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_6", nsset.NsAddr6);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_7", nsset.NsAddr7);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_8", nsset.NsAddr8);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_9", nsset.NsAddr9);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_10", nsset.NsAddr10);
            // Technical contacts are sent as one table that is not numbered.
            QUAVIVELClient.AddTableToMessage(msg, "tech", nsset.Tech);
            // The auth info is sent as plain text with the other fields.
            msg.SetParamOrNone("auth_info", nsset.AuthInfo);
            // The report level is sent as its ToString text, so the server receives its textual
            // form.
            msg.SetParamOrNone("report_level", nsset.ReportLevel.ToString());

            IResponse resp = m_client.SendMessage(msg);
            // A match gives true. The method reads nothing back from a successful create.
            if (resp.Result.Value == 2251799813800787ul)
                retVal = true;
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Podrobne informace nsset. 
        /// </summary>
        public bool Whois(string nId, out NsSetWhoisType info, uint mid, out CZError error)
        {
            // Created before the request, so a failed call still hands back an object whose fields
            // were never filled from the reply.
            info = new NsSetWhoisType();
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            Message msg = new Message(2251799813750786ul, mid);
            msg.SetParamOrNone("id", nId);

            IResponse resp = m_client.SendMessage(msg);

            bool param_exists = false;
            // Reply fields are read only after this exact success code has matched.
            if (resp.Result.Value == 2251799813800786ul)
            {
                // Each field shares one existence flag that is never read, so missing fields come
                // back as whatever GetParam returns for them.
                info.Id = resp.GetParam("id", ref param_exists);
                // Dates are copied as the strings the server sends. Nothing is parsed here, unlike
                // avail in Check.
                info.CrDate = resp.GetParam("cr_date", ref param_exists);
                info.ClId = resp.GetParam("cl_id", ref param_exists);
                info.CrId = resp.GetParam("cr_id", ref param_exists);
                info.UpId = resp.GetParam("up_id", ref param_exists);
                info.UpDate = resp.GetParam("up_date", ref param_exists);
                info.TrDate = resp.GetParam("tr_date", ref param_exists);
                // Tech contacts come back as a table, the same shape Create sends them in.
                info.Tech = QUAVIVELClient.ReadTable(resp, "tech");
                // Names come back as one table while addresses come back as ten numbered tables,
                // one per name-server slot.
                info.NsName = QUAVIVELClient.ReadTable(resp, "ns_name");
                info.NsAddr1 = QUAVIVELClient.ReadTable(resp, "ns_addr_1");
                info.NsAddr2 = QUAVIVELClient.ReadTable(resp, "ns_addr_2");
                info.NsAddr3 = QUAVIVELClient.ReadTable(resp, "ns_addr_3");
                info.NsAddr4 = QUAVIVELClient.ReadTable(resp, "ns_addr_4");
                info.NsAddr5 = QUAVIVELClient.ReadTable(resp, "ns_addr_5");
                info.NsAddr6 = QUAVIVELClient.ReadTable(resp, "ns_addr_6");
                info.NsAddr7 = QUAVIVELClient.ReadTable(resp, "ns_addr_7");
                info.NsAddr8 = QUAVIVELClient.ReadTable(resp, "ns_addr_8");
                info.NsAddr9 = QUAVIVELClient.ReadTable(resp, "ns_addr_9");
                info.NsAddr10 = QUAVIVELClient.ReadTable(resp, "ns_addr_10");
                // Set only after every field and table has been read.
                retVal = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Smazani jmenne sady. 
        /// </summary>
        public bool DeleteByPassword(string nId, string cId, string password, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Deleting needs a contact id and a password besides the set id. This is the same trio
            // UpdateByPassword sends.
            Message msg = new Message(2251799813750792ul, mid);
            msg.SetParamOrNone("id", nId);
            // The contact id and password go under the parameter names contact and password.
            msg.SetParamOrNone("contact", cId);
            msg.SetParamOrNone("password", password);

            IResponse resp = m_client.SendMessage(msg);
            // The success code is 49998 above the request code, a different gap from the one
            // Create uses.
            if (resp.Result.Value == 2251799813800790ul)
                retVal = true;
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Odeslani autorizacni informace vlastnikovi. 
        /// </summary>
        public bool SendAuthInfo(string nId, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Only the set id is sent, and nothing is read back from a successful reply.
            Message msg = new Message(2251799813750793ul, mid);
            msg.SetParamOrNone("id", nId);

            IResponse resp = m_client.SendMessage(msg);
            // Only true or false is reported; the reply holds nothing the method reads.
            if (resp.Result.Value == 2251799813800791ul)
                retVal = true;
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Aktualizace jmenne sady. 
        /// </summary>
        public bool UpdateByPassword(NsSetType nsset, string cId, string password, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Sends the whole NsSetType, the same as Create, and then adds the removal tables and
            // the contact credentials.
            Message msg = new Message(2251799813750790ul, mid);
            msg.SetParamOrNone("id", nsset.Id);
            // The name and address slots are numbered the same way as in Create, so slot n means
            // the same here as there.
            msg.SetParamOrNone("ns_name_1", nsset.NsName1);
            msg.SetParamOrNone("ns_name_2", nsset.NsName2);
            msg.SetParamOrNone("ns_name_3", nsset.NsName3);
            msg.SetParamOrNone("ns_name_4", nsset.NsName4);
            msg.SetParamOrNone("ns_name_5", nsset.NsName5);
            msg.SetParamOrNone("ns_name_6", nsset.NsName6);
            msg.SetParamOrNone("ns_name_7", nsset.NsName7);
            msg.SetParamOrNone("ns_name_8", nsset.NsName8);
            msg.SetParamOrNone("ns_name_9", nsset.NsName9);
            msg.SetParamOrNone("ns_name_10", nsset.NsName10);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_1", nsset.NsAddr1);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_2", nsset.NsAddr2);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_3", nsset.NsAddr3);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_4", nsset.NsAddr4);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_5", nsset.NsAddr5);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_6", nsset.NsAddr6);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_7", nsset.NsAddr7);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_8", nsset.NsAddr8);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_9", nsset.NsAddr9);
            QUAVIVELClient.AddTableToMessage(msg, "ns_addr_10", nsset.NsAddr10);
            // Removals go in their own tables, ns_name_rem and tech_rem, next to the additions
            // rather than mixed into them.
            QUAVIVELClient.AddTableToMessage(msg, "ns_name_rem", nsset.NsNameRem);
            QUAVIVELClient.AddTableToMessage(msg, "tech", nsset.Tech);
            QUAVIVELClient.AddTableToMessage(msg, "tech_rem", nsset.TechRem);
            // The auth info and report level are written the same way as in Create. Report level
            // is sent as its ToString text.
            msg.SetParamOrNone("auth_info", nsset.AuthInfo);
            msg.SetParamOrNone("report_level", nsset.ReportLevel.ToString());
            // The contact and password come last, the same pair DeleteByPassword sends.
            msg.SetParamOrNone("contact", cId);
            msg.SetParamOrNone("password", password);

            IResponse resp = m_client.SendMessage(msg);
            // This success code is 49999 above the request code, a gap no other method here uses,
            // so keep the pair exactly as written.
            if (resp.Result.Value == 2251799813800789ul)
                retVal = true;
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }
    }
}
