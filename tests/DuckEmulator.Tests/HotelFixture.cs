using System;
using System.Collections.Generic;
using System.IO;
using DuckEmulator.HabboHotel.Inside.NET;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database;
using DuckEmulator.HabboHotel.Outside.Achievements;
using DuckEmulator.HabboHotel.Outside.Catalogue;
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Items;
using DuckEmulator.HabboHotel.Outside.Misc;
using DuckEmulator.HabboHotel.Outside.Navigator;
using DuckEmulator.HabboHotel.Outside.Quests;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Outside.Rooms.Trade;
using MySql.Data.MySqlClient;
using Xunit;

namespace DuckEmulator.Tests
{
    /// <summary>
    /// Every test class in the "Hotel" collection shares one HotelFixture, and xUnit runs the
    /// classes of one collection one after another.
    /// </summary>
    [CollectionDefinition("Hotel")]
    public class HotelCollection : ICollectionFixture<HotelFixture>
    {
    }

    /// <summary>
    /// Builds what the last branch of DuckEnvironment.Start builds, in the same order, against
    /// the test database (the configured one with "_test" added), freshly loaded from the
    /// shipped schema and data. The licence check itself stays in force: this never runs Start.
    /// </summary>
    public class HotelFixture : IDisposable
    {
        /// <summary>
        /// This is the live configuration dictionary, so every write here changes what the hotel
        /// code reads. Dispose puts back the values changed in the constructor.
        /// </summary>
        internal static Dictionary<string, string> Settings => DuckEnvironment.ConfigManager.KeyVals;

        private readonly string Database, SocketPort, RemotePort;

        public HotelFixture() : this(0)
        {
        }

        /// <param name="PortShift">Moves the client and admin ports, for a second environment in
        /// the same run (the admin socket is never closed, so its port stays taken).</param>
        protected HotelFixture(int PortShift)
        {
            // The unshifted values are kept so that Dispose can restore them.
            SocketPort = Settings["socket.port"];
            RemotePort = Settings["remote.port"];
            Settings["socket.port"] = (int.Parse(SocketPort) + PortShift).ToString();
            Settings["remote.port"] = (int.Parse(RemotePort) + PortShift).ToString();
            Database = Settings["sql.database"];
            // This must be set before LoadDatabase and NewDatabaseManager, which both read
            // sql.database. The "_test" database must already exist, because the connection string
            // names it.
            Settings["sql.database"] = Database + "_test";
            // File.Delete does nothing when the file is missing. Without this, a list left by an
            // earlier run would carry over into this one.
            File.Delete("blocked_ips.txt");
            // Schema and data are loaded before any manager is built, so the managers read the
            // fresh rows.
            LoadDatabase();

            DuckEnvironment.SocketListener = new SocketListener();
            DuckEnvironment.RemoteSocket = new RemoteSocket();
            DuckEnvironment.DatabaseManager = NewDatabaseManager(Settings["sql.password"]);
            // init reports failure as false; the assert stops the fixture here instead of failing
            // later inside a manager.
            Assert.True(DuckEnvironment.DatabaseManager.init());

            DuckEnvironment.ItemManager = new ItemManager();
            DuckEnvironment.AchievementManager = new AchievementManager();
            DuckEnvironment.ClientManager = new ClientManager();
            DuckEnvironment.CatalogueManager = new CatalogueManager();
            DuckEnvironment.RoomManager = new RoomManager();
            DuckEnvironment.NavigatorManager = new NavigatorManager();
            DuckEnvironment.PixelManager = new PixelManager();
            DuckEnvironment.Global = new Global();
            DuckEnvironment.TradeManager = new TradeManager();
            DuckEnvironment.QuestManager = new QuestManager();
            // Set last, after every manager exists.
            DuckEnvironment.Started = true;
        }

        internal static DatabaseManager NewDatabaseManager(string Password)
        {
            DatabaseManager Manager = new DatabaseManager(uint.Parse(Settings["sql.maxpool"]), int.Parse(Settings["sql.clients"]));
            // The password is a parameter so that DatabaseTests can pass a wrong one. Everything
            // else, including the "_test" database name, comes from Settings.
            Manager.setServerDetails(Settings["sql.host"], uint.Parse(Settings["sql.port"]), Settings["sql.username"], Password, Settings["sql.database"]);
            return Manager;
        }

        private static void LoadDatabase()
        {
            // With SSL disabled, AllowPublicKeyRetrieval lets the client fetch the server's RSA
            // key for password authentication.
            MySqlConnectionStringBuilder Builder = new MySqlConnectionStringBuilder
            {
                Server = Settings["sql.host"],
                Port = uint.Parse(Settings["sql.port"]),
                UserID = Settings["sql.username"],
                Password = Settings["sql.password"],
                Database = Settings["sql.database"],
                SslMode = MySqlSslMode.Disabled,
                AllowPublicKeyRetrieval = true
            };

            using (MySqlConnection Connection = new MySqlConnection(Builder.ConnectionString))
            {
                Connection.Open();
                // schema.sql runs before data.sql because the data needs the tables. Both files
                // are read relative to the working directory.
                new MySqlScript(Connection, File.ReadAllText("schema.sql")).Execute();
                new MySqlScript(Connection, File.ReadAllText("data.sql")).Execute();
            }
        }

        /// <summary>
        /// Runs a query on the test database for a test's own setup or check.
        /// </summary>
        internal static object Scalar(string Query, params object[] Values)
        {
            using (var Adapter = DuckEnvironment.GetAdapter())
            {
                Adapter.setQuery(Query);
                // Values are bound in order as p0, p1, …, so the query must refer to them as @p0,
                // @p1, ….
                for (int i = 0; i < Values.Length; i++)
                    Adapter.addParameter("p" + i, Values[i]);
                var Row = Adapter.getRow();
                // Returns null when there is no row; otherwise the first column of the first row.
                return Row == null ? null : Row[0];
            }
        }

        internal static void Execute(string Query, params object[] Values)
        {
            using (var Adapter = DuckEnvironment.GetAdapter())
            {
                Adapter.setQuery(Query);
                for (int i = 0; i < Values.Length; i++)
                    Adapter.addParameter("p" + i, Values[i]);
                Adapter.runQuery();
            }
        }

        public void Dispose()
        {
            // The environment is torn down before the settings are restored.
            DuckEnvironment.Dispose();
            DuckEnvironment.NavigatorManager = null;
            DuckEnvironment.ItemManager = null;
            // Restored so that a later fixture, such as one built with a PortShift, starts from
            // the configured values.
            Settings["sql.database"] = Database;
            Settings["socket.port"] = SocketPort;
            Settings["remote.port"] = RemotePort;
        }
    }
}
