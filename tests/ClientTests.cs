/*
 * Exercises StreamSyncClient and SyncClient over real loopback TCP connections. Pair builds two
 * peers on one connection. The tests send a message, answer it with a Response, and check how a
 * peer matches responses to requests, rejects a non-response, and behaves after a failure or
 * close.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Quaretix.CMS.Client;
using Quaretix.CMS.Common;
using Quaretix.CMS.Common.Core;
using Quaretix.CMS.Common.Exceptions;
using Xunit;

namespace Tests
{
    public class ClientTests
    {
        static void Pair(CmsProtocol proto, out StreamSyncClient a, out StreamSyncClient b)
        {
            // Port 0 lets the system pick a free port, which is then read back through
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient tcp = new TcpClient();
            tcp.Connect((IPEndPoint)listener.LocalEndpoint);
            Stream accepted = listener.AcceptTcpClient().GetStream();
            listener.Stop();
            // The accepted end is constructed on another task while this thread constructs the
            // connecting end, so both constructors run at the same time; the result is collected
            // afterwards.
            Task<StreamSyncClient> other = Task.Run(() => new StreamSyncClient(accepted, proto));
            a = new StreamSyncClient(tcp.GetStream(), proto);
            b = other.Result;
        }

        [Theory]
        [InlineData(CmsProtocol.Cmsp)]
        [InlineData(CmsProtocol.Cmsp2)]
        public void PeersExchangeMessagesAndResponses(CmsProtocol proto)
        {
            StreamSyncClient a, b;
            Pair(proto, out a, out b);
            // Descriptor 8:0:0:1 with message id 42. The non-ASCII id checks that text survives
            // the protocol's encoding.
            Message msg = new Message(8, 0, 0, 1, 42);
            msg.SetParam("id", "CID-kůň");
            a.Send(msg);
            IMessage got = b.WaitForMessage();
            Assert.Equal("CID-kůň", got["id"]);

            Response resp = new Response((Message)got);
            resp.Result = new MessageDescriptor(8, 0, 0, 50001);
            b.Send(resp);
            IResponse back = a.WaitForResponse();
            // resp was built from the received message, so it must be recognised as the answer to
            // the original msg.
            Assert.True(back.IsResponseOf(msg));
            Assert.Equal(resp.Result, back.Result);

            // A plain message arriving where a response is awaited makes WaitForResponse throw
            // NotResponseException.
            b.Send(new Message(1, 1, 1, 1, 1));
            Assert.Throws<NotResponseException>(() => a.WaitForResponse());

            // After that failure, any exception is accepted here. The following asserts show the
            // client then reports itself closed for both sending and waiting.
            Assert.ThrowsAny<Exception>(() => a.WaitForResponse(200));
            Assert.Equal("Client is closed.", Assert.Throws<InvalidOperationException>(() => a.Send(msg)).Message);
            Assert.Equal("Client is closed.", Assert.Throws<InvalidOperationException>(() => a.WaitForMessage()).Message);
            b.Close();
        }

        [Fact]
        public void SyncClientTalksOverTcp()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<IMessage> server = Task.Run(() =>
            {
                StreamSyncClient peer = new StreamSyncClient(listener.AcceptTcpClient().GetStream(), CmsProtocol.Cmsp2);
                IMessage m = peer.WaitForMessage();
                Response r = new Response((Message)m);
                r.Result = new MessageDescriptor(9, 0, 0, 50001);
                peer.Send(r);
                // A null from WaitForMessage marks the other side's close, which comes from
                // client.Close below.
                Assert.Null(peer.WaitForMessage());
                peer.Close();
                return m;
            });
            SyncClient client = new SyncClient(CmsProtocol.Cmsp2, (IPEndPoint)listener.LocalEndpoint, false, "localhost");
            Message msg = new Message(9, 0, 0, 1, 5);
            client.Send(msg);
            Assert.Equal(new MessageDescriptor(9, 0, 0, 50001), client.WaitForResponse(5000).Result);
            client.Close();
            // The message id set by the client, 5, reaches the server unchanged.
            Assert.Equal(5u, server.Result.Mid);
            listener.Stop();
        }
    }
}
