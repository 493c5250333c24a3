/*
 * Starts the server through DuckEnvironment.Start and logs any exception that escapes.
 */
using System;
using System.IO;

namespace DuckEmulator
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Registered before Start so that unhandled exceptions reach MyHandler, which appends
            // each one with a timestamp to log.errors, creating the file if it is absent, then
            // echoes it and waits for a key.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);

            try
            {
                DuckEnvironment.Start();
            }
            catch (Exception e)
            {
                DuckEnvironment.WriteLine(e.ToString(),ConsoleColor.Red);
                Console.ReadKey();
            }
            // Holds the console open until a key is pressed; after a caught error two key presses
            // are needed.
            Console.ReadKey(true);
        }

        static void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            StreamWriter SW;
            if (!File.Exists("log.errors"))
            {
                SW = new StreamWriter("log.errors");
            }
            else
            {
                SW = File.AppendText("log.errors");
            }
            SW.WriteLine(System.Environment.NewLine);
            SW.WriteLine(DateTime.Now + "=" + e.ToString());
            SW.Close();
            DuckEnvironment.WriteLine(e.ToString(), ConsoleColor.Red);
            Console.ReadKey(true);
        }
    }
}
