/*
 * Wraps one game client socket. The constructor creates the Client bound to this connection, and
 * Start begins a receive loop into an 8192-byte buffer. Each completed read copies the received
 * bytes with ByteUtil.ChompBytes and hands them to Client.InvokeBytes before the next read starts.
 * Outgoing data goes from SendResponse or SendString through SendBytes and completes in EndSend. A
 * receive or send error, a zero-length read, or a socket that is no longer connected leads to
 * Dispose.
 */
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.Utilities;
using System;
using System.Net.Sockets;
using System.Text;

namespace DuckEmulator.HabboHotel.Inside.NET
{
    class SocketConnection
    {
        internal const int BUFFER_SIZE = 8192;

        private readonly uint Id;
        private Socket fSock;
        private AsyncCallback fAsync, fAsyncSend;
        private Client Client;

        private Object State = new Object();
        private Object StateSend = new Object();

        internal byte[] BUFFER = new byte[BUFFER_SIZE];

        /// <summary>
        /// True only while a socket exists and reports Connected; Dispose sets fSock to null, so
        /// every later check is false.
        /// </summary>
        internal bool IsAlive => GetSocket() == null ? false : GetSocket().Connected;

        internal SocketConnection(uint Id, Socket Sock)
        {
            this.Id = Id;
            this.fSock = Sock;

            Client = new Client(Id, this);
        }

        /// <summary>
        /// Must be called once after construction, because the callbacks are created here and
        /// GetRecvAsync and GetSendAsync return null before it.
        /// </summary>
        internal void Start()
        {
            fAsync = new AsyncCallback(Invoke);
            fAsyncSend = new AsyncCallback(EndSend);

            // This first read has no try block, unlike the one in Invoke, so an exception here
            // reaches the caller of Start.
            State = GetSocket().BeginReceive(BUFFER, 0, BUFFER_SIZE, SocketFlags.None, GetRecvAsync(), State).AsyncState;
        }

        private void Invoke(IAsyncResult Result)
        {
            if (!IsAlive)
            {
                Dispose();
                return;
            }

            ushort Bits = 0;
            try
            {
                Bits = (ushort)GetSocket().EndReceive(Result);
            }
            catch
            {
                Dispose();
                return;
            }

            if (Bits > 0)
            {
                // The buffer is reused by the next read, so exactly Bits bytes are copied out; a
                // 300-byte read hands Execute a 300-byte array.
                Execute(ByteUtil.ChompBytes(BUFFER, 0, Bits));
            }
            else
            {
                Dispose();
                return;
            }

            /* Try and Reinvoke Listener */

            try
            {
                // The next read starts only after Execute returns, so packets from this socket are
                // handled one at a time and in order.
                State = GetSocket().BeginReceive(BUFFER, 0, BUFFER_SIZE, SocketFlags.None, GetRecvAsync(), State).AsyncState;
            }
            catch
            {
                Dispose();
            }
        }

        #region Send

        internal void SendResponse(ServerMessage Message)
        {
            if (Message != null && IsAlive)
            {
                SendBytes(Message.GetBytes());
            }
        }

        /// <summary>
        /// Does nothing once the socket is gone; a send that throws or reports zero bytes disposes
        /// the connection.
        /// </summary>
        internal void EndSend(IAsyncResult Result)
        {
            if (!IsAlive) return;

            ushort Bits = 0;
            try
            {
                Bits = (ushort)GetSocket().EndSend(Result);
            }
            catch
            {
                Dispose();
                return;
            }

            if (Bits <= 0)
            {
                Dispose();
            }
        }

        internal void SendString(string Message)
        {
            if (Message != null && IsAlive)
            {
                // Encoding.ASCII turns characters outside 0–127 into '?' bytes.
                SendBytes(Encoding.ASCII.GetBytes(Message));
            }
        }
        private void SendBytes(byte[] Bytes)
        {
            if (!IsAlive) return;

            try
            {
                StateSend = GetSocket().BeginSend(Bytes, 0, Bytes.Length, SocketFlags.None, GetSendAsync(), StateSend).AsyncState;
            }
            catch
            {
                Dispose();
            }
        }

        #endregion

        private void Execute(byte[] Bytes)
        {
            if (Bytes != null && Client != null)
            {
                Client.InvokeBytes(Bytes);
            }
        }

        /// <summary>
        /// Can be reached from both the receive and send callbacks. Each step checks for null and
        /// clears what it released, so a second call skips the Client and socket steps but still
        /// asks the factory to dispose this id again.
        /// </summary>
        internal void Dispose()
        {
            if (DuckEnvironment.SocketListener != null)
            {
                if (DuckEnvironment.SocketListener.GetFactory() != null)
                {
                    DuckEnvironment.SocketListener.GetFactory().DisposeSocket(Id);
                }
            }

            if (Client != null)
            {
                Client.Dispose(true);
                Client = null;
            }

            if (GetSocket() != null)
            {
                GetSocket().Shutdown(SocketShutdown.Both);
                GetSocket().Dispose();
                fSock = null;
            }

            if (fAsync != null) fAsync = null;
        }

        /* Get Methods */

        internal Socket GetSocket()
        {
            return fSock;
        }
        internal AsyncCallback GetSendAsync()
        {
            return fAsyncSend;
        }
        internal AsyncCallback GetRecvAsync()
        {
            return fAsync;
        }
        internal Client GetClient()
        {
            return Client;
        }
    }
}
