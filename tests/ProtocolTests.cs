using System.IO;
using System.Text;
using Quaretix.CMS.Common;
using Quaretix.CMS.Common.Core;
using Xunit;

namespace Tests
{
    public class ProtocolTests
    {
        class Creator : IDecodedMessageCreator
        {
            public IMessage CreateMessage(MessageDescriptor mdesc, uint mid) { return new Message(mdesc, mid); }
            public IResponse CreateResponse(MessageDescriptor mdesc, uint mid) { return new Response(mdesc, mid); }
        }

        static Cmsp2XmlDecoder Decoder(MemoryStream ms, MessageNotifyType mnt)
        {
            Cmsp2XmlDecoder dec = new Cmsp2XmlDecoder(new MemoryStream(ms.ToArray()), mnt, new Creator());
            dec.Prepare();
            return dec;
        }

        [Fact]
        public void Cmsp2RoundTrip()
        {
            MemoryStream ms = new MemoryStream();
            Cmsp2XmlEncoder enc = new Cmsp2XmlEncoder(ms, Encoding.UTF8);
            enc.Prepare();
            Message msg = new Message(1, 2, 3, 4, 7);
            msg.SetParam("plain", "abc");
            enc.Write(msg);
            enc.Close();

            Cmsp2XmlDecoder dec = Decoder(ms, MessageNotifyType.SyncReturn);
            IMessage back = dec.WaitForMessage();
            Assert.Equal("1:2:3:4", back.MDesc.ToString());
            Assert.Equal(7u, back.Mid);
            Assert.Equal("abc", back["plain"]);
            Assert.Null(dec.WaitForMessage());
        }
    }
}
