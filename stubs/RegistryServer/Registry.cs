// Part of the stand-in for the registrar's admin server: the in-memory registry behind it.
using System;
using System.Collections.Generic;
using System.Globalization;
using Quaretix.CMS.Common;
using Quaretix.CMS.Common.Core;

namespace RegistryServer
{
    /// <summary>
    /// Contacts, name-server sets, domains and key sets shared by all connections. A request
    /// 8:0:K:N works on the objects of kind K (the W1 word) and answers 8:0:K:50000+n on success;
    /// failures carry the shared COMMAND_* results with the details the client reads.
    /// </summary>
    class Registry
    {
        public class Session
        {
            public string Registrar;
        }

        class Obj
        {
            public readonly Dictionary<string, string> P = new Dictionary<string, string>();
            public readonly Dictionary<string, List<string[]>> T = new Dictionary<string, List<string[]>>();
            public string Password;
            public DateTime PasswordExpires;

            public List<string[]> Table(string name)
            {
                List<string[]> rows;
                if (!T.TryGetValue(name, out rows))
                    T[name] = rows = new List<string[]>();
                return rows;
            }

            public bool Has(string table, string first)
            {
                return T.ContainsKey(table) && T[table].Exists(row => row[0] == first);
            }
        }

        class CommandError : Exception
        {
            public readonly MessageDescriptor Result;
            public readonly string[] Details;

            public CommandError(ushort result, params string[] details) : base(result.ToString())
            {
                Result = new MessageDescriptor(8, 0, 0, result);
                Details = details;
            }
        }

        delegate void Handler(Session s, IMessage q, Response r);

        class Entry
        {
            public MessageDescriptor Success;
            public bool Open;
            public Handler Handler;
        }

        const int Contact = 0, NsSet = 1, Domain = 2, KeySet = 3;
        static readonly string[] Kinds = { "contact", "nsset", "domain", "keyset" };
        static readonly string[] NotStored = { "contact", "password", "disclose_reset", "period", "respond_to", "request_id" };
        static readonly MessageDescriptor Login = new MessageDescriptor(9, 0, 0, 1);

        readonly Dictionary<string, string> m_Users;
        readonly Dictionary<string, Obj>[] m_Store = new Dictionary<string, Obj>[4];
        readonly Dictionary<string, List<string>> m_Invoiced = new Dictionary<string, List<string>>();
        readonly Dictionary<ulong, Entry> m_Handlers = new Dictionary<ulong, Entry>();
        readonly Random m_Random = new Random();

        public Registry(Dictionary<string, string> users)
        {
            m_Users = users;
            for (int k = 0; k < m_Store.Length; k++)
            {
                int kind = k;
                m_Store[kind] = new Dictionary<string, Obj>();
                On(kind, 1, 50001, (s, q, r) => Check(kind, q, r), true);
                On(kind, 2, 50002, (s, q, r) => Whois(kind, q, r), true);
            }
            foreach (int kind in new[] { Contact, NsSet, KeySet })
            {
                string owner = kind == Contact ? "id" : "contact";
                On(kind, 3, 50003, (s, q, r) => Create(s, kind, q));
                On(kind, 4, 50004, (s, q, r) => Transfer(s, kind, q, s.Registrar));
                On(kind, 6, 50005, (s, q, r) => Update(s, kind, q, owner));
                On(kind, 8, 50006, (s, q, r) => Delete(kind, q, owner));
                On(kind, 9, 50007, (s, q, r) => SendAuthInfo(kind, q));
            }
            On(Contact, 10, 50008, (s, q, r) => SendPassword(q));
            On(Contact, 11, 50009, (s, q, r) => List(r, Users(Domain, Contact, q)));
            On(Contact, 12, 50010, (s, q, r) => List(r, Users(NsSet, Contact, q)));
            On(Contact, 16, 50013, (s, q, r) => List(r, Users(KeySet, Contact, q)));
            On(Contact, 14, 50012, (s, q, r) => Query(Get(Contact, q), r));
            On(Contact, 15, 50012, (s, q, r) => Query(Authorize(q, "id"), r));
            On(NsSet, 10, 50008, (s, q, r) => List(r, Users(Domain, NsSet, q)));
            On(NsSet, 11, 50009, (s, q, r) => ListWithNameServer(q, r));
            On(KeySet, 10, 50008, (s, q, r) => List(r, Users(Domain, KeySet, q)));
            On(Domain, 4, 50003, (s, q, r) => Delete(Domain, q, "contact"));
            On(Domain, 6, 50005, (s, q, r) => CreateOrder(s, q));
            On(Domain, 8, 50006, (s, q, r) => Update(s, Domain, q, "contact"));
            On(Domain, 10, 50008, (s, q, r) => SendAuthInfo(Domain, q));
            On(Domain, 11, 50009, (s, q, r) => Transfer(s, Domain, q, Req(q, "registrar")));
            On(Domain, 12, 50010, (s, q, r) => ReplaceNsSet(q, r));
            On(Domain, 13, 50011, (s, q, r) => RenewOrder(s, q));
            On(Domain, 14, 50012, (s, q, r) => ListInvoiced(s, r));
            On(Domain, 15, 50013, (s, q, r) => ListToBeDeleted(s, r));
        }

        void On(int kind, ushort request, ushort success, Handler handler, bool open = false)
        {
            m_Handlers[new MessageDescriptor(8, 0, (ushort)kind, request).Value] = new Entry
            {
                Success = new MessageDescriptor(8, 0, (ushort)kind, success),
                Open = open,
                Handler = handler
            };
        }

        public Response Handle(Session s, IMessage q)
        {
            Response r = new Response(q.MDesc, q.Mid);
            lock (m_Store)
            {
                try
                {
                    Entry entry;
                    if (q.MDesc == Login)
                        r.Result = Authenticate(s, q);
                    else if (!m_Handlers.TryGetValue(q.MDesc.Value, out entry))
                        throw new CommandError(30002, "runtime_error_number", "1",
                            "runtime_error_desc", "Unsupported request", "runtime_error_value", q.MDesc.ToString());
                    else if (!entry.Open && s.Registrar == null)
                        throw new CommandError(30006);
                    else
                    {
                        entry.Handler(s, q, r);
                        r.Result = entry.Success;
                    }
                }
                catch (CommandError e)
                {
                    r = new Response(q.MDesc, q.Mid);
                    r.Result = e.Result;
                    for (int i = 0; i < e.Details.Length; i += 2)
                        r[e.Details[i]] = e.Details[i + 1];
                }
                catch (Exception e)
                {
                    r = new Response(q.MDesc, q.Mid);
                    r.Result = new MessageDescriptor(8, 0, 0, 30005);
                    r["cznic_exception"] = e.Message;
                }
            }
            return r;
        }

        /// <summary>
        /// The admin login (9:0:0:1) signs the connection in as a registrar, once.
        /// </summary>
        MessageDescriptor Authenticate(Session s, IMessage q)
        {
            string user, password, known;
            if (s.Registrar != null)
                return new MessageDescriptor(9, 0, 0, 30002);
            if (!q.TryGetParam("id_user", out user) || !q.TryGetParam("password", out password)
                || !m_Users.TryGetValue(user, out known) || known != password)
                return new MessageDescriptor(9, 0, 0, 30003);
            s.Registrar = user;
            return new MessageDescriptor(9, 0, 0, 50001);
        }

        static string IdParam(int kind)
        {
            return kind == Domain ? "domain_name" : "id";
        }

        static string Now()
        {
            return DateTime.Now.ToString("s");
        }

        static string Req(IMessage q, string name)
        {
            string value;
            if (!q.TryGetParam(name, out value) || string.IsNullOrEmpty(value))
                throw new CommandError(30001, "syntax_error_param", name, "syntax_error_number", "1",
                    "syntax_error_desc", "Missing required parameter", "syntax_error_value", "");
            return value;
        }

        static int Number(IMessage q, string name)
        {
            string value = Req(q, name);
            int number;
            if (!int.TryParse(value, out number))
                throw new CommandError(30001, "syntax_error_param", name, "syntax_error_number", "2",
                    "syntax_error_desc", "Not a number", "syntax_error_value", value);
            return number;
        }

        static CommandError Nic(string code, string message, string id)
        {
            return new CommandError(30003, "cznic_error_code", code, "cznic_error_msg", message, "cznic_error_objectid", id);
        }

        static List<string[]> Rows(DataTable table)
        {
            List<string[]> rows = new List<string[]>();
            for (int i = 0; i < table.Count; i++)
            {
                string[] row = new string[table.Width];
                for (int j = 0; j < row.Length; j++)
                    row[j] = table[i][j];
                rows.Add(row);
            }
            return rows;
        }

        static void Table(Response r, string name, IEnumerable<string[]> rows)
        {
            DataTable table = null;
            foreach (string[] row in rows)
            {
                if (table == null)
                    table = new DataTable(row.Length);
                table.AddRow((object[])row);
            }
            if (table != null)
                r.SetTable(name, table);
        }

        static void List(Response r, IEnumerable<string> ids)
        {
            List<string[]> rows = new List<string[]>();
            foreach (string id in ids)
                rows.Add(new[] { id });
            Table(r, "list", rows);
        }

        static bool Prefix(string[] part, string[] row)
        {
            if (part.Length > row.Length)
                return false;
            for (int i = 0; i < part.Length; i++)
                if (part[i] != row[i])
                    return false;
            return true;
        }

        Obj Get(int kind, string id)
        {
            Obj o;
            if (!m_Store[kind].TryGetValue(id, out o))
                throw Nic("2303", "Object does not exist", id);
            return o;
        }

        Obj Get(int kind, IMessage q)
        {
            return Get(kind, Req(q, IdParam(kind)));
        }

        /// <summary>
        /// A ByPassword call names a contact and its password, valid as SendPassword made it.
        /// </summary>
        Obj Authorize(IMessage q, string contactParam)
        {
            string id = Req(q, contactParam);
            Obj c = Get(Contact, id);
            if (c.Password == null || c.Password != Req(q, "password") || c.PasswordExpires < DateTime.Now)
                throw Nic("2201", "Authorization error", id);
            return c;
        }

        /// <summary>
        /// Every contact, name-server set and key set that a request names must exist.
        /// </summary>
        void CheckRefs(IMessage q)
        {
            string id;
            for (int kind = 0; kind < Kinds.Length; kind++)
                if (q.TryGetParam(kind == Contact ? "registrant" : Kinds[kind], out id))
                    Get(kind, id);
            foreach (string name in new[] { "admin", "admin_add", "tech" })
            {
                bool found = false;
                DataTable table = q.GetTable(name, ref found);
                if (found)
                    foreach (string[] row in Rows(table))
                        Get(Contact, row[0]);
            }
        }

        /// <summary>
        /// Stores the sent fields; a table X or X_add adds rows to X, X_rem removes them, and
        /// ns_name_N with ns_addr_N sets one name server (kept in "ns" as name, addresses...).
        /// </summary>
        static void Apply(Obj o, IMessage q)
        {
            foreach (KeyValuePair<string, string> p in q.Params)
                if (Array.IndexOf(NotStored, p.Key) < 0 && !p.Key.StartsWith("ns_name_"))
                    o.P[p.Key] = p.Value;
            foreach (KeyValuePair<string, DataTable> t in q.Tables)
            {
                List<string[]> rows = Rows(t.Value);
                if (t.Key.EndsWith("_rem"))
                {
                    string name = t.Key == "ns_name_rem" ? "ns" : t.Key.Substring(0, t.Key.Length - 4);
                    o.Table(name).RemoveAll(row => rows.Exists(rem => Prefix(rem, row)));
                }
                else if (!t.Key.StartsWith("ns_addr_"))
                {
                    List<string[]> target = o.Table(t.Key.Replace("_add", ""));
                    foreach (string[] row in rows)
                        if (!target.Exists(x => x.Length == row.Length && Prefix(row, x)))
                            target.Add(row);
                }
            }
            for (int i = 1; i <= 10; i++)
            {
                string ns;
                if (!q.TryGetParam("ns_name_" + i, out ns))
                    continue;
                List<string> server = new List<string> { ns };
                bool found = false;
                DataTable addresses = q.GetTable("ns_addr_" + i, ref found);
                if (found)
                    foreach (string[] row in Rows(addresses))
                        server.Add(row[0]);
                o.Table("ns").RemoveAll(x => x[0] == ns);
                o.Table("ns").Add(server.ToArray());
            }
        }

        void Check(int kind, IMessage q, Response r)
        {
            bool avail = !m_Store[kind].ContainsKey(Req(q, IdParam(kind)));
            r["avail"] = avail ? "1" : "0";
            if (!avail)
                Table(r, "reason", new[] { new[] { "Object exists" } });
        }

        void Whois(int kind, IMessage q, Response r)
        {
            Obj o = Get(kind, q);
            foreach (KeyValuePair<string, string> p in o.P)
                if (p.Key != "auth_info" && !p.Key.StartsWith("disclose_"))
                    r[p.Key] = p.Value;
            foreach (KeyValuePair<string, List<string[]>> t in o.T)
                if (t.Key != "ns")
                    Table(r, t.Key, t.Value);
            List<string[]> streets = new List<string[]>();
            for (int i = 1; i <= 3; i++)
            {
                string street;
                if (o.P.TryGetValue("street_" + i, out street) && street.Length > 0)
                    streets.Add(new[] { street });
            }
            Table(r, "street", streets);
            List<string[]> names = new List<string[]>();
            foreach (string[] server in o.Table("ns"))
            {
                names.Add(new[] { server[0] });
                List<string[]> addresses = new List<string[]>();
                for (int i = 1; i < server.Length; i++)
                    addresses.Add(new[] { server[i] });
                Table(r, "ns_addr_" + names.Count, addresses);
            }
            Table(r, "ns_name", names);
        }

        static void Query(Obj contact, Response r)
        {
            foreach (KeyValuePair<string, string> p in contact.P)
                r[p.Key] = p.Value;
        }

        Obj Create(Session s, int kind, IMessage q)
        {
            string id = Req(q, IdParam(kind));
            if (m_Store[kind].ContainsKey(id))
                throw Nic("2302", "Object exists", id);
            CheckRefs(q);
            Obj o = new Obj();
            Apply(o, q);
            o.P["cl_id"] = o.P["cr_id"] = s.Registrar;
            o.P["cr_date"] = Now();
            m_Store[kind][id] = o;
            return o;
        }

        void Update(Session s, int kind, IMessage q, string contactParam)
        {
            Authorize(q, contactParam);
            Obj o = Get(kind, q);
            CheckRefs(q);
            Apply(o, q);
            o.P["up_id"] = s.Registrar;
            o.P["up_date"] = Now();
        }

        /// <summary>
        /// Ids of the objects of userKind that use the object of kind named in the request.
        /// </summary>
        List<string> Users(int userKind, int kind, IMessage q)
        {
            string id = Req(q, IdParam(kind));
            Get(kind, id);
            List<string> ids = new List<string>();
            foreach (KeyValuePair<string, Obj> e in m_Store[userKind])
            {
                string used;
                if (kind == Contact
                    ? (e.Value.P.TryGetValue("registrant", out used) && used == id) || e.Value.Has("admin", id) || e.Value.Has("tech", id)
                    : e.Value.P.TryGetValue(Kinds[kind], out used) && used == id)
                    ids.Add(e.Key);
            }
            return ids;
        }

        void Delete(int kind, IMessage q, string contactParam)
        {
            Authorize(q, contactParam);
            string id = Req(q, IdParam(kind));
            for (int userKind = 0; userKind < Kinds.Length; userKind++)
                if (Users(userKind, kind, q).Count > 0)
                    throw Nic("2305", "Object association prohibits operation", id);
            m_Store[kind].Remove(id);
        }

        void Transfer(Session s, int kind, IMessage q, string registrar)
        {
            Obj o = Get(kind, q);
            string auth;
            if (!o.P.TryGetValue("auth_info", out auth) || auth != Req(q, "current_auth_info"))
                throw Nic("2202", "Invalid authorization information", Req(q, IdParam(kind)));
            o.P["cl_id"] = registrar;
            o.P["tr_date"] = Now();
        }

        void SendAuthInfo(int kind, IMessage q)
        {
            Obj o = Get(kind, q);
            string auth;
            o.P.TryGetValue("auth_info", out auth);
            Console.WriteLine("Auth info of {0} {1}: {2}", Kinds[kind], Req(q, IdParam(kind)), auth);
        }

        /// <summary>
        /// Makes a new password for the contact, valid for expire_in_days days, and "mails" it.
        /// </summary>
        void SendPassword(IMessage q)
        {
            Obj c = Get(Contact, q);
            int days = Number(q, "expire_in_days");
            c.Password = m_Random.Next(100000000, 999999999).ToString();
            c.PasswordExpires = DateTime.Now.AddDays(days);
            Console.WriteLine("Password of contact {0}, valid {1} days: {2}", Req(q, "id"), days, c.Password);
        }

        void ListWithNameServer(IMessage q, Response r)
        {
            string ns = Req(q, "ns_name");
            List<string> ids = new List<string>();
            foreach (KeyValuePair<string, Obj> e in m_Store[NsSet])
                if (e.Value.Has("ns", ns))
                    ids.Add(e.Key);
            List(r, ids);
        }

        /// <summary>
        /// Orders are carried out at once; each prints its confirmation and is invoiced.
        /// </summary>
        void Order(Session s, IMessage q, string what, Obj domain)
        {
            string respondTo, requestId, name = domain.P["domain_name"];
            q.TryGetParam("respond_to", out respondTo);
            q.TryGetParam("request_id", out requestId);
            Console.WriteLine("Order {0} {1} for {2} carried out, expires {3}; confirmation to {4}, request {5}",
                what, name, s.Registrar, domain.P["ex_date"], respondTo, requestId);
            if (!m_Invoiced.ContainsKey(s.Registrar))
                m_Invoiced[s.Registrar] = new List<string>();
            if (!m_Invoiced[s.Registrar].Contains(name))
                m_Invoiced[s.Registrar].Add(name);
        }

        void CreateOrder(Session s, IMessage q)
        {
            int period = Number(q, "period");
            Req(q, "registrant");
            Obj o = Create(s, Domain, q);
            o.P["ex_date"] = DateTime.Now.AddMonths(period).ToString("s");
            Order(s, q, "create", o);
        }

        void RenewOrder(Session s, IMessage q)
        {
            Obj o = Get(Domain, q);
            int period = Number(q, "period");
            o.P["ex_date"] = DateTime.Parse(o.P["ex_date"], CultureInfo.InvariantCulture).AddMonths(period).ToString("s");
            Order(s, q, "renew", o);
        }

        void ReplaceNsSet(IMessage q, Response r)
        {
            Authorize(q, "contact");
            string from = Req(q, "old_nsset"), to = Req(q, "new_nsset");
            Get(NsSet, from);
            Get(NsSet, to);
            List<string[]> changes = new List<string[]>();
            foreach (KeyValuePair<string, Obj> e in m_Store[Domain])
            {
                string nsset;
                if (e.Value.P.TryGetValue("nsset", out nsset) && nsset == from)
                {
                    e.Value.P["nsset"] = to;
                    changes.Add(new[] { e.Key, "1" });
                }
            }
            Table(r, "change_list", changes);
        }

        void ListInvoiced(Session s, Response r)
        {
            List<string> names;
            if (m_Invoiced.TryGetValue(s.Registrar, out names))
                List(r, names);
        }

        /// <summary>
        /// The registrar's expired domains, each with the date it goes: 60 days after ex_date.
        /// </summary>
        void ListToBeDeleted(Session s, Response r)
        {
            List<string[]> rows = new List<string[]>();
            foreach (KeyValuePair<string, Obj> e in m_Store[Domain])
            {
                DateTime expires = DateTime.Parse(e.Value.P["ex_date"], CultureInfo.InvariantCulture);
                if (e.Value.P["cl_id"] == s.Registrar && expires <= DateTime.Now)
                    rows.Add(new[] { e.Key, expires.AddDays(60).ToString("yyyy-MM-dd") });
            }
            Table(r, "list", rows);
        }
    }
}
