/*
 * Checks that starting the environment with a refused or unreachable licence leaves nothing built,
 * plus one check that a settings value keeps its equals signs. The constructor lets go of any
 * admin socket from an earlier start, so the null checks afterwards only reflect the Start call
 * made by the test. Both start tests then compare the licence state Start leaves behind and assert
 * that every component is still unset.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DuckEmulator.HabboHotel.Inside.NET;
using DuckEmulator.HabboHotel.Inside.Core;
using DuckEmulator.HabboHotel.Inside.Licence;
using Xunit;

namespace DuckEmulator.Tests
{
    /// <summary>
    /// The start as a user runs it: the licence stand-in (started by .ci/run) refuses, so nothing
    /// else is opened.
    /// </summary>
    [Collection("Start")]
    public class StartTests
    {
        public StartTests()
        {
            // The program never drops its admin socket, so one left by an earlier environment of
            // this run is let go first, once the admin connections of earlier tests have closed
            // (a closing connection still reads it).
            RemoteSocket Earlier = DuckEnvironment.RemoteSocket;
            if (Earlier != null)
                Assert.True(SpinWait.SpinUntil(() => Earlier.GetConnections().Count == 0, 3000));
            DuckEnvironment.RemoteSocket = null;
        }

        [Fact]
        public void RefusedLicenceOpensNothing()
        {
            // Seeding ServerDead means the NotFound check afterwards proves Start replaced the
            // state rather than keeping the old one.
            DuckEnvironment.LicenceState = LicenceState.ServerDead;

            DuckEnvironment.Start();

            Assert.Equal(LicenceState.NotFound, DuckEnvironment.LicenceState);
            AssertNothingBuilt();
        }

        [Fact]
        public void DeadLicenceServerOpensNothing()
        {
            // Port 0 lets the system pick a free loopback port, and stopping the listener at once
            // leaves that port with nothing listening, so the licence connection fails.
            TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
            Free.Start();
            string Port = ((IPEndPoint)Free.LocalEndpoint).Port.ToString();
            Free.Stop();
            string Configured = HotelFixture.Settings["licence.port"];
            HotelFixture.Settings["licence.port"] = Port;
            try
            {
                DuckEnvironment.Start();
            }
            finally
            {
                // Restored in finally so a throwing Start still leaves the shared settings
                // pointing at the configured licence port for later tests.
                HotelFixture.Settings["licence.port"] = Configured;
            }

            Assert.Equal(LicenceState.ServerDead, DuckEnvironment.LicenceState);
            AssertNothingBuilt();
        }

        [Fact]
        public void SettingValueKeepsItsEqualsSigns()
        {
            string Back = Directory.GetCurrentDirectory();
            // A fresh temporary directory makes the relative settings.ini written below the only
            // one read.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            try
            {
                File.WriteAllText("settings.ini", "sql.password=a=b==\n");
                // Only the first equals sign splits key from value: "sql.password=a=b==" gives the
                // value "a=b==".
                Assert.Equal("a=b==", new ConfigManager().KeyVals["sql.password"]);
            }
            finally
            {
                // Puts the working directory back even if the assertion fails, so other tests
                // resolve relative paths as before.
                Directory.SetCurrentDirectory(Back);
            }
        }

        private static void AssertNothingBuilt()
        {
            Assert.False(DuckEnvironment.Started);
            Assert.Null(DuckEnvironment.SocketListener);
            Assert.Null(DuckEnvironment.RemoteSocket);
            Assert.Null(DuckEnvironment.DatabaseManager);
            Assert.Null(DuckEnvironment.ItemManager);
            Assert.Null(DuckEnvironment.AchievementManager);
            Assert.Null(DuckEnvironment.ClientManager);
            Assert.Null(DuckEnvironment.CatalogueManager);
            Assert.Null(DuckEnvironment.RoomManager);
            Assert.Null(DuckEnvironment.NavigatorManager);
            Assert.Null(DuckEnvironment.PixelManager);
            Assert.Null(DuckEnvironment.Global);
            Assert.Null(DuckEnvironment.TradeManager);
            Assert.Null(DuckEnvironment.QuestManager);
        }
    }
}
