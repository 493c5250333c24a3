using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DuckEmulator.Tests
{
    /// <summary>
    /// The timed cycles, the chat command and the admin socket. A test runs a timer's action
    /// itself rather than wait out its interval.
    /// </summary>
    [Collection("Hotel")]
    public class CycleTests
    {
        [Fact]
        public void PixelRefillReachesSignedInMembers()
        {
            using (TestClient Client = TestClient.SignIn(3))
            {
                int Before = Client.Habbo.Pixels;
                // Drops earlier packets, so Expect sees the refill's 438.
                Client.Clear();

                DuckEnvironment.PixelManager.Refill();

                Packet Pixels = Client.Expect(438);
                // 438 carries the new total, then the amount added.
                Assert.Equal(Before + 10, Pixels.PopInt());
                Assert.Equal(10, Pixels.PopInt());
                // The stored total must match as well, so the refill is saved at once.
                Assert.Equal(Before + 10, Convert.ToInt32(HotelFixture.Scalar("SELECT pixels FROM users WHERE id = @p0", 3)));
            }
        }

        [Fact]
        public void CycleSleepsIdleUsersAndCountsTimeOnline()
        {
            using (TestClient Client = TestClient.SignIn(2))
            {
                Client.EnterRoom(2);
                Client.Clear();
                int TimeOnline = Client.Habbo.TimeOnline;
                // Backdates the last update so the cycle treats the user as idle.
                Client.Habbo.GetRoomUser().LastUpdated = DateTime.Now.AddMinutes(-5);

                DuckEnvironment.Global.Cycle();

                Packet Asleep = Client.Expect(486);
                Assert.Equal(Client.Habbo.GetRoomUser().VirtualId, (uint)Asleep.PopInt());
                Assert.True(Asleep.PopBool());
                // One cycle adds one to TimeOnline and records achievement 6.
                Assert.Equal(TimeOnline + 1, Client.Habbo.TimeOnline);
                Assert.NotNull(HotelFixture.Scalar("SELECT level FROM user_achievements WHERE user_id = @p0 AND achievement_id = 6", 2));

                // Chatting with 52 wakes the user, which shows as 486 with false.
                Client.Send(52, "hello");
                Packet Awake = Client.Expect(486);
                Awake.PopInt();
                Assert.False(Awake.PopBool());

                // An awake check starts the idle count over, so five idle checks, a waking and one
                // more idle check leave the room loaded.
                HabboHotel.Outside.Rooms.Room Room = Client.Habbo.GetCurrentRoom();
                Room.IdleTime = 5;
                DuckEnvironment.Global.Cycle();
                Client.Habbo.GetRoomUser().LastUpdated = DateTime.Now.AddMinutes(-5);
                DuckEnvironment.Global.Cycle();
                Assert.True(Room.IsAlive);
            }
        }

        [Fact]
        public void CycleUnloadsEmptyRoomsAndStartsTheFloodWindowOver()
        {
            Assert.NotNull(DuckEnvironment.RoomManager.LoadRoom(2, true));
            // Nine connections from one address stay open. A tenth after the cycle must still be
            // served, which shows the per-address count was reset.
            for (int i = 0; i < 9; i++)
                using (TestClient Client = new TestClient("127.0.0.7", false))
                    Assert.False(Client.IsClosedByServer(50));

            // One cycle both unloads the empty room 2 and resets the count.
            DuckEnvironment.Global.Cycle();

            Assert.False(DuckEnvironment.RoomManager.AliveRooms.ContainsKey(2));
            using (TestClient Tenth = new TestClient("127.0.0.7", false))
            {
                Tenth.Send(206);
                Tenth.Expect(257);
            }
        }

        [Fact]
        public void AboutCommandAnswersWithStatsAndIsNotSaid()
        {
            using (TestClient Speaker = TestClient.SignIn(1))
            using (TestClient Listener = TestClient.SignIn(3))
            {
                Speaker.EnterRoom(2);
                Listener.EnterRoom(2);
                Listener.Clear();

                Speaker.Send(52, ":about");
                Assert.StartsWith("DuckEmulator related stats", Speaker.Expect(161).PopString());
                // The command is not broadcast: the listener gets no 24 within 500 ms.
                Assert.Null(Listener.Receive(24, 500));

                Speaker.Send(52, ":dance");
                Packet Said = Listener.Expect(24);
                Said.PopInt();
                // ":dance" is not handled as a command and is said to the room as typed.
                Assert.Equal(":dance", Said.PopString());
            }
        }

        [Fact]
        public void ThreadRunsItsColdTaskOnAThreadWithoutAContext()
        {
            bool Ran = false;
            Exception Failure = null;
            // The task stays cold until Synchronize runs it on a plain thread with no
            // synchronization context.
            Security.SecurityThread Held = new Security.SecurityThread(() => Ran = true);
            Thread Worker = new Thread(() =>
            {
                // Failures are caught on the worker because exceptions there would not reach the
                // test.
                try { Held.Synchronize(); }
                catch (Exception e) { Failure = e; }
            });
            Worker.Start();
            Worker.Join();
            Assert.Null(Failure);
            Assert.True(Ran);
        }

        private static byte[] Remote(string Command, string LocalIp = "127.0.0.1")
        {
            using (Socket Admin = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Binds a chosen local address so the admin socket sees different sources.
                Admin.Bind(new IPEndPoint(IPAddress.Parse(LocalIp), 0));
                Admin.Connect(IPAddress.Loopback, int.Parse(HotelFixture.Settings["remote.port"]));
                Admin.ReceiveTimeout = 3000;
                Admin.Send(Encoding.Default.GetBytes(Command));
                byte[] Answer = new byte[128];
                int Read = 0, Got;
                try
                {
                    // Reads until 64 bytes arrive, the peer closes, or the 3 second timeout
                    // throws.
                    while (Read < 64 && (Got = Admin.Receive(Answer, Read, Answer.Length - Read, SocketFlags.None)) > 0)
                        Read += Got;
                }
                catch (SocketException)
                {
                }
                // A short wait catches bytes past the 64th, such as a notice's 65th.
                Thread.Sleep(100);
                if (Admin.Available > 0)
                    Read += Admin.Receive(Answer, Read, Answer.Length - Read, SocketFlags.None);
                // Only the length matters; the returned bytes are all zero.
                return new byte[Read];
            }
        }

        [Fact]
        public void AdminSocketSendsNoticesAndRefusesOthers()
        {
            using (TestClient Client = TestClient.SignIn(1))
            {
                Client.Clear();
                // A notice is answered with 65 bytes and reaches the client as 139.
                Assert.Equal(65, Remote("1\u0001Hotel closes soon").Length);
                Assert.Equal("Hotel closes soon", Client.Expect(139).PopString());

                // Other commands get 64 bytes and notify no one.
                Assert.Equal(64, Remote("7").Length);
                Assert.Equal(64, Remote("notice\u0001text").Length);
                Assert.Empty(Remote("1\u0001not from here", "127.0.0.2"));
                Assert.Null(Client.Receive(139, 500));
            }
        }
    }

    [CollectionDefinition("Shutdown")]
    public class ShutdownCollection : ICollectionFixture<ShutdownFixture>
    {
    }

    public class ShutdownFixture : HotelFixture
    {
        /// <summary>
        /// A separate fixture, since this test shuts the environment down.
        /// </summary>
        public ShutdownFixture() : base(100)
        {
        }
    }

    [Collection("Shutdown")]
    public class ShutdownTests
    {
        [Fact]
        public void AdminCommandZeroShutsTheEnvironmentDown()
        {
            using (Socket Admin = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                Admin.Connect(IPAddress.Loopback, int.Parse(HotelFixture.Settings["remote.port"]));
                Admin.Send(Encoding.Default.GetBytes("0"));
                // Shutdown completes apart from the send, so the test waits up to 3 seconds for
                // Started to drop.
                Assert.True(SpinWait.SpinUntil(() => !DuckEnvironment.Started, 3000));
            }
            // After shutdown, the client manager, listener and database manager are all null.
            Assert.Null(DuckEnvironment.ClientManager);
            Assert.Null(DuckEnvironment.SocketListener);
            Assert.Null(DuckEnvironment.DatabaseManager);
        }
    }
}
