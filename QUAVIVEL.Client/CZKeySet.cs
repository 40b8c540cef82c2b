/*
 * Runs keyset operations against a registry through a shared client. Each public method connects
 * if the client is not connected, builds a Message from an operation code and parameters, and
 * sends it. It then compares the response's result value to one expected success code. On a match
 * it copies response fields into out values; any other value is handed to the registration object,
 * which turns the response into a CZError. A connection opened by the method is closed before it
 * returns, so a connection the caller opened stays open across calls. DS records travel as
 * five-column string tables, built by CreateDSTable and parsed by ReadDSTable.
 */
using System.Collections.Generic;
using Quaretix.CMS.Common;
using Quaretix.CMS.Client;
using Quaretix.CMS.Common.Core;

namespace QUAVIVEL.Client
{
    public class CZKeySet
    {
        /// <summary>
        /// Shared client used for both the connection state and the sending. This class disconnects
        /// it only after connecting it itself.
        /// </summary>
        private QUAVIVELClient m_client;
        /// <summary>
        /// Supplies ResolveError, which maps every non-success response to a CZError.
        /// </summary>
        private CZRegistration m_reg;

        /// <summary>
        /// Internal constructor, so instances are made only inside this assembly, always with both
        /// references.
        /// </summary>
        internal CZKeySet(QUAVIVELClient client, CZRegistration reg)
        {
            m_client = client;
            m_reg = reg;
        }

        /// <summary>
        /// Flattens DS records into rows of five strings: key tag, algorithm, digest type, digest,
        /// max signature life. ReadDSTable parses the same column order. A null array gives a null
        /// table, and an empty array gives a zero-length one. Example: a record with KeyTag 257 and
        /// Alg 8 gives a row starting {"257","8",...}.
        /// </summary>
        private string[][] CreateDSTable(DSType[] dsTable)
        {
            string[][] retVal = null;
            string[] row = null;
            // Starts at -1 because it is incremented at the top of each iteration, so the first
            // row lands at index 0.
            int i = -1;
            if (dsTable != null)
            {
                retVal = new string[dsTable.Length][];
                foreach (DSType ds in dsTable)
                {
                    i++;
                    row = new string[5];
                    row[0] = ds.KeyTag.ToString();
                    row[1] = ds.Alg.ToString();
                    row[2] = ds.DigestType.ToString();
                    row[3] = ds.Digest;
                    row[4] = ds.MaxSigLife.ToString();
                    retVal[i] = row;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Rebuilds DS records from the named response table. It returns null both when the table
        /// is absent and when it has no rows, so callers see no difference between the two.
        /// </summary>
        private DSType[] ReadDSTable(IResponse resp, string tableName)
        {
            DSType[] retVal = null;
            ushort keytag;
            byte alg, digest_type;
            int maxsiglife;
            bool table_exists = false;
            // GetTable reports through the ref flag whether the table exists. The table is read
            // only when the flag is set.
            DataTable table = resp.GetTable(tableName, ref table_exists);
            if (table_exists && table.Count > 0)
            {
                // Elements are filled in place without being constructed, which requires DSType to
                // be a value type.
                retVal = new DSType[table.Count];
                for (int i = 0; i < table.Count; i++)
                {
                    // Each row is expected to have at least five columns. Text that does not parse
                    // or is out of range becomes 0 instead of failing. For example, "70000" is too
                    // big for ushort and gives key tag 0.
                    if (!ushort.TryParse(table[i][0], out keytag))
                        keytag = 0;
                    retVal[i].KeyTag = keytag;

                    if (!byte.TryParse(table[i][1], out alg))
                        alg = 0;
                    retVal[i].Alg = alg;

                    if (!byte.TryParse(table[i][2], out digest_type))
                        digest_type = 0;
                    retVal[i].DigestType = digest_type;

                    // The digest is copied as text, without any parsing or check.
                    retVal[i].Digest = table[i][3];

                    if (!int.TryParse(table[i][4], out maxsiglife))
                        maxsiglife = 0;
                    retVal[i].MaxSigLife = maxsiglife;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Informace o keyset. 
        /// </summary>
        public bool Whois(string kId, out KeySetWhoisType info, uint mid, out CZError error)
        {
            // Out values are set first so they are defined on every path. On failure, info stays a
            // fresh, empty object.
            info = new KeySetWhoisType();
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            // connect_state records that this call opened the connection and must close it.
            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            Message msg = new Message(2251799813881858ul, mid);
            msg.SetParamOrNone("id", kId);

            IResponse resp = m_client.SendMessage(msg);

            // One flag is shared by every GetParam read and is never inspected, so a missing field
            // does not fail the call.
            bool param_exists = false;
            // Only this exact result value counts as success. Any other value goes to
            // ResolveError.
            if (resp.Result.Value == 2251799813931858ul)
            {
                info.Id = resp.GetParam("id", ref param_exists);
                info.CrDate = resp.GetParam("cr_date", ref param_exists);
                info.ClId = resp.GetParam("cl_id", ref param_exists);
                info.CrId = resp.GetParam("cr_id", ref param_exists);
                info.UpId = resp.GetParam("up_id", ref param_exists);
                info.UpDate = resp.GetParam("up_date", ref param_exists);
                info.TrDate = resp.GetParam("tr_date", ref param_exists);
                info.Tech = QUAVIVELClient.ReadTable(resp, "tech");
                // The tech list comes back as plain strings. DS goes through ReadDSTable and is
                // null when there are no rows.
                info.DS = ReadDSTable(resp, "ds");
                retVal = true;
            }
            else
            {
                error = m_reg.ResolveError(resp);
                retVal = false;
            }

            // Closes only a connection this call opened. A connection the caller opened stays
            // open.
            if (connect_state)
                m_client.Disconnect();

            return retVal;
        }


        /// <summary>
        /// Kontrola pro vytvoreni keyset. 
        /// </summary>
        public bool Check(string kId, out CheckType check, uint mid, out CZError error)
        {
            check = new CheckType();
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Sends only the id. The reply holds an availability flag and a reason table.
            Message msg = new Message(2251799813881857ul, mid);
            msg.SetParamOrNone("id", kId);

            IResponse resp = m_client.SendMessage(msg);
            bool param_exists = false;
            if (resp.Result.Value == 2251799813931857ul)
            {
                retVal = true;
                // A success code alone is not enough. If BoolTryParse cannot read avail, the
                // result becomes false with CZUnknownError.
                if (!QUAVIVELClient.BoolTryParse(resp.GetParam("avail", ref param_exists), out check.Avail))
                {
                    error = new CZUnknownError();
                    retVal = false;
                }
                // Reason is read even when avail failed to parse, so it may hold data alongside an
                // error.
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
        /// Vytvoreni keyset s polozkami 'ds' a 'tech'. 
        /// </summary>
        public bool Create(KeySetType keyset, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // The id and auth_info are sent as parameters. DS and tech are sent as tables.
            Message msg = new Message(2251799813881859ul, mid);
            msg.SetParamOrNone("id", keyset.Id);
            // DS is converted to string rows first, while Tech is already strings and is passed as
            // is. A null DS gives a null table.
            QUAVIVELClient.AddTableToMessage(msg, "ds", CreateDSTable(keyset.DS));
            QUAVIVELClient.AddTableToMessage(msg, "tech", keyset.Tech);
            msg.SetParamOrNone("auth_info", keyset.AuthInfo);

            IResponse resp = m_client.SendMessage(msg);
            if (resp.Result.Value == 2251799813931859ul)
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
        /// Presune keyset to prostredi jine registratury. 
        /// </summary>
        public bool Transfer(string kId, string curAuthInfo, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Sends the keyset id together with curAuthInfo as current_auth_info. The reply
            // carries no data, only a success code.
            Message msg = new Message(2251799813881860ul, mid);
            msg.SetParamOrNone("id", kId);
            msg.SetParamOrNone("current_auth_info", curAuthInfo);


            IResponse resp = m_client.SendMessage(msg);
            if (resp.Result.Value == 2251799813931860ul)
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
        /// Aktualizuje keyset. 
        /// </summary>
        public bool UpdateByPassword(KeySetType keyset, string cId, string password, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Both lists travel in one message as paired tables: ds and ds_rem come from DS and
            // DSRem, tech and tech_rem from Tech and TechRem.
            Message msg = new Message(2251799813881862ul, mid);
            msg.SetParamOrNone("id", keyset.Id);
            QUAVIVELClient.AddTableToMessage(msg, "ds", CreateDSTable(keyset.DS));
            QUAVIVELClient.AddTableToMessage(msg, "ds_rem", CreateDSTable(keyset.DSRem));
            QUAVIVELClient.AddTableToMessage(msg, "tech", keyset.Tech);
            QUAVIVELClient.AddTableToMessage(msg, "tech_rem", keyset.TechRem);
            msg.SetParamOrNone("auth_info", keyset.AuthInfo);
            // The contact id and password go as plain message parameters next to the keyset data.
            msg.SetParamOrNone("contact", cId);
            msg.SetParamOrNone("password", password);

            IResponse resp = m_client.SendMessage(msg);
            if (resp.Result.Value == 2251799813931861ul)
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
        /// Smaze keyset. 
        /// </summary>
        public bool DeleteByPassword(string kId, string cId, string password, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // The keyset is named by id, with the contact id and password as further parameters.
            Message msg = new Message(2251799813881864ul, mid);
            msg.SetParamOrNone("id", kId);
            msg.SetParamOrNone("contact", cId);
            msg.SetParamOrNone("password", password);

            IResponse resp = m_client.SendMessage(msg);
            if (resp.Result.Value == 2251799813931862ul)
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
        /// Posle autorizacni informace vlastnikovi keyset. 
        /// </summary>
        public bool SendAuthInfo(string kId, uint mid, out CZError error)
        {
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            // Only the keyset id is sent. Success is shown by the result code alone.
            Message msg = new Message(2251799813881865ul, mid);
            msg.SetParamOrNone("id", kId);

            IResponse resp = m_client.SendMessage(msg);
            if (resp.Result.Value == 2251799813931863ul)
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
        /// Seznam domen, ktere pouzivaji keyset. 
        /// </summary>
        public bool ListDomains(string kId, out string[] list, uint mid, out CZError error)
        {
            // list stays null on failure. On success it holds the strings of the "list" table.
            list = null;
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            Message msg = new Message(2251799813881866ul, mid);
            msg.SetParamOrNone("id", kId);

            IResponse resp = m_client.SendMessage(msg);
            if (resp.Result.Value == 2251799813931864ul)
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
        /// Ziska seznam keyset. 
        /// </summary>
        private bool List(out string[] list, uint mid, out CZError error)
        {
            // Sends a message with no parameters. On success the "list" table is returned, and on
            // failure list stays null.
            list = null;
            error = new CZNoError();
            bool retVal = false;
            bool connect_state = false;

            if (!m_client.Connected)
            {
                m_client.Connect();
                connect_state = true;
            }

            Message msg = new Message(2251799813881867ul, mid);

            IResponse resp = m_client.SendMessage(msg);
            if (resp.Result.Value == 2251799813931865ul)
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
    }
}
