/*
 * Tests the network layer. Raw bytes sent through TestClient check the policy answer, the
 * splitting of frames and the closing of broken ones. ServerMessage and ClientMessage are compared
 * against fixed byte strings. The listener's limit on connections per address is checked on the
 * running listener and again on a second one started on another port.
 */
using System.IO;
using System.Linq;
using System.Text;
using DuckEmulator.HabboHotel.Inside.NET;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using Xunit;

namespace DuckEmulator.Tests
{
    [Collection("Hotel")]
    public class ProtocolTests
    {
        [Fact]
        public void PolicyRequestGetsThePolicy()
        {
            using (TestClient Client = new TestClient())
            {
                // The policy request is answered with raw bytes, not a framed message, and the
                // reply must equal the hotel's policy string.
                Client.SendRaw(Encoding.ASCII.GetBytes("<policy-file-request/>\0"));
                Assert.Equal(DuckEnvironment.GetCrossDomainPolicy(), Client.ReadRaw(1000));
            }
        }

        [Fact]
        public void SessionParamsAnswerEachFrameOfOneSend()
        {
            using (TestClient Client = new TestClient())
            {
                // Two frames in one send must both be answered, so the reader has to keep
                // splitting received bytes into frames.
                Client.SendRaw(TestClient.Frame(206).Concat(TestClient.Frame(206)).ToArray());
                Packet Params = Client.Expect(257);
                Assert.Equal(9, Params.PopInt());
                Client.Expect(257);
            }
        }

        [Fact]
        public void BrokenFramesCloseTheConnection()
        {
            using (TestClient Truncated = new TestClient())
            using (TestClient LoneByte = new TestClient())
            using (TestClient ShortBody = new TestClient())
            {
                // Two bytes, one byte, and a frame cut to six bytes so its body is shorter than
                // its header says: the server closes each of these connections.
                Truncated.SendRaw(Encoding.ASCII.GetBytes("@@"));
                LoneByte.SendRaw(new byte[] { 1 });
                ShortBody.SendRaw(TestClient.Frame(206, "abc").Take(6).ToArray());
                Assert.True(Truncated.IsClosedByServer());
                Assert.True(LoneByte.IsClosedByServer());
                Assert.True(ShortBody.IsClosedByServer());
            }
        }

        [Fact]
        public void BlockedWordIsDroppedWithoutReply()
        {
            using (TestClient Client = new TestClient())
            {
                // The text contains UNION; the message is dropped without a 257 reply, but the
                // connection stays open.
                Client.Send(206, "x UNION y");
                Assert.Null(Client.Receive(257, 1000));
                Assert.False(Client.IsClosedByServer(200));
            }
        }

        [Fact]
        public void WireNumbersFollowTheClientEncoding()
        {
            ServerMessage Message = new ServerMessage(65);
            Message.AppendInt32(0);
            Message.AppendInt32(1);
            Message.AppendInt32(-1);
            Message.AppendInt32(4);
            Message.AppendStringWithBreak("hi");
            // The expected bytes fix the encoding of the header, the four ints and "hi", which is
            // followed by two control bytes.
            Assert.Equal("AAHIMPAhi\u0002\u0001", Encoding.ASCII.GetString(Message.GetBytes()));

            // The body holds -1, 4, the string "hi" and 1000; a RemainingLength of 0 shows the
            // pops consumed every byte.
            ClientMessage Request = new ClientMessage(1, Encoding.ASCII.GetBytes("MPA@BhiXzC"));
            Assert.Equal(-1, Request.PopWiredInt32());
            Assert.Equal(4, Request.PopWiredInt32());
            Assert.Equal("hi", Request.PopFixedString());
            Assert.Equal(1000, Request.PopWiredInt32());
            Assert.Equal(0, Request.RemainingLength);
        }

        [Fact]
        public void ListenerAcceptsThisMachineAndRefusesBlockedAndFlooding()
        {
            using (TestClient Accepted = new TestClient())
            {
                Accepted.Send(206);
                Accepted.Expect(257);
            }

            DuckEnvironment.SocketListener.CleanDDossers();
            for (int i = 1; i < 10; i++)
                using (TestClient Client = new TestClient("127.0.0.9", false))
                    Assert.False(Client.IsClosedByServer(100));

            using (TestClient Tenth = new TestClient("127.0.0.9", false))
                Assert.True(Tenth.IsClosedByServer());
            Assert.Contains("127.0.0.9", File.ReadAllLines("blocked_ips.txt"));

            // A listener started afterwards reads the block from blocked_ips.txt.
            string Port = HotelFixture.Settings["socket.port"];
            // The second listener needs its own port while the first is still running; the old
            // port is put back in finally.
            HotelFixture.Settings["socket.port"] = (int.Parse(Port) + 10).ToString();
            SocketListener Restarted = new SocketListener();
            try
            {
                using (TestClient Blocked = new TestClient("127.0.0.9", false))
                    Assert.True(Blocked.IsClosedByServer());
                using (TestClient Other = new TestClient("127.0.0.1", false))
                    Assert.False(Other.IsClosedByServer(300));
            }
            finally
            {
                Restarted.Dispose();
                HotelFixture.Settings["socket.port"] = Port;
            }
        }
    }
}
