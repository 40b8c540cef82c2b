/*
 * Runs the registration calls of QUAVIVELClient end to end against the RegistryServer process,
 * which the StandIn fixture starts once for the whole collection. xUnit builds a new instance for
 * every test, so each test gets its own connection signed in as CZ-xxx, closed again in Dispose.
 * Helpers create contacts, nssets, keysets and domains under unique ids and assert that creation
 * succeeded. Passwords and auth info that the server only prints are read back through
 * StandIn.Line. Every call reports failure through its out error into m_Error, where Fails checks
 * its exact type.
 */
using System;
using System.Collections.Generic;
using QUAVIVEL.Client;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The registration calls of QUAVIVELClient against the stand-in, signed in as CZ-xxx.
    /// </summary>
    [Collection("stand-in")]
    public sealed class RegistryTests : IDisposable
    {
        readonly StandIn m_StandIn;
        readonly QUAVIVELClient m_Client;
        readonly CZRegistration m_Reg;
        /// <summary>
        /// Shared out target of every registration call. It only means something right after the
        /// call that filled it, which is how Fails reads it.
        /// </summary>
        CZError m_Error;

        public RegistryTests(StandIn standIn)
        {
            m_StandIn = standIn;
            // The user and password must match one of the --user arguments given to the server
            // process.
            m_Client = StandIn.SignedIn("CZ-xxx", "heslo");
            m_Reg = m_Client.CZRegistration;
        }

        public void Dispose()
        {
            m_Client.Disconnect();
        }

        /// <summary>
        /// Returns prefix plus the first 10 hex digits of a new GUID. The server lives for the
        /// whole collection, so fixed ids would collide between tests.
        /// </summary>
        static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// Creates a contact with fixed details and auth info auth-c, using the given id or a
        /// unique one. Later Query, Whois and SendAuthInfo asserts rely on these values.
        /// </summary>
        string Contact(string id = null)
        {
            ContactType c = new ContactType { Id = id ?? Unique("C-"), Name = "Jan Novák", Street1 = "Na Příkopě 1",
                Street2 = "Patro 2", City = "Praha", Cc = "CZ", Email = "jan@example.cz", AuthInfo = "auth-c",
                IdentType = IdentType.Op, IdentValue = "123456" };
            // Assert.True fails the calling test immediately if creation is refused.
            Assert.True(m_Reg.Contact.Create(c, 1, out m_Error));
            return c.Id;
        }

        /// <summary>
        /// Asks the server to send the contact's password, then takes the last space-separated word
        /// of the line it prints. The comma closes the prefix, so an id that is the start of a
        /// longer id cannot match the other contact's line. Line also removes what it returns, so
        /// each password can be read only once.
        /// </summary>
        string Password(string contact)
        {
            Assert.True(m_Reg.Contact.SendPassword(contact, 1, 1, out m_Error));
            string line = m_StandIn.Line("Password of contact " + contact + ",");
            return line.Substring(line.LastIndexOf(' ') + 1);
        }

        /// <summary>
        /// Fills only the first and third name server slots. NsSetCheckCreateWhoisAndLists expects
        /// Whois to report them packed into the first two.
        /// </summary>
        string NsSet(string tech)
        {
            string id = Unique("N-");
            NsSetType n = new NsSetType { Id = id, NsName1 = "ns1." + id + ".example", NsAddr1 = new[] { "192.0.2.1", "2001:db8::1" },
                NsName3 = "ns3." + id + ".example", NsAddr3 = new[] { "192.0.2.3" }, Tech = new[] { tech }, AuthInfo = "auth-n" };
            Assert.True(m_Reg.NsSet.Create(n, 1, out m_Error));
            return id;
        }

        /// <summary>
        /// Two DS records with different fields, so an update can remove one and the other can be
        /// seen to stay.
        /// </summary>
        static readonly DSType DsA = new DSType { KeyTag = 12345, Alg = 8, DigestType = 2, Digest = "ABCDEF01", MaxSigLife = -1 };
        static readonly DSType DsB = new DSType { KeyTag = 54321, Alg = 13, DigestType = 2, Digest = "0123ABCD", MaxSigLife = 3600 };

        string KeySet(string tech)
        {
            // Creates a keyset holding both DS records, with tech as its only technical contact.
            KeySetType k = new KeySetType { Id = Unique("K-"), DS = new[] { DsA, DsB }, Tech = new[] { tech }, AuthInfo = "auth-k" };
            Assert.True(m_Reg.KeySet.Create(k, 1, out m_Error));
            return k.Id;
        }

        /// <summary>
        /// Orders a domain with registrant as its only admin. Period counts months, as the expiry
        /// checks show. The order contact and request id reappear later in the order line the
        /// server prints.
        /// </summary>
        string Domain(string registrant, string nsset, int period = 12)
        {
            DomainType d = new DomainType { DomainName = Unique("d") + ".example", Period = period, NsSet = nsset,
                Registrant = registrant, Admin = new[] { registrant }, AuthInfo = "auth-d" };
            Assert.True(m_Reg.Domain.CreateOrder(d, "ops@example.cz", "REQ-7", 1, out m_Error));
            return d.DomainName;
        }

        /// <summary>
        /// Asserts the call failed and that m_Error is exactly of type T, not a subclass. It
        /// returns the error typed so the caller can check codes and fields.
        /// </summary>
        T Fails<T>(bool result) where T : CZError
        {
            Assert.False(result);
            return Assert.IsType<T>(m_Error);
        }

        [Fact]
        public void ContactCheckCreateWhoisAndQuery()
        {
            string id = Unique("C-");
            CheckType check;
            // Check succeeds as a call whether or not the id is free; the answer is in
            // check.Avail, with a Reason once the id is taken.
            Assert.True(m_Reg.Contact.Check(id, out check, 1, out m_Error));
            Assert.True(check.Avail);
            Contact(id);
            Assert.True(m_Reg.Contact.Check(id, out check, 1, out m_Error));
            Assert.False(check.Avail);
            Assert.NotNull(check.Reason);
            // Creating an id that already exists fails with code 2302.
            Assert.Equal("2302", Fails<CZNicError>(m_Reg.Contact.Create(new ContactType { Id = id }, 1, out m_Error)).Code);

            ContactWhoisType info;
            Assert.True(m_Reg.Contact.Whois(id, out info, 1, out m_Error));
            Assert.Equal("Jan Novák", info.Name);
            // Street1 and Street2 come back in order as one Street array.
            Assert.Equal(new[] { "Na Příkopě 1", "Patro 2" }, info.Street);
            Assert.Equal(IdentType.Op, info.IdentType);
            Assert.Equal("CZ-xxx", info.ClId);
            Assert.Equal("CZ-xxx", info.CrId);
            Assert.NotNull(info.CrDate);

            ContactType contact;
            Assert.True(m_Reg.Contact.Query(id, out contact, 1, out m_Error));
            Assert.Equal("auth-c", contact.AuthInfo);
            Assert.Equal("Patro 2", contact.Street2);
            Assert.True(contact.Disclose.DiscloseEmail);
            // A wrong password is a typed failure. The password the server printed works and
            // returns the same auth info as Query.
            Fails<CZNicError>(m_Reg.Contact.QueryByPassword(id, "wrong", out contact, 1, out m_Error));
            Assert.True(m_Reg.Contact.QueryByPassword(id, Password(id), out contact, 1, out m_Error));
            Assert.Equal("auth-c", contact.AuthInfo);
        }

        [Fact]
        public void ContactUpdateByPasswordAndSendAuthInfo()
        {
            string id = Contact();
            string password = Password(id);
            // Only the fields to change are set. The asserts that follow show unset fields such as
            // City keep their values.
            ContactType change = new ContactType { Id = id, Name = "Jana Nováková", AuthInfo = "auth-c2" };
            change.Disclose.DiscloseEmail = false;
            Fails<CZNicError>(m_Reg.Contact.UpdateByPassword(change, "wrong", 1, out m_Error));
            Assert.True(m_Reg.Contact.UpdateByPassword(change, password, 1, out m_Error));

            ContactType contact;
            Assert.True(m_Reg.Contact.Query(id, out contact, 1, out m_Error));
            Assert.Equal("Jana Nováková", contact.Name);
            Assert.Equal("Praha", contact.City);
            Assert.False(contact.Disclose.DiscloseEmail);
            ContactWhoisType info;
            Assert.True(m_Reg.Contact.Whois(id, out info, 1, out m_Error));
            // After the update, Whois reports CZ-xxx as the updating registrar and an update date.
            Assert.Equal("CZ-xxx", info.UpId);
            Assert.NotNull(info.UpDate);

            Assert.True(m_Reg.Contact.SendAuthInfo(id, 1, out m_Error));
            // SendAuthInfo now reveals the auth info set by the update, not the original one.
            Assert.EndsWith(": auth-c2", m_StandIn.Line("Auth info of contact " + id));
        }

        [Fact]
        public void ContactTransferNeedsItsAuthInfo()
        {
            string id = Contact();
            QUAVIVELClient other = StandIn.SignedIn("CZ-yyy", "heslo2");
            // A second registrar on its own connection needs the object's auth info to transfer
            // it; a wrong value gives code 2202.
            Assert.Equal("2202", Fails<CZNicError>(other.CZRegistration.Contact.Transfer(id, "wrong", 1, out m_Error)).Code);
            Assert.True(other.CZRegistration.Contact.Transfer(id, "auth-c", 1, out m_Error));
            other.Disconnect();
            ContactWhoisType info;
            Assert.True(m_Reg.Contact.Whois(id, out info, 1, out m_Error));
            // After the transfer the sponsoring registrar is CZ-yyy and a transfer date is set.
            Assert.Equal("CZ-yyy", info.ClId);
            Assert.NotNull(info.TrDate);
        }

        [Fact]
        public void ContactListsAndDeleteRefusedWhileLinked()
        {
            string id = Contact();
            string password = Password(id);
            // The contact is now tech of an nsset and a keyset and registrant of a domain. Each
            // list therefore holds exactly one entry, and deleting the contact is refused with
            // 2305.
            string nsset = NsSet(id), keyset = KeySet(id), domain = Domain(id, nsset);
            string[] list;
            Assert.True(m_Reg.Contact.ListDomains(id, out list, 1, out m_Error));
            Assert.Equal(new[] { domain }, list);
            Assert.True(m_Reg.Contact.ListNsSets(id, out list, 1, out m_Error));
            Assert.Equal(new[] { nsset }, list);
            Assert.True(m_Reg.Contact.ListKeySets(id, out list, 1, out m_Error));
            Assert.Equal(new[] { keyset }, list);
            Assert.Equal("2305", Fails<CZNicError>(m_Reg.Contact.DeleteByPassword(id, password, 1, out m_Error)).Code);

            // An unlinked contact can be deleted with its password, after which its id is free
            // again.
            string free = Contact();
            Assert.True(m_Reg.Contact.DeleteByPassword(free, Password(free), 1, out m_Error));
            CheckType check;
            Assert.True(m_Reg.Contact.Check(free, out check, 1, out m_Error));
            Assert.True(check.Avail);
        }

        [Fact]
        public void NsSetCheckCreateWhoisAndLists()
        {
            string tech = Contact();
            CheckType check;
            Assert.True(m_Reg.NsSet.Check("N-unused", out check, 1, out m_Error));
            Assert.True(check.Avail);
            string id = NsSet(tech);
            Assert.True(m_Reg.NsSet.Check(id, out check, 1, out m_Error));
            Assert.False(check.Avail);

            NsSetWhoisType info;
            Assert.True(m_Reg.NsSet.Whois(id, out info, 1, out m_Error));
            // ns1 and ns3 come back in order as the only two names, with ns3's addresses in
            // NsAddr2, so empty slots are not kept.
            Assert.Equal(new[] { "ns1." + id + ".example", "ns3." + id + ".example" }, info.NsName);
            Assert.Equal(new[] { "192.0.2.1", "2001:db8::1" }, info.NsAddr1);
            Assert.Equal(new[] { "192.0.2.3" }, info.NsAddr2);
            Assert.Equal(new[] { tech }, info.Tech);

            string domain = Domain(tech, id);
            string[] list;
            Assert.True(m_Reg.NsSet.ListDomains(id, out list, 1, out m_Error));
            Assert.Equal(new[] { domain }, list);
            // A lookup by name server host finds the nsset that holds it.
            Assert.True(m_Reg.NsSet.ListWithNameServer("ns3." + id + ".example", out list, 1, out m_Error));
            Assert.Equal(new[] { id }, list);
        }

        [Fact]
        public void NsSetUpdateTransferAuthInfoAndDelete()
        {
            string tech = Contact();
            string password = Password(tech);
            string id = NsSet(tech);
            // One update adds a server in slot 2, removes ns1 and changes the auth info.
            // Afterwards ns3 moves to the front and the new server's addresses are reported in
            // NsAddr2.
            NsSetType change = new NsSetType { Id = id, NsName2 = "ns9.example.net", NsAddr2 = new[] { "192.0.2.9" },
                NsNameRem = new[] { "ns1." + id + ".example" }, AuthInfo = "auth-n2" };
            // Nsset and keyset updates and deletes authenticate with a tech contact's id and that
            // contact's password.
            Assert.True(m_Reg.NsSet.UpdateByPassword(change, tech, password, 1, out m_Error));
            NsSetWhoisType info;
            Assert.True(m_Reg.NsSet.Whois(id, out info, 1, out m_Error));
            Assert.Equal(new[] { "ns3." + id + ".example", "ns9.example.net" }, info.NsName);
            Assert.Equal(new[] { "192.0.2.9" }, info.NsAddr2);

            Assert.True(m_Reg.NsSet.SendAuthInfo(id, 1, out m_Error));
            Assert.EndsWith(": auth-n2", m_StandIn.Line("Auth info of nsset " + id));
            // Transfer succeeds with the auth info set by the update. After the delete, Whois
            // fails.
            Assert.True(m_Reg.NsSet.Transfer(id, "auth-n2", 1, out m_Error));
            Assert.True(m_Reg.NsSet.DeleteByPassword(id, tech, password, 1, out m_Error));
            Fails<CZNicError>(m_Reg.NsSet.Whois(id, out info, 1, out m_Error));
        }

        [Fact]
        public void KeySetCheckCreateWhoisAndUpdate()
        {
            string tech = Contact();
            string password = Password(tech);
            CheckType check;
            Assert.True(m_Reg.KeySet.Check("K-unused", out check, 1, out m_Error));
            Assert.True(check.Avail);
            string id = KeySet(tech);
            Assert.True(m_Reg.KeySet.Check(id, out check, 1, out m_Error));
            Assert.False(check.Avail);

            KeySetWhoisType info;
            Assert.True(m_Reg.KeySet.Whois(id, out info, 1, out m_Error));
            Assert.Equal(new[] { DsA, DsB }, info.DS);
            Assert.Equal(new[] { tech }, info.Tech);
            // DSRem removes the matching record, so only DsB remains.
            KeySetType change = new KeySetType { Id = id, DSRem = new[] { DsA } };
            Assert.True(m_Reg.KeySet.UpdateByPassword(change, tech, password, 1, out m_Error));
            Assert.True(m_Reg.KeySet.Whois(id, out info, 1, out m_Error));
            Assert.Equal(new[] { DsB }, info.DS);
        }

        [Fact]
        public void KeySetListDomainsTransferAuthInfoAndDelete()
        {
            string tech = Contact();
            string password = Password(tech);
            // The domain is created without an nsset and linked to the keyset afterwards. That
            // update authenticates as tech, who is also the registrant.
            string id = KeySet(tech), domain = Domain(tech, null);
            DomainType change = new DomainType { DomainName = domain, KeySet = id };
            Assert.True(m_Reg.Domain.UpdateByPassword(change, tech, password, 1, out m_Error));
            string[] list;
            Assert.True(m_Reg.KeySet.ListDomains(id, out list, 1, out m_Error));
            Assert.Equal(new[] { domain }, list);
            // A keyset still used by a domain cannot be deleted, while an unused keyset with the
            // same tech can.
            Assert.Equal("2305", Fails<CZNicError>(m_Reg.KeySet.DeleteByPassword(id, tech, password, 1, out m_Error)).Code);

            Assert.True(m_Reg.KeySet.SendAuthInfo(id, 1, out m_Error));
            Assert.EndsWith(": auth-k", m_StandIn.Line("Auth info of keyset " + id));
            Assert.True(m_Reg.KeySet.Transfer(id, "auth-k", 1, out m_Error));
            string other = KeySet(tech);
            Assert.True(m_Reg.KeySet.DeleteByPassword(other, tech, password, 1, out m_Error));
        }

        [Fact]
        public void DomainCreateOrderWhoisRenewAndInvoice()
        {
            string registrant = Contact();
            string nsset = NsSet(registrant);
            string domain = Domain(registrant, nsset);
            // The order line the server printed carries the contact and request id passed to
            // CreateOrder.
            string order = m_StandIn.Line("Order create " + domain);
            Assert.Contains("ops@example.cz", order);
            Assert.Contains("REQ-7", order);

            DomainWhoisType info;
            Assert.True(m_Reg.Domain.Whois(domain, out info, 1, out m_Error));
            Assert.Equal(registrant, info.Registrant);
            Assert.Equal(nsset, info.NsSet);
            Assert.Equal(new[] { registrant }, info.Admin);
            Assert.Equal("CZ-xxx", info.ClId);
            // Expiry must fall within the five minutes before now plus 12 months, which allows for
            // the time since the order.
            DateTime expires = DateTime.Parse(info.ExDate);
            Assert.InRange(expires, DateTime.Now.AddMonths(12).AddMinutes(-5), DateTime.Now.AddMonths(12));

            // Renewing for 6 months moves expiry by exactly 6 months. The Line call waits for the
            // renew order to be printed before Whois checks it.
            Assert.True(m_Reg.Domain.RenewOrder(domain, 6, "ops@example.cz", "REQ-8", 1, out m_Error));
            m_StandIn.Line("Order renew " + domain);
            Assert.True(m_Reg.Domain.Whois(domain, out info, 1, out m_Error));
            Assert.Equal(expires.AddMonths(6), DateTime.Parse(info.ExDate));
            string[] list;
            Assert.True(m_Reg.Domain.ListInvoiced(out list, 1, out m_Error));
            Assert.Contains(domain, list);
        }

        [Fact]
        public void DomainUpdateAuthInfoTransferAndDelete()
        {
            string registrant = Contact(), admin = Contact();
            string password = Password(registrant);
            string domain = Domain(registrant, null);
            // One update replaces the admin and sets new auth info.
            DomainType change = new DomainType { DomainName = domain, AdminAdd = new[] { admin }, AdminRem = new[] { registrant },
                AuthInfo = "auth-d2" };
            Assert.True(m_Reg.Domain.UpdateByPassword(change, registrant, password, 1, out m_Error));
            DomainWhoisType info;
            Assert.True(m_Reg.Domain.Whois(domain, out info, 1, out m_Error));
            Assert.Equal(new[] { admin }, info.Admin);

            Assert.True(m_Reg.Domain.SendAuthInfo(domain, 1, out m_Error));
            Assert.EndsWith(": auth-d2", m_StandIn.Line("Auth info of domain " + domain));
            // Transfer names the receiving registrar. The first client can still delete the domain
            // afterwards with the registrant's password.
            Assert.True(m_Reg.Domain.Transfer(domain, "CZ-yyy", "auth-d2", 1, out m_Error));
            Assert.True(m_Reg.Domain.Whois(domain, out info, 1, out m_Error));
            Assert.Equal("CZ-yyy", info.ClId);
            Assert.True(m_Reg.Domain.DeleteByPassword(domain, registrant, password, 1, out m_Error));
            Fails<CZNicError>(m_Reg.Domain.Whois(domain, out info, 1, out m_Error));
        }

        [Fact]
        public void DomainReplaceNsSetAndListToBeDeleted()
        {
            string tech = Contact();
            string password = Password(tech);
            string from = NsSet(tech), to = NsSet(tech);
            // With period 0 the domain appears in ListToBeDeleted, with a deletion date in the
            // future.
            string domain = Domain(tech, from, 0);
            Dictionary<string, bool> changes;
            // Moves the domains using from to to. changes maps each domain name to its outcome,
            // here one entry with true.
            Assert.True(m_Reg.Domain.ReplaceNsSetByPassword(from, to, tech, password, out changes, 1, out m_Error));
            Assert.Equal(new Dictionary<string, bool> { { domain, true } }, changes);
            DomainWhoisType info;
            Assert.True(m_Reg.Domain.Whois(domain, out info, 1, out m_Error));
            Assert.Equal(to, info.NsSet);

            DomainSpecRegType[] list;
            Assert.True(m_Reg.Domain.ListToBeDeleted(out list, 1, out m_Error));
            DomainSpecRegType expired = Array.Find(list, d => d.DomainName == domain);
            Assert.True(expired.DeletedDate > DateTime.Now);
        }

        [Fact]
        public void ErrorsArriveAsTypedErrors()
        {
            // A client that never signs in gets CZAccessDenied.
            QUAVIVELClient anonymous = new QUAVIVELClient("localhost", true, true);
            Fails<CZAccessDenied>(anonymous.CZRegistration.Contact.Create(new ContactType { Id = "C-anon" }, 1, out m_Error));

            CheckType check;
            // An empty id is a syntax error naming the parameter. An unknown domain gives code
            // 2303 and echoes the object id back.
            CZSyntaxError syntax = Fails<CZSyntaxError>(m_Reg.Contact.Check("", out check, 1, out m_Error));
            Assert.Equal("id", syntax.ParamName);
            Assert.Equal("Missing required parameter", syntax.Description);
            Assert.NotNull(syntax.Number);

            DomainWhoisType info;
            CZNicError nic = Fails<CZNicError>(m_Reg.Domain.Whois("unknown.example", out info, 1, out m_Error));
            Assert.Equal("2303", nic.Code);
            Assert.Equal("Object does not exist", nic.Message);
            Assert.Equal("unknown.example", nic.ObjectId);
        }
    }
}
