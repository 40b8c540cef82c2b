// Stand-in for the registrar's admin server, which can't be had here: a small working replacement
// that serves the CMSP (Cmsp2) requests of QUAVIVELClient on localhost from an in-memory registry.
// It is not the registry's server; its accounts come from the command line and its data lives only
// as long as the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Quaretix.CMS.Client;
using Quaretix.CMS.Common;

namespace RegistryServer
{
    /// <summary>
    /// Usage: RegistryServer.exe [--port 6734] [--ssl-port 6735] --user ID:PASSWORD [--user ...]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            int port = 6734, sslPort = 6735;
            Dictionary<string, string> users = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--ssl-port": sslPort = int.Parse(args[i + 1]); break;
                    case "--user":
                        string[] account = args[i + 1].Split(new[] { ':' }, 2);
                        users[account[0]] = account[1];
                        break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            X509Certificate2 cert = new X509Certificate2(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.p12"), "stub");
            Registry registry = new Registry(users);
            foreach (IPAddress address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                Listen(new TcpListener(address, port), null, registry);
                Listen(new TcpListener(address, sslPort), cert, registry);
            }
            Console.WriteLine("Registry stand-in listening on localhost, port {0} and {1} (SSL).", port, sslPort);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Listen(TcpListener listener, X509Certificate2 cert, Registry registry)
        {
            listener.Start();
            new Thread(() =>
            {
                for (;;)
                {
                    TcpClient tcp = listener.AcceptTcpClient();
                    new Thread(() => Serve(tcp, cert, registry)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers each request with one response until the client closes its stream.
        /// </summary>
        static void Serve(TcpClient tcp, X509Certificate2 cert, Registry registry)
        {
            try
            {
                Stream stream = tcp.GetStream();
                if (cert != null)
                {
                    SslStream ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(cert);
                    stream = ssl;
                }
                StreamSyncClient peer = new StreamSyncClient(stream, CmsProtocol.Cmsp2);
                Registry.Session session = new Registry.Session();
                try
                {
                    IMessage request;
                    while ((request = peer.WaitForMessage()) != null)
                        peer.Send(registry.Handle(session, request));
                }
                finally
                {
                    peer.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection ended: {0}", e.Message);
            }
            finally
            {
                tcp.Close();
            }
        }
    }
}
