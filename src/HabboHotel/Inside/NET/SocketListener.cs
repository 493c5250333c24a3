using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using DuckEmulator.Security;
using System.IO;
using System.Linq;

namespace DuckEmulator.HabboHotel.Inside.NET
{
    /// <summary>
    /// Accepts TCP connections and hands them to the SocketFactory. It rejects a blocked address,
    /// or one with 10 or more connections since the last CleanDDossers.
    /// </summary>
    class SocketListener
    {
        /// <summary>
        /// Object (fSocket)
        /// Contains the Connection with the Host and with the specified ports.
        /// </summary>
        private Socket fSocket;
       
        //AsyncCallback
        private AsyncCallback fAsync;

        //Object (fState)
        private object fState = new object();

        //Clas (SocketFactory)
        private SocketFactory fFactory = new SocketFactory();

        //List of temporarly banned IpAddresses
        private SecurityList<string> fBlockedIps;
        private SecurityList<string> fDossLocker;

        internal bool IsAlive
        {
            get
            {
                return GetServer() != null;
            }
        }

        internal SocketListener()
        {
            //Set AsyncCallback Delegate
            fAsync = new AsyncCallback(Invoke);

            //Initialize a new Socket Class with IPv4 Adresses using the TCP Protocol
            fSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // On a bind failure the constructor returns here, so no accept is started and both IP
            // lists stay null.
            try
            {
                //Bind the Socket to our IPv4
                GetServer().Bind(new IPEndPoint(IPAddress.Parse(DuckEnvironment.ConfigManager.KeyVals["socket.ip"]), int.Parse(DuckEnvironment.ConfigManager.KeyVals["socket.port"])));
            }
            catch (Exception e)
            {
                DuckEnvironment.WriteLine("ERROR: " + e.Message, ConsoleColor.Red);
                return;
            }
            //Listening...
            DuckEnvironment.WriteLine("SocketListener listening on: " + GetServer().LocalEndPoint, ConsoleColor.Yellow);
            GetServer().Listen(int.Parse(DuckEnvironment.ConfigManager.KeyVals["socket.backlog"]));
            // The state object passed to BeginAccept is kept. Invoke handles only callbacks that
            // carry it.
            fState = GetServer().BeginAccept(GetAsync(), fState).AsyncState;

            fDossLocker = new SecurityList<string>();
            fBlockedIps = new SecurityList<string>();
            if (System.IO.File.Exists("blocked_ips.txt"))
            {
                foreach (string Ip in File.ReadAllLines("blocked_ips.txt"))
                {
                    if (Ip == null)
                        continue;

                    if (Ip.Length <= 0)
                        continue;

                    // Lines without a dot are skipped, so only IPv4-style entries load.
                    if (!Ip.Contains('.'))
                        continue;

                    fBlockedIps.Add(Ip);
                }

                DuckEnvironment.WriteLine("Loaded " + fBlockedIps.Count + " blocked IPs.", ConsoleColor.Yellow);
            }
            else
            {
                // Creates an empty file, because blocks are only appended when the file already
                // exists.
                System.IO.File.Create("blocked_ips.txt").Dispose();
            }
        }

        /// <summary>
        /// Invoked when async operation is finished, starts the HandleSocket method of the socket factory and resets the listener state.
        /// </summary>
        /// <param name="Result">The result from BeginAccept().</param>
        private void Invoke(IAsyncResult Result)
        {
            // A callback whose state is not the current fState is dropped without re-arming.
            if (!IsAlive || !Result.AsyncState.Equals(fState))
                return;
            Socket aSocket = null;
            bool Accepted = false;

            try
            {
                aSocket = GetServer().EndAccept(Result);
                // A connection is accepted only when ScopePriority counts no failures. Any
                // exception leaves it rejected and closed.
                Accepted = ScopePriority(aSocket) == 0;
            }
            catch { }

            if (Accepted)
            {
                GetFactory().HandleSocket(aSocket);
            }
            else
            {
                if (aSocket != null)
                    aSocket.Close();
                aSocket = null;
            }

            // Accepting is re-armed after every handled callback, accepted or not.
            fState = GetServer().BeginAccept(GetAsync(), fState).AsyncState;
        }

        /// <summary>
        /// A blocked address or a flood adds 1, and any nonzero result
        /// rejects. The address is the RemoteEndPoint text before the first ':'.
        /// </summary>
        protected virtual ushort ScopePriority(Socket mSock)
        {
            ushort Priority = 0;

            //Check if IP is Banned
            if (fBlockedIps.Contains(mSock.RemoteEndPoint.ToString().Split(':')[0]))
                Priority++;

            //Add it to the DossLocker List
            fDossLocker.Add(mSock.RemoteEndPoint.ToString().Split(':')[0]);

            //Count Connections;
            int i = 0;
            // The current connection has just been added, so the tenth one from an address since
            // the last clean makes i equal 10.
            foreach (string Ip in fDossLocker)
            {
                if (Ip.ToLower() == mSock.RemoteEndPoint.ToString().Split(':')[0].ToLower())
                {
                    i++;
                }
            }

            if (i >= 10)
            {
                // A flooding address is added to the list and appended to blocked_ips.txt only
                // once, so the block survives a restart.
                if (!fBlockedIps.Contains(mSock.RemoteEndPoint.ToString().Split(':')[0]))
                {
                    fBlockedIps.Add(mSock.RemoteEndPoint.ToString().Split(':')[0]);

                    if (System.IO.File.Exists("blocked_ips.txt"))
                    {
                        using (StreamWriter Writer = new StreamWriter("blocked_ips.txt", true))
                        {
                            Writer.WriteLine(mSock.RemoteEndPoint.ToString().Split(':')[0]);
                            Writer.Dispose();
                        }
                    }
                }

                Priority++;
            }

            return Priority;
        }

        /// <summary>
        /// Cleans the DossLocker
        /// </summary>
        internal void CleanDDossers()
        {
            // Replacing the list restarts every count from zero. Addresses already blocked stay
            // blocked.
            fDossLocker = new SecurityList<string>();
        }

        /// <summary>
        /// Closes the server socket and disposes the socket factory.
        /// </summary>
        internal void Dispose()
        {
            // Drops the state first, so the accept that closing ends is not started again, then
            // closes the listener, drops the callback and disposes every pooled connection.
            if (fState != null)
            {
                fState = null;
            }
            if (GetServer() != null)
            {
                GetServer().Close();
                GetServer().Dispose();
            }
            if (fAsync != null)
            {
                fAsync = null;
            }
            if (GetFactory() != null)
            {
                GetFactory().Dispose();
                fFactory = null;
            }

            DuckEnvironment.WriteLine("Disposed SocketListener Succesfully!");
        }

        /// <summary>
        /// Returns the server instance (fSocket).
        /// </summary>
        /// <returns>A Socket instance.</returns>
        internal Socket GetServer()
        {
            return fSocket;
        }

        /// <summary>
        /// Returns the connection factory instance.
        /// </summary>
        /// <returns>A SocketFactory instance.</returns>
        internal SocketFactory GetFactory()
        {
            return fFactory;
        }

        /// <summary>
        /// Returns the AsyncCallback.
        /// </summary>
        /// <returns>The AsyncCallback.</returns>
        internal AsyncCallback GetAsync()
        {
            return fAsync;
        }
    }
}
