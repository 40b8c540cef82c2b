/*
 * Exercises the CMS message codecs and a few small protocol types with xUnit. Messages are built
 * in memory and encoded by Cmsp2XmlEncoder or CmspXmlEncoder into a MemoryStream. They are then
 * fed back through Cmsp2XmlDecoder and compared field by field; the older fragment format first
 * goes through CmspProtocolStream. Each decoder is built with the nested Creator factory and needs
 * Prepare before its first read. How it is read depends on its MessageNotifyType: WaitForMessage
 * for SyncReturn, ReceiveMessage with handler delegates otherwise. The remaining tests cover
 * MessageDescriptor parsing and ordering, DataTable width rules and the protocol naming helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Quaretix.CMS.Common;
using Quaretix.CMS.Common.Core;
using Quaretix.CMS.Common.Exceptions;
using Xunit;

namespace Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Factory the decoder calls for each decoded element, so results come back as the plain
        /// Message and Response classes and can be compared with what was encoded.
        /// </summary>
        class Creator : IDecodedMessageCreator
        {
            public IMessage CreateMessage(MessageDescriptor mdesc, uint mid) { return new Message(mdesc, mid); }
            public IResponse CreateResponse(MessageDescriptor mdesc, uint mid) { return new Response(mdesc, mid); }
        }

        /// <summary>
        /// Wraps data in a MemoryStream and returns a decoder that is already prepared.
        /// </summary>
        static Cmsp2XmlDecoder Decoder(byte[] data, MessageNotifyType mnt)
        {
            Cmsp2XmlDecoder dec = new Cmsp2XmlDecoder(new MemoryStream(data), mnt, new Creator());
            dec.Prepare();
            return dec;
        }

        /// <summary>
        /// Encodes msgs in order into one UTF-8 CMSP2 XML document. Close ends the document before
        /// the bytes are taken, and MemoryStream.ToArray still returns the contents even if ms was
        /// closed along with the encoder.
        /// </summary>
        static byte[] Cmsp2Bytes(params IMessage[] msgs)
        {
            MemoryStream ms = new MemoryStream();
            Cmsp2XmlEncoder enc = new Cmsp2XmlEncoder(ms, Encoding.UTF8);
            enc.Prepare();
            foreach (IMessage m in msgs)
                enc.Write(m);
            enc.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Builds a message carrying data, with fmt as its suggested encoding; the round trip test
        /// checks which fmt attribute each payload ends up with.
        /// </summary>
        static Message WithData(byte[] data, BinaryDataFormat fmt)
        {
            Message m = new Message(5, 0, 0, 1, 1);
            BinaryData bd = new BinaryData(data);
            bd.SuggestedFormat = fmt;
            m.SetBinaryData(bd);
            return m;
        }

        /// <summary>
        /// Counts non-overlapping occurrences by splitting on part: "xaxa" split on "a" gives three
        /// pieces, so the result is 2.
        /// </summary>
        static int Count(string text, string part)
        {
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void Cmsp2RoundTripKeepsEverything()
        {
            // Backslashes, a leading caret, tabs, newlines, control characters and non-ASCII text
            // must all come back unchanged.
            string[] values = { "abc", "a\\b", "kůň \\ x\u0001", "^a\\b", "tab\there\nline\u001f", "příliš žluťoučký" };
            Message msg = new Message(1, 2, 3, 4, 7);
            for (int i = 0; i < values.Length; i++)
                msg.SetParam("p" + i, values[i]);
            // With 28 columns single letters run out: the asserts expect columns 0 to 25 as
            // attributes a to z, and columns 26 and 27 as x0 and x1.
            DataTable wide = new DataTable(28);
            object[] row = new object[28];
            for (int i = 0; i < row.Length; i++)
                row[i] = "c" + i;
            wide.AddRow(row);
            msg.SetTable("wide", wide);
            Response resp = new Response(msg);
            resp.Result = new MessageDescriptor(1, 2, 3, 50004);
            resp.SetParam("ctl", "\u0002");

            byte[] small = { 0, 1, 0x3c, 0xff };
            byte[] zeros = new byte[2000];
            byte[] noise = new byte[300];
            // The fixed seed makes the noise bytes, and so the format the encoder picks for them,
            // the same on every run.
            new Random(1).NextBytes(noise);
            byte[] xml = Cmsp2Bytes(msg, resp, WithData(small, BinaryDataFormat.Hex), WithData(noise, BinaryDataFormat.Auto),
                WithData(zeros, BinaryDataFormat.B64Gz), WithData(noise, BinaryDataFormat.B64Gz));
            string text = Encoding.UTF8.GetString(xml);
            Assert.Contains("a=\"c0\"", text);
            Assert.Contains("z=\"c25\" x0=\"c26\" x1=\"c27\"", text);
            // Hex output is the lowercase pairs of the four bytes, with the byte count in size.
            Assert.Equal(1, Count(text, "fmt=\"hex\" size=\"4\">00013cff<"));
            // The three non-hex payloads are expected as one b64gz and two base64, so a suggested
            // B64Gz is not always what gets written. Both the 2000 zeros and the random noise were
            // written with a B64Gz suggestion.
            Assert.Equal(1, Count(text, "fmt=\"b64gz\""));
            Assert.Equal(2, Count(text, "fmt=\"base64\""));

            // Elements come back in the order they were written, and after the last one
            // WaitForMessage returns null.
            Cmsp2XmlDecoder dec = Decoder(xml, MessageNotifyType.SyncReturn);
            IMessage back = dec.WaitForMessage();
            Assert.False(back.IsResponse);
            Assert.Equal("1:2:3:4", back.MDesc.ToString());
            Assert.Equal(7u, back.Mid);
            for (int i = 0; i < values.Length; i++)
                Assert.Equal(values[i], back["p" + i]);
            DataTable t = back.GetTable("wide");
            Assert.Equal(28, t.Width);
            Assert.Equal("c27", t[0][27]);

            IResponse rback = (IResponse)dec.WaitForMessage();
            // Response(msg) ties the response to the original message, and that link must survive
            // encoding.
            Assert.True(rback.IsResponseOf(msg));
            Assert.Equal(new MessageDescriptor(1, 2, 3, 50004), rback.Result);
            Assert.Equal("\u0002", rback["ctl"]);

            // Each payload comes back byte for byte, whatever format it was written in.
            foreach (byte[] expected in new[] { small, noise, zeros, noise })
                Assert.Equal(expected, dec.WaitForMessage().GetBinaryData().Data);
            Assert.Null(dec.WaitForMessage());
        }

        [Fact]
        public void CmspFragmentsReadBackThroughProtocolStream()
        {
            MemoryStream ms = new MemoryStream();
            // This encoder writes bare fragments with no XML declaration. Decoding them as ASCII
            // is enough for the string checks.
            CmspXmlEncoder enc = new CmspXmlEncoder(ms);
            enc.Prepare();
            Message msg = new Message(2, 0, 0, 9, 3);
            msg.SetParam("name", "Příliš \"žluťoučký\" kůň\n^\\");
            msg.SetParam("lead", "^caret");
            msg.SetBinaryData(new BinaryData(new byte[] { 1, 2, 3 }));
            enc.Write(msg);
            enc.Write(new Message(2, 0, 0, 10, 4));
            enc.Close();
            string wire = Encoding.ASCII.GetString(ms.ToArray());
            Assert.DoesNotContain("<?xml", wire);
            // The double quotes in name are expected on the wire as the \q escape.
            Assert.Contains("\\q", wire);
            // CmspProtocolStream cannot seek, yet its Length equals the number of bytes a full
            // copy yields. Each check uses a fresh stream because copying consumes it.
            CmspProtocolStream whole = new CmspProtocolStream(new MemoryStream(ms.ToArray()));
            Assert.False(whole.CanSeek);
            MemoryStream copy = new MemoryStream();
            whole.CopyTo(copy);
            Assert.Equal(copy.Length, new CmspProtocolStream(new MemoryStream(ms.ToArray())).Length);

            // Wrapping the fragments in CmspProtocolStream lets the CMSP2 decoder read the older
            // format.
            Cmsp2XmlDecoder dec = new Cmsp2XmlDecoder(new CmspProtocolStream(new MemoryStream(ms.ToArray())),
                MessageNotifyType.SyncReturn, new Creator());
            dec.Prepare();
            IMessage back = dec.WaitForMessage();
            Assert.Equal("Příliš \"žluťoučký\" kůň\n^\\", back["name"]);
            Assert.Equal("^caret", back["lead"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.GetBinaryData().Data);
            Assert.Equal(4u, dec.WaitForMessage().Mid);
            Assert.Null(dec.WaitForMessage());
        }

        [Fact]
        public void DelegateDecodingCallsTheHandlers()
        {
            Message msg = new Message(1, 0, 0, 1, 1);
            byte[] xml = Cmsp2Bytes(msg, new Response(msg));

            List<string> seen = new List<string>();
            // In SyncDelegate mode ReceiveMessage needs both handlers set before it reads
            // anything. Neither failed call consumes an element, since seen ends with exactly one
            // entry for each. It returns true for each element it delivers and false at the end of
            // the stream, and WaitForMessage is refused in this mode.
            Cmsp2XmlDecoder sync = Decoder(xml, MessageNotifyType.SyncDelegate);
            Assert.Throws<MissingMessageHandlerDelegateException>(() => sync.ReceiveMessage());
            sync.MessageHandler = m => seen.Add("msg " + m.Mid);
            Assert.Throws<MissingResponseHandlerDelegateException>(() => sync.ReceiveMessage());
            sync.ResponseHandler = r => seen.Add("resp " + r.Mid);
            Assert.True(sync.ReceiveMessage());
            Assert.True(sync.ReceiveMessage());
            Assert.False(sync.ReceiveMessage());
            Assert.Equal(new[] { "msg 1", "resp 1" }, seen);
            Assert.Throws<CannotRunXmlDecoderException>(() => sync.WaitForMessage());

            // With AsyncDelegate the handlers may run after ReceiveMessage returns, so the test
            // waits up to five seconds for both signals.
            Cmsp2XmlDecoder async = Decoder(xml, MessageNotifyType.AsyncDelegate);
            CountdownEvent done = new CountdownEvent(2);
            async.MessageHandler = m => done.Signal();
            async.ResponseHandler = r => done.Signal();
            while (async.ReceiveMessage()) { }
            Assert.True(done.Wait(5000));

            // SyncReturn is the WaitForMessage mode, and ReceiveMessage is refused there.
            Cmsp2XmlDecoder ret = Decoder(xml, MessageNotifyType.SyncReturn);
            Assert.Throws<CannotRunXmlDecoderException>(() => ret.ReceiveMessage());
        }

        /// <summary>
        /// A wrong root element, a three-part descriptor, a non-numeric mid and a row shorter than
        /// the table's dim are syntax errors. Input that stops inside an element surfaces as
        /// UnhandledXmlDecoderException instead.
        /// </summary>
        [Theory]
        [InlineData("<other/>", typeof(XmlStreamSyntaxErrorException))]
        [InlineData("<cmsm msg=\"1:2:3\" mid=\"1\"/>", typeof(XmlStreamSyntaxErrorException))]
        [InlineData("<cmsm msg=\"1:2:3:4\" mid=\"x\"/>", typeof(XmlStreamSyntaxErrorException))]
        [InlineData("<cmsm msg=\"1:2:3:4\" mid=\"1\"><table name=\"t\" dim=\"2\"><i a=\"1\"/></table></cmsm>", typeof(XmlStreamSyntaxErrorException))]
        [InlineData("<cmsm msg=\"1:2:3:4\" mid=\"1\"><param>", typeof(UnhandledXmlDecoderException))]
        public void MalformedInputThrowsAndLeavesErrorState(string body, Type expected)
        {
            // The stream root is opened but never closed, so each body is read as the next
            // element.
            byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><cms-stream>" + body);
            Cmsp2XmlDecoder dec = Decoder(data, MessageNotifyType.SyncReturn);
            Assert.IsType(expected, Record.Exception(() => dec.WaitForMessage()));
            // After any failure the decoder stays in an error state and refuses every later read.
            Assert.Throws<XmlDecoderErrorException>(() => dec.WaitForMessage());
        }

        [Fact]
        public void MessageDescriptorParsesFormatsAndOrders()
        {
            MessageDescriptor md;
            Assert.True(MessageDescriptor.TryParse("8:0:2:65535", out md));
            Assert.Equal("8:0:2:65535", md.ToString());
            Assert.Equal(MessageDescriptor.AsValue(8, 0, 2, 65535), md.Value);
            // "8:0:0:1" packs to 8 × 2^48 + 1 = 2251799813685249, so the first field sits above
            // bit 48 and the last in the low bits. A field above 65535 is rejected.
            Assert.Equal(2251799813685249UL, new MessageDescriptor("8:0:0:1").Value);
            Assert.False(MessageDescriptor.TryParse("1:2:3:4:5", out md));
            Assert.False(MessageDescriptor.TryParse("1:2:65536:4", out md));
            Assert.False(MessageDescriptor.TryParse("1:2:a:4", out md));
            // A failed TryParse leaves md as the zero descriptor.
            Assert.True(md.IsZero);
            // These asserts place the success boundary of the last field between 49999 and 50000.
            Assert.True(new MessageDescriptor(8, 0, 0, 50000).IsSuccess);
            Assert.False(new MessageDescriptor(8, 0, 0, 49999).IsSuccess);
            // The first field decides the order before any later field.
            Assert.True(new MessageDescriptor(2, 0, 0, 0).CompareTo(new MessageDescriptor(1, 9, 9, 9)) > 0);
        }

        [Fact]
        public void DataTableChecksWidthAndFields()
        {
            DataTable t = new DataTable(2);
            Assert.Throws<InvalidNumberOfItemsException>(() => t.AddRow("one"));
            Assert.Throws<DataTableFieldMustNotBeNull>(() => t.AddRow("a", null));
            // Unset fields of a new DataTableRow are refused like an explicit null. A row of the
            // wrong width fails on its width.
            Assert.Throws<DataTableFieldMustNotBeNull>(() => t.AddRow(new DataTableRow(2)));
            Assert.Throws<InvalidNumberOfItemsException>(() => t.AddRow(new DataTableRow(3)));
            // Fields are stored as text, so the int 1 reads back as "1".
            t.AddRow(1, "b");
            Assert.Equal(1, t.Count);
            Assert.Equal("1", t[0][0]);
            // MaxWidth itself is allowed, and one column more throws.
            new DataTable(DataTable.MaxWidth);
            Assert.Throws<DataTableTooWideException>(() => new DataTable(DataTable.MaxWidth + 1));
        }

        [Fact]
        public void ProtocolHelpersSplitAndName()
        {
            Assert.Equal(6434, CmsProtocolHelpers.GetDefaultPort(CmsProtocol.Cmsp, false));
            Assert.Equal(6535, CmsProtocolHelpers.GetDefaultPort(CmsSocketProtocol.SslCmsp2));
            bool ssl;
            // GetCmsProtocol splits a socket protocol into its CmsProtocol and an ssl flag.
            Assert.Equal(CmsProtocol.Cmsp, CmsProtocolHelpers.GetCmsProtocol(CmsSocketProtocol.SslCmsp, out ssl));
            Assert.True(ssl);
            Assert.Equal(CmsProtocol.Cmsp2, CmsProtocolHelpers.GetCmsProtocol(CmsSocketProtocol.OpenCmsp2, out ssl));
            Assert.False(ssl);
            Assert.Equal("ssl-cmsp2", CmsProtocolHelpers.ToString(CmsSocketProtocol.SslCmsp2));
            Assert.Equal("IPv6", CmsProtocolHelpers.ToString(System.Net.Sockets.AddressFamily.InterNetworkV6));
            Assert.Equal("127.0.0.1", CmsProtocolHelpers.EndPointIPToString(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 80)));
        }
    }
}
