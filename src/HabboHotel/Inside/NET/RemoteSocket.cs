/*
 * Runs a TCP listener for remote control commands. RemoteSocket binds to the configured port and
 * accepts connections one after another through a chain of BeginAccept calls. It keeps only peers
 * whose address text equals the configured remote.ip. Each kept peer becomes a RemoteConnection,
 * stored under an increasing id in the shared RemoteConnections dictionary, and starts receiving
 * at once. A RemoteConnection reads text, runs command 0 or 1, answers with a zeroed byte array
 * and reads again. Its Close removes it from the dictionary through DuckEnvironment.RemoteSocket
 * and shuts the socket down.
 */
using DuckEmulator.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DuckEmulator.HabboHotel.Inside.NET
{
    class RemoteSocket
    {
        /// <summary>
        /// Passed to Listen as the size of the queue of pending connections that have not been
        /// accepted yet.
        /// </summary>
        private const ushort BACKLOG_COUNT = 1000;

        private Socket fSocket;
        /// <summary>
        /// Holds the last id issued; GenerateId increments it before returning it, so the first
        /// connection gets id 1.
        /// </summary>
        private int fId;
        private SecurityDictionary<int, RemoteConnection> RemoteConnections;
        private EndPoint fEndPoint;
        private AsyncCallback fAsync;

        /// <summary>
        /// Passed as the state object to BeginAccept and read back from AsyncState, so it keeps the
        /// same object; TryAccept treats null as failure.
        /// </summary>
        private Object fSyncState = new Object();
        private readonly object _Lock = new object();

        /// <summary>
        /// Compared as text with the address part of each peer endpoint in ValidConnection; it is
        /// also printed in the listening message, although the socket binds on any address.
        /// </summary>
        private readonly string fAllowedIp;

        internal RemoteSocket()
        {
            IPAddress Address = IPAddress.Any;
            // TryParse overwrites this default; on failure Port becomes 0, but the constructor
            // returns before it is used.
            int Port = 30001;

            fAllowedIp = DuckEnvironment.ConfigManager.KeyVals["remote.ip"];
            if (!int.TryParse(DuckEnvironment.ConfigManager.KeyVals["remote.port"], out Port))
            {
                DuckEnvironment.WriteLine("Remote Port is invalid, check your details!", System.ConsoleColor.Red);
                // Returning here leaves fSocket and RemoteConnections null, so no accept is
                // started and GetConnections returns null.
                return;
            }

            // The delegate is built once and reused for every BeginAccept in the accept chain.
            this.fAsync = new AsyncCallback(Invoke);

            this.fSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            this.fEndPoint = new IPEndPoint(Address, Port);

            fSocket.Bind(fEndPoint);
            fSocket.Listen(BACKLOG_COUNT);

            // Created before TryAccept so the dictionary exists before Invoke can add the first
            // connection.
            this.RemoteConnections = new SecurityDictionary<int, RemoteConnection>();

            if (!TryAccept())
            {
                DuckEnvironment.WriteLine("Remote Socket could not Accept any incoming Connections!", System.ConsoleColor.Yellow);
            }
            else
            {
                DuckEnvironment.WriteLine("Remote Socket is listening on " + fAllowedIp + ":" + Port, System.ConsoleColor.Yellow);
            }
        }

        /// <summary>
        /// Starts one asynchronous accept and returns false when there is no listener socket.
        /// Invoke calls it again after each accept, so accepts run one after another.
        /// </summary>
        protected virtual bool TryAccept()
        {
            if (GetSocket() == null)
            {
                return false;
            }

            // AsyncState returns the object passed in as state, so the result is true whenever
            // fSyncState was non-null beforehand.
            fSyncState = GetSocket().BeginAccept(GetAsync(), GetSyncState()).AsyncState;

            return fSyncState != null;
        }

        #region Lock Accept

        /// <summary>
        /// Locked because accept callbacks run on thread pool threads.
        /// </summary>
        private int GenerateId()
        {
            lock (_Lock)
            {
                fId++; return fId;
            }
        }

        #endregion

        /// <summary>
        /// Runs as the callback for each completed accept. If EndAccept throws, the peer is treated
        /// as refused. A valid peer gets an id, an entry in the dictionary and a started receive;
        /// any other socket is closed. Every path past the null check ends by starting a new
        /// accept, so the listener keeps taking connections.
        /// </summary>
        private void Invoke(IAsyncResult Result)
        {
            if (Result == null)
            {
                return;
            }

            Socket Sock = null;
            bool Accepted = true;
            try
            {
                Sock = GetSocket().EndAccept(Result);
            }
            catch
            {
                Accepted = false;
            }

            // Because of the short-circuit, ValidConnection runs only when EndAccept succeeded, so
            // Sock is non-null there.
            if (Accepted && ValidConnection(Sock))
            {
                int ConnectionId = GenerateId();

                RemoteConnection Remote = new RemoteConnection(ConnectionId, Sock);
                RemoteConnections.Add(ConnectionId, Remote);

                // Receive starts only after Add, so a Close triggered by the first read finds the
                // id in the dictionary.
                RemoteConnections[ConnectionId].Receive();
            }
            else if (Sock != null)
            {
                Sock.Close();
            }

            TryAccept();
        }

        protected virtual bool ValidConnection(Socket Socket)
        {
            // Takes the text before the first colon of the peer endpoint, so "host:51234" yields
            // "host", and requires an exact string match with remote.ip.
            return Socket.RemoteEndPoint.ToString().Split(':')[0] == fAllowedIp;
        }

        internal SecurityDictionary<int, RemoteConnection> GetConnections()
        {
            return RemoteConnections;
        }

        /* Get Methods */

        internal Object GetSyncState()
        {
            return fSyncState;
        }
        internal AsyncCallback GetAsync()
        {
            return fAsync;
        }
        internal Socket GetSocket()
        {
            return fSocket;
        }
    }

    /// <summary>
    /// Serves one accepted remote peer: it receives, parses and answers commands, and removes
    /// itself from RemoteSocket's dictionary when closed.
    /// </summary>
    class RemoteConnection
    {
        private readonly int fId;

        private Socket fSocket;
        private AsyncCallback fAsyncRecv;
        private AsyncCallback fAsyncSend;

        private Object RecvSyncState = new Object();
        private Object SendSyncState = new Object();

        /// <summary>
        /// One buffer is reused for every read, and ParseCommand decodes only the count that
        /// EndReceive reports. Input longer than 1024 bytes arrives over several reads.
        /// </summary>
        private byte[] BUFFER = new byte[1024];

        internal RemoteConnection(int Id, Socket Sock)
        {
            this.fId = Id;
            this.fSocket = Sock;
            this.fAsyncRecv = new AsyncCallback(InteractReceive);
            this.fAsyncSend = new AsyncCallback(InteractSend);
        }

        #region Interact

        internal void Receive()
        {
            if (GetSocket() != null)
            {
                try
                {
                    // The same RecvSyncState object goes in and comes back through AsyncState. Any
                    // exception while starting the read closes the connection.
                    RecvSyncState = GetSocket().BeginReceive(BUFFER, 0, BUFFER.Length, SocketFlags.None, GetAsyncRecv(), RecvSyncState).AsyncState;
                }
                catch
                {
                    Close();
                }
            }
        }

        internal void Send(byte[] Bytes)
        {
            if (GetSocket() != null)
            {
                try
                {
                    // Bytes is sent whole from offset 0, and any exception while starting the send
                    // closes the connection.
                    SendSyncState = GetSocket().BeginSend(Bytes, 0, Bytes.Length, SocketFlags.None, GetAsyncSend(), SendSyncState).AsyncState;
                }
                catch
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Completes a read. A positive count is parsed and answered with a zeroed 65-byte array if
        /// a command ran, or 64 bytes otherwise. A zero count means the peer closed, so the
        /// connection is closed. Receive is then called again; after Close the socket is null and
        /// Receive does nothing.
        /// </summary>
        private void InteractReceive(IAsyncResult Result)
        {
            if (Result == null)
            {
                return;
            }

            ushort Bits = 0;
            try
            {
                Bits = (ushort)fSocket.EndReceive(Result);
            }
            catch
            {
                this.Close();
                return;
            }

            if (Bits > 0)
            {
                if (ParseCommand(Bits))
                {
                    Send(new byte[65]);
                }
                else
                {
                    Send(new byte[64]);
                }
            }
            else if (Bits <= 0)
            {
                this.Close();
            }

            Receive();
        }

        /// <summary>
        /// Completes a send; any error closes the connection, and the sent count is not checked.
        /// </summary>
        private void InteractSend(IAsyncResult Result)
        {
            try
            {
                fSocket.EndSend(Result);
            }
            catch
            {
                Close();
            }
        }

        #endregion

        /// <summary>
        /// Decodes the received bytes with the system default encoding and splits them on the
        /// character with code 1. The first field must parse as a short and becomes the command
        /// code; the remaining fields are arguments. For "1", separator, "Hello", the code is 1 and
        /// Arguments holds "Hello". Returns true only when code 0 or 1 was handled.
        /// </summary>
        private bool ParseCommand(ushort Bits)
        {
            string Data = Encoding.Default.GetString(BUFFER, 0, Bits);
            if (Data == null || Data == "")
            {
                return false;
            }

            string[] Parse = Data.Split(Convert.ToChar(1));
            string Command = Parse[0];

            List<string> Arguments = Parse.ToList<string>();
            // List.Remove drops the first element equal to Parse[0], which is that first entry,
            // leaving the rest in order.
            Arguments.Remove(Parse[0]);

            short Code;
            if (!short.TryParse(Command, out Code))
                return false;

            switch (Code)
            {
                case 0:
                    {
                        // Code 0 ignores its arguments.
                        DuckEnvironment.Dispose();

                        return true;
                    }

                case 1:
                    {
                        // ToList takes a copy of the client values first, so changes to the client
                        // collection during the loop do not affect it.
                        foreach (var Client in DuckEnvironment.ClientManager.Clients.Values.ToList())
                        {
                            // Arguments are joined again with the same code-1 separator, so the
                            // text after the command reaches every client as sent.
                            Client.SendNotif(string.Join(Convert.ToString(Convert.ToChar(1)), Arguments), true);
                        }

                        return true;
                    }
            }

            return false;
        }


        #region Method Logic

        /// <summary>
        /// Removes the entry from the shared dictionary and clears both callbacks. The socket is
        /// shut down and closed only once; later calls find fSocket null and skip those steps.
        /// </summary>
        private void Close()
        {
            if (DuckEnvironment.RemoteSocket.GetConnections().ContainsKey(fId))
            {
                DuckEnvironment.RemoteSocket.GetConnections().Remove(fId);
            }

            fAsyncRecv = null;
            fAsyncSend = null;

            if (GetSocket() != null)
            {
                GetSocket().Shutdown(SocketShutdown.Both);
                GetSocket().Close();
                fSocket = null;
            }
        }

        #endregion

        /* GET METHODS */
        internal Socket GetSocket()
        {
            return fSocket;
        }
        internal AsyncCallback GetAsyncRecv()
        {
            return fAsyncRecv;
        }
        internal AsyncCallback GetAsyncSend()
        {
            return fAsyncSend;
        }
    }
}
