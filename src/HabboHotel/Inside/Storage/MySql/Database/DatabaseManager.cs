/*
 * Builds one pooled MySQL connection string from the server details and pool limits, checks it
 * once by opening a connection, and gives each caller a QueryAdapter on a freshly opened
 * connection. setServerDetails has to run before init and getQueryreactor, because both read
 * ConnectionString. destroy clears the library's pools.
 */
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using MySql.Data.MySqlClient;

namespace DuckEmulator.HabboHotel.Inside.Storage.MySql.Database
{
    /// <summary>
    /// Hands out adapters on connections from MySql.Data's own pool, sized by sql.maxpool.
    /// </summary>
    class DatabaseManager
    {
        private readonly uint MaxPool;
        private readonly int Clients;
        private string ConnectionString;

        internal DatabaseManager(uint MaxPool, int Clients)
        {
            this.MaxPool = MaxPool;
            this.Clients = Clients;
        }

        internal void setServerDetails(string Host, uint Port, string Username, string Password, string Database)
        {
            // The minimum pool is the client count capped at MaxPool and floored at 0: Clients 10
            // with MaxPool 5 gives 5, and Clients -3 gives 0.
            ConnectionString = new MySqlConnectionStringBuilder
            {
                Server = Host,
                Port = Port,
                UserID = Username,
                Password = Password,
                Database = Database,
                Pooling = true,
                MinimumPoolSize = (uint)System.Math.Max(0, System.Math.Min(Clients, (int)MaxPool)),
                MaximumPoolSize = MaxPool,
                SslMode = MySqlSslMode.Disabled,
                AllowPublicKeyRetrieval = true,
                CharacterSet = "utf8mb4"
            }.ConnectionString;
        }

        /// <summary>
        /// Opens and closes one connection as a probe; only a MySqlException becomes false, and any
        /// other exception reaches the caller.
        /// </summary>
        internal bool init()
        {
            try
            {
                using (MySqlConnection Connection = new MySqlConnection(ConnectionString))
                {
                    Connection.Open();
                }
                return true;
            }
            catch (MySqlException)
            {
                return false;
            }
        }

        /// <summary>
        /// The caller owns the returned adapter and has to dispose it to close this connection.
        /// </summary>
        internal IQueryAdapter getQueryreactor()
        {
            MySqlConnection Connection = new MySqlConnection(ConnectionString);
            Connection.Open();
            return new QueryAdapter(Connection);
        }

        internal void destroy()
        {
            MySqlConnection.ClearAllPools();
        }
    }
}
