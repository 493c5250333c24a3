/*
 * Checks a licence key against a remote TCP server at startup and records the answer in
 * DuckEnvironment.LicenceState. The constructor reads licence.ip, licence.port and licence from
 * ConfigManager.KeyVals, connects, sends one request and starts an asynchronous receive. _recv
 * then loops receives on the shared BUFFER and hands each chunk's text to InvokePacket, which sets
 * the state. A failed connect sets ServerDead and returns before any callback is set up.
 */
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Habbos;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DuckEmulator.HabboHotel.Inside.Licence
{
    class LicenceManager
    {
        internal Socket Server;
        internal AsyncCallback Received;
        /// <summary>
        /// One 1024-byte buffer is reused by every receive, so each reply is decoded before the
        /// next BeginReceive overwrites it.
        /// </summary>
        internal byte[] BUFFER = new byte[1024];

        internal LicenceManager()
        {
            Server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Console.Title = ("Verfying Licence.");
            Console.WriteLine(" ");
            Console.WriteLine("   Connecting to Licence-Server..");
            try
            {
                Server.Connect(new IPEndPoint(IPAddress.Parse(DuckEnvironment.ConfigManager.KeyVals["licence.ip"]), int.Parse(DuckEnvironment.ConfigManager.KeyVals["licence.port"])));
            }
            catch
            {
                // Returning here leaves Received null and no receive pending, so ServerDead is the
                // last state this instance sets.
                DuckEnvironment.LicenceState = LicenceState.ServerDead;
                return;
            }
            Received = new AsyncCallback(_recv);
            Server.Send(Encoding.ASCII.GetBytes(0 + DuckEnvironment.DecodeHex("3a") + DuckEnvironment.ConfigManager.KeyVals["licence"]));
            Server.BeginReceive(BUFFER, 0, BUFFER.Length, SocketFlags.None, Received, null);
        }

        protected void _recv(IAsyncResult Result)
        {
            try
            {
                if (Result != null)
                {
                    // A zero count means the server closed the connection, so the socket is shut
                    // down and no further receive is started.
                    ushort Length = (ushort)Server.EndReceive(Result);
                    if (Length <= 0)
                    {
                        this.Dispose();
                        return;
                    }
                    InvokePacket(Encoding.ASCII.GetString(BUFFER, 0, Length));
                    Server.BeginReceive(this.BUFFER, 0, this.BUFFER.Length, SocketFlags.None, Received, null);
                }
            }

            catch
            {
                // Any error while handling a reply, including a parse failure in InvokePacket,
                // triggers one more receive attempt; only if that also throws is the socket shut
                // down.
                try
                {
                    Server.BeginReceive(this.BUFFER, 0, this.BUFFER.Length, SocketFlags.None, Received, null);
                }

                catch
                {
                    this.Dispose();
                }
            }
        }

        internal void Dispose()
        {
            if (Server != null)
            {
                Server.Shutdown(SocketShutdown.Both);
                Server = null;
            }
        }

        protected void InvokePacket(string Packet)
        {
            // Replies are colon-separated with a numeric id first. For id 0 the second field picks
            // the state: "0:I" gives Valid, "0:K" gives InUse and any other text gives NotFound.
            // Other ids change nothing.
            string[] Split1 = Packet.Split(':');
            ushort PacketId = ushort.Parse(Split1[0]);

            switch (PacketId)
            {
                case 0:
                    {
                        if (Split1[1] == "I")
                            DuckEnvironment.LicenceState = LicenceState.Valid;
                        else if (Split1[1] == "K")
                            DuckEnvironment.LicenceState = LicenceState.InUse;
                        else
                            DuckEnvironment.LicenceState = LicenceState.NotFound;
                    }
                    break;
            }
        }
    }
}
