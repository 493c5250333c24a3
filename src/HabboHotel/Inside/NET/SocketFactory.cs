using System;
using System.Diagnostics;
using System.Net.Sockets;
using DuckEmulator.Security;
using System.Linq;

namespace DuckEmulator.HabboHotel.Inside.NET
{
    /// <summary>
    /// Tracks accepted connections by pool id. Ids come from a counter that starts at 0.
    /// </summary>
    class SocketFactory
    {
        /// <summary>
        /// The active connections, keyed by their pool id.
        /// </summary>
        private SecurityDictionary<uint, SocketConnection> Sockets;

        private uint Pointer = 0U;

        internal SocketFactory()
        {
            Sockets = new SecurityDictionary<uint, SocketConnection>();
        }


        /// <summary>
        /// Validates if a socket should be connected, based on its protocols.
        /// </summary>
        /// <param name="Sock">The socket to evaluate.</param>
        private bool CheckConnection(Socket Sock)
        {
            if (Sock == null)
                return false;

            if (Sock.Connected && Sock.ProtocolType == ProtocolType.Tcp && Sock.SocketType == SocketType.Stream)
            {
                return true;
            }
            return true;
        }

        /// <summary>
        /// Gets a socket connection by its pool id.
        /// </summary>
        /// <param name="Id">The id in the socket pool.</param>
        /// <returns>The connection associated with this id.</returns>
        internal SocketConnection GetConnection(uint Id)
        {
            try
            {
                return Sockets[Id];
            }
            catch { return null; }
        }

        /// <summary>
        /// Handles an incoming connection and checks if it is valid.
        /// </summary>
        /// <param name="Sock">The socket to evaluate.</param>
        internal void HandleSocket(Socket Sock)
        {
            if (Sock == null || !CheckConnection(Sock))
            {
                return;
            }
            // Every accepted connection takes the next id. The uint counter wraps to 0 after
            // 4294967295.
            uint Id = Pointer++;
            DuckEnvironment.WriteLine("Accepted Connection: " + Sock.RemoteEndPoint, ConsoleColor.DarkGreen);
            Sockets.Add(Id, new SocketConnection(Id, Sock));
            Sockets[Id].Start();
        }

        /// <summary>
        /// Disposes a socket based on its pool id.
        /// </summary>
        /// <param name="Id">The id in the socket pool.</param>
        internal void DisposeSocket(uint Id)
        {
            DisposeSocket(Id, true);
        }

        /// <summary>
        /// The entry leaves the pool before disposal. With Dispose false it is removed without
        /// disposing the connection.
        /// </summary>
        internal void DisposeSocket(uint Id, bool Dispose)
        {
            if (GetConnection(Id) == null)
                return;
            SocketConnection Connection = GetConnection(Id);
            Sockets.Remove(Id);

            if (Connection != null && Connection.GetSocket() != null)
            {
                DuckEnvironment.WriteLine("Disposed Connection: " + Connection.GetSocket().RemoteEndPoint, ConsoleColor.DarkGreen);
            }

            if (Dispose && Connection != null)
            {
                Connection.Dispose();
            }

            Connection = null;
        }

        /// <summary>
        /// Clears the socket dictionary.
        /// </summary>
        internal void Dispose()
        {
            if (Sockets != null)
            {
                // Keys are copied first, because DisposeSocket removes entries while the loop
                // runs.
                Sockets.Keys.ToList().ForEach(DisposeSocket);
                Sockets = null;
            }
        }
    }
}
