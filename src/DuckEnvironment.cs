/*
 * Holds the server's shared managers in static fields and controls their start-up and shutdown.
 * Start prints a banner and checks the licence state. Only when that state passes does it create
 * the networking objects, connect the database from config values and then build the game
 * managers, setting Started at the end. Dispose acts only after such a full start: it disposes or
 * drops each manager and clears Started. Other code reaches the managers through these fields and
 * GetAdapter, so they are null before Start finishes and after Dispose. Small helpers cover
 * timestamped console output, control-character scrubbing, hex decoding and a stats report.
 */
using System;
using System.Data;
using System.Threading;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;

using MySql.Data;
using MySql.Data.MySqlClient;

using DuckEmulator.Security;

using DuckEmulator.HabboHotel.Inside.Core;
using DuckEmulator.HabboHotel.Inside.NET;
using DuckEmulator.HabboHotel.Inside.Storage;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Inside.Licence;
using DuckEmulator.HabboHotel.Outside.Catalogue;
using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Outside.Items;
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Quests;
using DuckEmulator.HabboHotel.Outside.Achievements;
using DuckEmulator.HabboHotel.Outside.Messages;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Navigator;
using DuckEmulator.HabboHotel.Outside.Misc;
using DuckEmulator.HabboHotel.Outside.Rooms.Trade;

namespace DuckEmulator
{
    internal sealed class DuckEnvironment
    {

        /// <summary>
        /// Packetversion, SHOULD BE THE SAME WITH THE CLIENT!
        /// </summary>
        internal static int PacketNumber = 3;

        /// <summary>
        /// Writes all packets to the console.
        /// </summary>
        internal static bool SHOW_PACKETS = true;

        /// <summary>
        /// Is the emulator already started some TIME?
        /// </summary>
        internal static bool Started = false;

        /// <summary>
        /// The Configuration Manager
        /// </summary>
        internal static ConfigManager ConfigManager = new ConfigManager();

        /// <summary>
        /// The SocketListener
        /// </summary>
        internal static SocketListener SocketListener;
        
        /// <summary>
        /// The RemoteSocket
        /// </summary>
        internal static RemoteSocket RemoteSocket;

        /// <summary>
        /// The DatabaseManager
        /// </summary>
        internal static DatabaseManager DatabaseManager;

        /// <summary>
        /// The AchievementManager
        /// </summary>
        internal static AchievementManager AchievementManager;

        /// <summary>
        /// The ClientManager
        /// </summary>
        internal static ClientManager ClientManager;

        /// <summary>
        /// The CatalogueManager
        /// </summary>
        internal static CatalogueManager CatalogueManager;

        /// <summary>
        /// The NavigatorManager
        /// </summary>
        internal static NavigatorManager NavigatorManager;

        /// <summary>
        /// RoomManager
        /// </summary>
        internal static RoomManager RoomManager;

        /// <summary>
        /// The ItemManager
        /// </summary>
        internal static ItemManager ItemManager;

        /// <summary>
        /// The PixelManager
        /// </summary>
        internal static PixelManager PixelManager;

        /// <summary>
        /// The Global
        /// </summary>
        internal static Global Global;

        /// <summary>
        /// TradeManager
        /// </summary>
        internal static TradeManager TradeManager;

        /// <summary>
        /// QuestManager
        /// </summary>
        internal static QuestManager QuestManager;

        /// <summary>
        /// The "SecurityRandom"
        /// </summary>
        internal static SecurityRandom SecurityRandom = new SecurityRandom();

        /// <summary>
        /// The time when the environment began starting.
        /// </summary>
        internal static DateTime StartedBuild = DateTime.Now;

        /// <summary>
        /// The Licence Manager
        /// </summary>
        internal static LicenceManager LicenceManager;

        /// <summary>
        /// The State of the Licence.
        /// </summary>
        internal static LicenceState LicenceState = LicenceState.NotFound;
        
        /// <summary>
        /// Starts the environment.
        /// </summary>
        internal static void Start()
        {
            // LicenceState is read right after this construction and the half-second pause, and
            // nothing else in Start assigns it, so its value at this point decides which branch
            // runs.
            LicenceManager = new LicenceManager();
            Thread.Sleep(500);

            Console.Clear();
            Console.WriteLine("");
            Console.WriteLine("     ______            _    _____                _             _");
            Console.WriteLine("     |  _  \\          | |  |  ___|              | |           | |");
            Console.WriteLine("     | | | |_   _  ___| | _| |__ _ __ ___   __ _| |_   _  __ _| |_ ___  _ __");
            Console.WriteLine("     | | | | | | |/ __| |/ /  __| '_ ` _ \\ / _` | | | | |/ _` | __/ _ \\| '__|");
            Console.WriteLine("     | |/ /| |_| | (__|   <| |__| | | | | | (_| | | |_| | (_| | || (_) | |");
            Console.WriteLine("     |___/  \\__,_|\\___|_|\\_\\____/_| |_| |_|\\__,_|_|\\__,_|\\__,_|\\__\\___/|_|");
            Console.WriteLine("");
            Console.WriteLine("     ---------------------------------------------------------------------");
            // The colour set here stays in effect for the next lines until a WriteLine overload
            // with a colour resets the console to Gray.
            Console.ForegroundColor = ConsoleColor.DarkCyan;
            // The label reads Invalid only for NotFound and InUse; any other state prints
            // Accepted.
            Console.WriteLine("             Duck Emulator R63 Pack " + PacketNumber + "  | Licence State: " + (LicenceState == LicenceState.NotFound || LicenceState == LicenceState.InUse ? "Invalid" : "Accepted"));
            Console.WriteLine(" ");

            // Only the final else branch starts anything. The three failure branches just log in
            // red and set the window title, leaving every manager null and Started false.
            if (LicenceState == LicenceState.NotFound)
            {
                WriteLine("Your Licence it not Accepted, maby its Outdated or not right typed.", ConsoleColor.Red);
                Console.Title = "DuckEmulator - Invalid Licence.";
            }
            else if (LicenceState == LicenceState.InUse)
            {
                WriteLine("Your Licence it not Accepted, its already in use.", ConsoleColor.Red);
                Console.Title = "DuckEmulator - Licence in use.";
            }
            else if (LicenceState == LicenceState.ServerDead)
            {
                WriteLine("Your Licence could not be verified, because the server is dead.", ConsoleColor.Red);
                Console.Title = "DuckEmulator - Server dead.";
            }
            else
            {
                // Init NET
                DuckEnvironment.SocketListener = new SocketListener();
                // The networking objects are created before the database connect is attempted, so
                // they already exist when that connect fails.
                DuckEnvironment.RemoteSocket = new RemoteSocket();

                // Prepare Database Connection
                DuckEnvironment.DatabaseManager = new DatabaseManager(uint.Parse(DuckEnvironment.ConfigManager.KeyVals["sql.maxpool"]), int.Parse(DuckEnvironment.ConfigManager.KeyVals["sql.clients"]));
                // sql.maxpool, sql.port and sql.clients go through uint.Parse or int.Parse. A
                // non-numeric value, or a negative one for the uint keys, throws and ends Start
                // before init runs.
                DuckEnvironment.DatabaseManager.setServerDetails(DuckEnvironment.ConfigManager.KeyVals["sql.host"],
                    uint.Parse(DuckEnvironment.ConfigManager.KeyVals["sql.port"]), DuckEnvironment.ConfigManager.KeyVals["sql.username"],
                    DuckEnvironment.ConfigManager.KeyVals["sql.password"], DuckEnvironment.ConfigManager.KeyVals["sql.database"]);

                // On failure only the error is logged. No manager is built and Started stays
                // false, so a later Dispose returns at once and leaves the socket objects and
                // DatabaseManager above in place.
                if (!DuckEnvironment.DatabaseManager.init())
                {
                    WriteLine( "DatabaseManager could not connect to database: " + DuckEnvironment.ConfigManager.KeyVals["sql.database"], ConsoleColor.Red);
                }
                else
                {
                    WriteLine("DatabaseManager connected to database: " + DuckEnvironment.ConfigManager.KeyVals["sql.database"], ConsoleColor.Yellow);

                    // Init Managers
                    DuckEnvironment.ItemManager = new ItemManager();
                    // The managers are built one by one in this order, and only after init has
                    // reported a working connection.
                    DuckEnvironment.AchievementManager = new AchievementManager();
                    DuckEnvironment.ClientManager = new ClientManager();
                    DuckEnvironment.CatalogueManager = new CatalogueManager();
                    DuckEnvironment.RoomManager = new RoomManager();
                    DuckEnvironment.NavigatorManager = new NavigatorManager();
                    DuckEnvironment.PixelManager = new PixelManager();
                    DuckEnvironment.Global = new Global();
                    DuckEnvironment.TradeManager = new TradeManager();
                    DuckEnvironment.QuestManager = new QuestManager();

                    // Started becomes true only once every manager exists. Dispose checks this
                    // flag, so a partial start is never torn down.
                    if (!Started) Started = true;

                    Console.Beep();
                    // Elapsed time counts from StartedBuild, which is set when the class's static
                    // fields initialise, so it includes the licence pause. The cast truncates: 3.8
                    // seconds prints as 3 sec.
                    WriteLine("Started environment in " + (int)(DateTime.Now - StartedBuild).TotalSeconds + " sec.", ConsoleColor.White);
                }
            }
        }

        /// <summary>
        /// Cleans injections.
        /// </summary>
        /// <param name="Input">The input.</param>
        /// <returns>System.String.</returns>
        internal static string CleanInjections(string Input)
        {
            // Control characters with codes 1, 2, 3 and 9 (tab) are each replaced by a space, so
            // the length is kept. For example, "a\tb" becomes "a b". A null Input throws on the
            // first Replace.
            Input = Input.Replace(Convert.ToChar(1), ' ');
            Input = Input.Replace(Convert.ToChar(2), ' ');
            Input = Input.Replace(Convert.ToChar(3), ' ');
            Input = Input.Replace(Convert.ToChar(9), ' ');

            return Input;
        }

        /// <summary>
        /// Writes the line.
        /// </summary>
        /// <param name="Line">The line.</param>
        internal static void WriteLine(string Line)
        {
            WriteLine(Line, ConsoleColor.Gray);
        }

        /// <summary>
        /// Writes the line.
        /// </summary>
        /// <param name="Line">The line.</param>
        /// <param name="Color">The color.</param>
        internal static void WriteLine(string Line, ConsoleColor Color)
        {
            // The colour is reset to Gray afterwards, so later plain Console output is not tinted
            // by this call.
            Console.ForegroundColor = Color;
            Console.WriteLine(" [" + DateTime.Now.ToShortTimeString() + "] -> " + Line);
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Writes the line.
        /// </summary>
        /// <param name="Line">The line.</param>
        /// <param name="Into">if set to <c>true</c> [into].</param>
        internal static void WriteLine(string Line, bool Into)
        {
            // Unlike the coloured overloads, this one prints the full date and time and a
            // direction arrow: true gives "<-", false gives "->". It does not change the console
            // colour.
            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + (Into ? "<-" : "->") + " " + Line);
        }

        /// <summary>
        /// Decodes the hexidecimal.
        /// </summary>
        /// <param name="Hex">The hexidecimal.</param>
        /// <returns>The decoded hexidecimal.</returns>
        internal static string DecodeHex(Object Hex)
        {
            // The byte count is the string length halved with integer division, so an odd trailing
            // character is dropped. For "414", raw has one byte.
            byte[] raw = new byte[Hex.ToString().Length / 2];
            ASCIIEncoding encoding = new ASCIIEncoding();

            // The loop stops at Length - 1, so only complete pairs are read. For "414", only i = 0
            // runs, and "41" becomes byte 0x41.
            for (int i = 0; i < Hex.ToString().Length - 1; i += 2)
            {
                // Convert.ToByte with base 16 throws FormatException on any pair that is not a
                // valid hex digit pair.
                raw[i / 2] = Convert.ToByte(Hex.ToString().Substring(i, 2), 16);
            }

            // ASCIIEncoding turns each byte into one character, and bytes above 127 come out as
            // '?'. For example, "41" decodes to "A".
            return encoding.GetString(raw);
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        internal static void Dispose()
        {
            // When Start never reached the point where Started is set, nothing is released here,
            // including objects created before a failed database connect.
            if (!Started)
                return;

            if (LicenceManager != null)
            {
                LicenceManager.Dispose();
                LicenceManager = null;
            }

            // LicenceManager, PixelManager, ClientManager, SocketListener and RoomManager are
            // disposed in that order before the database is destroyed. Each field is nulled
            // afterwards, so a second Dispose skips it.
            if (PixelManager != null)
            {
                PixelManager.Dispose();
                PixelManager = null;
            }

            if (ClientManager != null)
            {
                ClientManager.Dispose();
                ClientManager = null; 
            }

            if (SocketListener != null)
            {
                SocketListener.Dispose();
                SocketListener = null;
            }

            if (RoomManager != null)
            {
                RoomManager.Dispose();
                RoomManager = null;
            }

            // CatalogueManager, AchievementManager, TradeManager, QuestManager and Global are only
            // dropped here, without a Dispose call.
            if (CatalogueManager != null)
            {
                CatalogueManager = null;
            }

            // The database is destroyed after the clients, socket listener and rooms have been
            // disposed.
            if (DatabaseManager != null)
            {
                DatabaseManager.destroy();
                DatabaseManager = null;
            }

            if (AchievementManager != null)
            {
                AchievementManager = null;         
            }

            if (TradeManager != null)
            {
                TradeManager = null;
            }

            if (QuestManager != null)
            {
                QuestManager = null;
            }

            if (Global != null)
            {
                Global = null;
            }

            // Clearing Started makes any further Dispose call return immediately.
            if (Started) Started = false;
        }

        /// <summary>
        /// Gets the cross-domain policy.
        /// </summary>
        /// <returns>System.String.</returns>
        internal static string GetCrossDomainPolicy()
        {
            // A fixed XML cross-domain policy that allows any domain on ports 1 to 31111. The
            // returned text ends with a NUL character.
            return "<?xml version=\"1.0\"?>\r\n<!DOCTYPE cross-domain-policy SYSTEM \"/xml/dtds/cross-domain-policy.dtd\">\r\n<cross-domain-policy>\r\n<allow-access-from domain=\"*\" to-ports=\"1-31111\" />\r\n</cross-domain-policy>\0";
        }

        /// <summary>
        /// Gets the details string.
        /// </summary>
        /// <returns>The Details String</returns>
        internal static string GetDetailsString()
        {
            StringBuilder Out = new StringBuilder();
            Out.AppendLine("DuckEmulator related stats");
            Out.AppendLine();
            Out.AppendLine(GetRunningTime(false));
            Out.AppendLine(GetRamUsage());
            // Every count here dereferences a manager field, so calling this before Start has
            // built the managers, or after Dispose, throws NullReferenceException.
            Out.AppendLine("Users alive: " + DuckEnvironment.ClientManager.Clients.Count);
            Out.AppendLine("Rooms alive: " + DuckEnvironment.RoomManager.AliveRooms.Count);
            Out.AppendLine("Catalogue pages: " + DuckEnvironment.CatalogueManager.Pages.Count);
            Out.AppendLine("Room models: " + DuckEnvironment.RoomManager.RoomModels.Count);

            Out.AppendLine("Achievements: " + DuckEnvironment.AchievementManager.Achievements.Count);
            // This is the refill interval minus the fractional minutes since the last refill. With
            // an interval of 15 and 4.5 minutes elapsed, it prints 10.5. The value goes negative
            // once the interval has passed.
            Out.AppendLine("Pixels refill in: " + (PixelManager.REFILL_MINUTES - (DateTime.Now - DuckEnvironment.PixelManager.LastUpdated).TotalMinutes) + " mins.");

            Out.AppendLine("Items: " + DuckEnvironment.ItemManager.Items.Count);
            Out.AppendLine("Public rooms: " + NavigatorManager.PublicRooms.Count);
            Out.AppendLine("Public categorys: " + NavigatorManager.PublicCats.Count);
            return Out.ToString();
        }

        /// <summary>
        /// Gets the running time.
        /// </summary>
        /// <param name="Header">if set to <c>true</c> [header].</param>
        /// <returns>The Running Time</returns>
        internal static string GetRunningTime(bool Header)
        {
            // The uptime counts from StartedBuild, the moment the class's static fields were
            // initialised, not from when Start finished.
            TimeSpan Span = DateTime.Now - StartedBuild;

            StringBuilder Out = new StringBuilder();

            Out.Append("Running for: ");
            // Days, Hours, Minutes and Seconds are the TimeSpan components, not totals. For
            // example, 90061 seconds prints "1 d, 1 h, 1 m and 1 s."
            Out.Append(Span.Days + " d, ");
            Out.Append(Span.Hours + " h, ");
            Out.Append(Span.Minutes + " m and ");
            Out.Append(Span.Seconds + " s.");

            // With Header set, the RAM line is appended on the same line after " | ".
            if (Header)
            {
                Out.Append(" | ");
                Out.Append(GetRamUsage());
            }

            return Out.ToString();
        }

        /// <summary>
        /// Gets the RAM usage.
        /// </summary>
        /// <returns>System.String.</returns>
        internal static string GetRamUsage()
        {
            // Working set in whole megabytes: 230,000,000 bytes shows as 219 MB.
            return "RAM : " + Environment.WorkingSet / 1048576 + " MB";
        }

        /// <summary>
        /// Gets the adapter.
        /// </summary>
        /// <returns>Returns an IQueryAdapter for use with the Database.</returns>
        internal static IQueryAdapter GetAdapter()
        {
            // This needs DatabaseManager to be set, which only happens inside the licence-accepted
            // branch of Start, and it must not yet have been cleared by Dispose.
            return DuckEnvironment.DatabaseManager.getQueryreactor();
        }
    }
}
