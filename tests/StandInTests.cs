/*
 * Manages the RegistryServer process that the registration tests talk to, and tests the sample
 * program, admin login and a direct SSL client. StandIn is an xUnit collection fixture: it starts
 * the server under mono with two users and collects each stdout line in m_Lines. Its constructor
 * blocks until the server prints its listening line. Tests call Line to wait for and take a
 * printed line, and SignedIn to get an authenticated client. Dispose kills the server when the
 * collection ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Quaretix.CMS.Client;
using Quaretix.CMS.Common;
using Quaretix.CMS.Common.Core;
using QUAVIVEL.Client;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the stand-in server (stubs/RegistryServer) on its default ports for a test collection.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        readonly Process m_Server;
        /// <summary>
        /// Printed lines not yet taken by Line. Every access locks the list, which is also the
        /// monitor Line waits on.
        /// </summary>
        readonly List<string> m_Lines = new List<string>();

        public StandIn()
        {
            m_Server = Mono("RegistryServer.exe", "--user CZ-xxx:heslo --user CZ-yyy:heslo2");
            // Runs on a reader thread. PulseAll wakes every waiting Line call to rescan, including
            // when e.Data is null at end of output.
            m_Server.OutputDataReceived += (o, e) =>
            {
                lock (m_Lines)
                {
                    if (e.Data != null)
                        m_Lines.Add(e.Data);
                    Monitor.PulseAll(m_Lines);
                }
            };
            // Reading starts only after the handler is attached and before the first Line wait.
            m_Server.BeginOutputReadLine();
            // Blocks until the server reports it is listening, so no test connects before it is
            // ready.
            Line("Registry stand-in listening");
        }

        public static Process Mono(string exe, string args)
        {
            // Runs exe from the test output directory through mono. Redirection requires
            // UseShellExecute to be false; stdin is redirected so a caller can close it.
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            return Process.Start(info);
        }

        /// <summary>
        /// Takes the first line the stand-in printed that starts with prefix, waiting for it.
        /// </summary>
        public string Line(string prefix)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            lock (m_Lines)
            {
                for (;;)
                {
                    // Takes the first matching line and removes it, so repeated calls with one
                    // prefix return successive lines.
                    string line = m_Lines.Find(l => l.StartsWith(prefix));
                    if (line != null)
                    {
                        m_Lines.Remove(line);
                        return line;
                    }
                    // The deadline is fixed before the loop, so wakeups for unrelated lines do not
                    // extend it. Monitor.Wait returns false once the remaining time runs out.
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(m_Lines, left))
                        throw new TimeoutException("The stand-in printed no line " + prefix);
                }
            }
        }

        public static QUAVIVELClient SignedIn(string user, string password)
        {
            // Connects and authenticates, and fails the test if the login is refused.
            QUAVIVELClient client = new QUAVIVELClient("localhost", true, true);
            client.Connect();
            CAdminError error;
            Assert.True(client.CAdmin.UserAuthenticate(user, password, "cs", 1, out error));
            return client;
        }

        public void Dispose()
        {
            m_Server.Kill();
            m_Server.WaitForExit();
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }

    [Collection("stand-in")]
    public class StandInTests
    {
        [Fact]
        public void SampleProgramLogsInChecksAndPrintsWhoisFailure()
        {
            Process sample = StandIn.Mono("PartnerApplication.exe", "localhost");
            // Closing stdin gives the sample end of input at once. Reading all output before
            // WaitForExit keeps a full pipe from blocking the child, and removing \r makes the
            // checks match either line ending.
            sample.StandardInput.Close();
            string output = sample.StandardOutput.ReadToEnd().Replace("\r", "");
            sample.WaitForExit();
            Assert.Contains("User CZ-xxx successfully authenticated.", output);
            Assert.Contains("Domain sample-domain.example checked.\nAvail: True", output);
            Assert.Contains("Domain sample-domain.example whois failed.\nCZ.NIC error:\n"
                + "(2303) Object does not exist, object=sample-domain.example", output);
        }

        [Fact]
        public void AdminLoginRefusesBadCredentialsAndASecondLogin()
        {
            QUAVIVELClient client = new QUAVIVELClient("localhost", true, true);
            client.Connect();
            CAdminError error;
            // All on one connection: a wrong password gives BadCredentials, the right one
            // succeeds, and a second login is refused as already authenticated.
            Assert.False(client.CAdmin.UserAuthenticate("CZ-xxx", "wrong", "cs", 1, out error));
            Assert.Equal(CAdminError.BadCredentials, error);
            Assert.True(client.CAdmin.UserAuthenticate("CZ-xxx", "heslo", "cs", 2, out error));
            Assert.Equal(CAdminError.NoError, error);
            Assert.False(client.CAdmin.UserAuthenticate("CZ-xxx", "heslo", "cs", 3, out error));
            Assert.Equal(CAdminError.UserAlreadyAuthenticated, error);
            client.Disconnect();
        }

        [Fact]
        public void SyncClientTalksOverSsl()
        {
            // Talks CMSP2 directly over SSL on port 6735. The check for 8:0:2:1 must be answered
            // within five seconds with result 50001 and avail "1".
            SyncClient client = new SyncClient(CmsProtocol.Cmsp2, SyncClient.GetEndPoint("localhost", 6735), true, "localhost");
            Message msg = new Message(8, 0, 2, 1, 9);
            msg["domain_name"] = "ssl-check.example";
            client.Send(msg);
            IResponse resp = client.WaitForResponse(5000);
            Assert.True(resp.IsResponseOf(msg));
            Assert.Equal(new MessageDescriptor(8, 0, 2, 50001), resp.Result);
            Assert.Equal("1", resp["avail"]);
            client.Close();
        }
    }
}
