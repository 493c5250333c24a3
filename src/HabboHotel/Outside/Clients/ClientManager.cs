/*
 * Keeps the clients that completed login, keyed by client id, and maps usernames to user ids and
 * back. Each lookup checks the online clients first and falls back to the users table only when no
 * online habbo matches. Every scan copies the values with ToList before iterating. Dispose
 * disposes each client with false and then nulls the map, so it has to be the last call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.Security;
using MySql.Data.MySqlClient;

namespace DuckEmulator.HabboHotel.Outside.Clients
{
    class ClientManager
    {
        /// <summary>
        /// Contains all current connected clients which are authorized (login completed).
        /// </summary>
        internal SecurityDictionary<uint, Client> Clients;

        internal ClientManager()
        {
            Clients = new SecurityDictionary<uint, Client>();
        }

        /// <summary>
        /// Compares usernames case-insensitively by lowering both sides, and skips clients whose
        /// habbo is still null. Returns 0 when neither an online habbo nor a database row matches.
        /// </summary>
        internal uint GetIdByUsername(string Username)
        {
            foreach (Client Cl in Clients.Values.ToList())
            {
                if (Cl.GetHabbo() == null)
                    continue;

                if (Cl.GetHabbo().Username.ToLower() == Username.ToLower())
                {
                    return Cl.GetHabbo().Id;
                }
            }

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT id FROM users WHERE username = '" + MySqlHelper.EscapeString(Username ?? "") + "' LIMIT 1");
                try
                {
                    // The unboxing cast works only if the column comes back as a boxed uint; a
                    // missing row or any other type throws and ends in the catch, which gives 0.
                    return (uint)dbClient.getRow()["id"];
                }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Uses the same two-step lookup by id; an id with no online habbo and no row yields the
        /// text Unknown, not null.
        /// </summary>
        internal string GetUsernameById(uint Id)
        {
            foreach (Client Cl in Clients.Values.ToList())
            {
                if (Cl.GetHabbo() == null)
                    continue;

                if (Cl.GetHabbo().Id == Id)
                {
                    return Cl.GetHabbo().Username;
                }
            }

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT username FROM users WHERE id = '" + Id + "' LIMIT 1");
                try
                {
                    return (string)dbClient.getRow()["username"];
                }
                catch { return "Unknown"; }
            }
        }

        internal void AddClient(Client Client)
        {
            Clients.Add(Client.GetId(), Client);
        }

        internal void RemoveClient(uint Id)
        {
            Clients.Remove(Id);
        }

        /// <summary>
        /// Keyed by client id, not habbo id; any failure of the indexer, such as an absent key,
        /// yields null.
        /// </summary>
        internal Client GetClient(uint Id)
        {
            try
            {
                return Clients[Id];
            }
            catch { return null; }
        }

        /// <summary>
        /// Linear scan by habbo id for callers that know only the user; null when no held client
        /// carries that habbo.
        /// </summary>
        internal Client GetClientByHabboId(uint Id)
        {
            foreach (Client client in Clients.Values.ToList())
            {
                if (client != null)
                {
                    if (client.GetHabbo() != null)
                    {
                        if (client.GetHabbo().Id == Id)
                        {
                            return client;
                        }
                    }
                }
            }
            return null;
        }

        internal void Dispose()
        {
            foreach (Client client in Clients.Values.ToList())
            {
                client.Dispose(false);
            }
            Clients = null;
        }
    }
}
