using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DuckEmulator.Utilities;
using Xunit;

namespace DuckEmulator.Tests
{
    /// <summary>
    /// Talks to the listener as the Flash client does: Base64-framed messages out, messages
    /// ending in byte 1 back.
    /// </summary>
    internal class TestClient : IDisposable
    {
        internal readonly Socket Socket;
        internal uint UserId;
        private readonly List<byte> Buffer = new List<byte>();
        private readonly List<Packet> Packets = new List<Packet>();

        /// <param name="LocalIp">The loopback address to connect from (127.0.0.1 by default).</param>
        /// <param name="CleanFlood">Starts the listener's flood window over first, as the cycle does.</param>
        internal TestClient(string LocalIp = "127.0.0.1", bool CleanFlood = true)
        {
            if (CleanFlood)
                DuckEnvironment.SocketListener.CleanDDossers();

            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Socket.Bind(new IPEndPoint(IPAddress.Parse(LocalIp), 0));
            Socket.Connect(IPAddress.Parse(HotelFixture.Settings["socket.ip"]), int.Parse(HotelFixture.Settings["socket.port"]));
            Socket.ReceiveTimeout = 200;
        }

        /// <summary>
        /// Gives the user a fresh SSO ticket, signs in and waits for the login message (3).
        /// </summary>
        internal static TestClient SignIn(uint UserId)
        {
            TestClient Client = new TestClient();
            string Ticket = "ticket-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            HotelFixture.Execute("UPDATE users SET sso_ticket = @p0 WHERE id = @p1", Ticket, UserId);
            Client.UserId = UserId;
            Client.Send(415, Ticket);
            Client.Expect(3);
            return Client;
        }

        /// <summary>
        /// Enters a room as the client does (391, 59, 215, 390, 126) and waits until the server
        /// has the member standing in it.
        /// </summary>
        internal void EnterRoom(uint RoomId, string Password = "")
        {
            Send(391, RoomId, Password);
            Send(59);
            Send(215);
            Send(390);
            Send(126);
            Assert.True(SpinWait.SpinUntil(() => Habbo != null && Habbo.CurrentRoomId == RoomId && Habbo.GetRoomUser() != null, 3000), "did not enter room " + RoomId);
        }

        /// <summary>
        /// The server's side of this signed-in member.
        /// </summary>
        internal HabboHotel.Outside.Habbos.HabboData Habbo => DuckEnvironment.ClientManager.GetClientByHabboId(UserId)?.GetHabbo();

        internal static byte[] Frame(uint Id, params object[] Parts)
        {
            List<byte> Body = new List<byte>(Base64Encoding.Encode((int)Id, 2));
            foreach (object Part in Parts)
            {
                if (Part is string Text)
                {
                    Body.AddRange(Base64Encoding.Encode(Encoding.Default.GetByteCount(Text), 2));
                    Body.AddRange(Encoding.Default.GetBytes(Text));
                }
                else if (Part is bool Flag)
                    Body.Add((byte)(Flag ? 'A' : '@'));
                else if (Part is byte[] Raw)
                    Body.AddRange(Raw);
                else
                    Body.AddRange(WireEncoding.EncodeInt32(Convert.ToInt32(Part)));
            }
            Body.InsertRange(0, Base64Encoding.Encode(Body.Count, 3));
            return Body.ToArray();
        }

        /// <summary>
        /// Sends one message: strings go with their Base64 length, numbers as VL64, bools as a
        /// raw A/@, byte arrays as they are.
        /// </summary>
        internal void Send(uint Id, params object[] Parts)
        {
            Socket.Send(Frame(Id, Parts));
        }

        internal void SendRaw(byte[] Bytes)
        {
            Socket.Send(Bytes);
        }

        /// <summary>
        /// Reads what arrives for up to the given time; false once the server has closed.
        /// </summary>
        internal bool Pump(int Milliseconds)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            byte[] Chunk = new byte[8192];
            do
            {
                try
                {
                    int Read = Socket.Receive(Chunk);
                    if (Read == 0)
                        return false;
                    Buffer.AddRange(Chunk.Take(Read));
                    int End;
                    while ((End = Buffer.IndexOf(1)) >= 0)
                    {
                        Packets.Add(new Packet(Buffer.Take(End).ToArray()));
                        Buffer.RemoveRange(0, End + 1);
                    }
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                {
                }
                catch (SocketException)
                {
                    return false;
                }
            }
            while (Watch.ElapsedMilliseconds < Milliseconds);
            return true;
        }

        /// <summary>
        /// The first unread message with this id, waiting up to the timeout; null if none came.
        /// </summary>
        internal Packet Receive(uint Id, int Milliseconds = 3000)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            while (true)
            {
                Packet Found = Packets.FirstOrDefault(P => P.Id == Id);
                if (Found != null)
                {
                    Packets.Remove(Found);
                    return Found;
                }
                if (Watch.ElapsedMilliseconds >= Milliseconds || !Pump(100))
                    return Packets.FirstOrDefault(P => P.Id == Id);
            }
        }

        internal Packet Expect(uint Id, int Milliseconds = 3000)
        {
            Packet Found = Receive(Id, Milliseconds);
            Assert.True(Found != null, "message " + Id + " did not come");
            return Found;
        }

        /// <summary>
        /// The four numbers of the next 832 that flags a new item, or null if none comes in time.
        /// Badge ones (kind 4), which achievements raised by the minute cycle send at any time,
        /// are passed over.
        /// </summary>
        internal int[] ReceiveNewItem(int Milliseconds = 3000)
        {
            Packet New;
            while ((New = Receive(832, Milliseconds)) != null)
            {
                int[] Fields = { New.PopInt(), New.PopInt(), New.PopInt(), New.PopInt() };
                if (Fields[1] != 4)
                    return Fields;
            }
            return null;
        }

        /// <summary>
        /// Drops every message read so far, after waiting for what is still on its way.
        /// </summary>
        internal void Clear(int Milliseconds = 300)
        {
            Pump(Milliseconds);
            Packets.Clear();
        }

        /// <summary>
        /// The raw text that arrived within the time (for replies that are not messages).
        /// </summary>
        internal string ReadRaw(int Milliseconds = 2000)
        {
            Pump(Milliseconds);
            return Encoding.Default.GetString(Buffer.ToArray());
        }

        /// <summary>
        /// True when the server closes the connection within the time.
        /// </summary>
        internal bool IsClosedByServer(int Milliseconds = 3000)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            while (Watch.ElapsedMilliseconds < Milliseconds)
            {
                if (!Pump(100))
                    return true;
            }
            return false;
        }

        public void Dispose()
        {
            // Closes as the client does: it stops sending and reads on until the server hangs
            // up, so no unread data turns the close into a reset.
            try
            {
                Socket.Shutdown(SocketShutdown.Send);
                IsClosedByServer();
            }
            catch (SocketException)
            {
            }
            Socket.Close();
            // Waits until the server has let the member go and out of every room, so the next
            // test finds neither a refused sign-in nor a user left standing.
            SpinWait.SpinUntil(() => UserId == 0 || DuckEnvironment.ClientManager == null
                || (DuckEnvironment.ClientManager.GetClientByHabboId(UserId) == null
                    && DuckEnvironment.RoomManager.AliveRooms.Values.ToList().All(Room => !Room.IsAlive || Room.RoomEngine.GetUserByHabboId(UserId) == null)), 3000);
        }
    }

    /// <summary>
    /// One message from the server, read from the front.
    /// </summary>
    internal class Packet
    {
        internal readonly uint Id;
        internal readonly byte[] Body;
        private int Pointer;

        internal Packet(byte[] Bytes)
        {
            Id = Base64Encoding.DecodeUInt32(Bytes.Take(2).ToArray());
            Body = Bytes.Skip(2).ToArray();
        }

        internal int PopInt()
        {
            int Length;
            int Value = WireEncoding.DecodeInt32(Body.Skip(Pointer).ToArray(), out Length);
            Pointer += Length;
            return Value;
        }

        internal bool PopBool()
        {
            return PopInt() == 1;
        }

        internal string PopString()
        {
            int End = Array.IndexOf(Body, (byte)2, Pointer);
            string Text = Encoding.Default.GetString(Body, Pointer, End - Pointer);
            Pointer = End + 1;
            return Text;
        }

        internal string Text => Encoding.Default.GetString(Body);
    }
}
