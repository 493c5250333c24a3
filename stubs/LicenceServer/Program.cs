// Stand-in for the licence server, not the real one: it listens on licence.ip:licence.port from
// settings.ini and refuses every request with "0:N" (a status that is neither valid nor in use).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenceServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string Path = args.Length > 0 ? args[0] : "settings.ini";
            var Settings = File.ReadAllLines(Path).Where(Line => Line.Contains('='))
                .ToDictionary(Line => Line.Split('=')[0], Line => Line.Split('=')[1]);

            TcpListener Listener = new TcpListener(IPAddress.Parse(Settings["licence.ip"]), int.Parse(Settings["licence.port"]));
            Listener.Start();
            Console.WriteLine("Licence stand-in refusing every licence on " + Listener.LocalEndpoint);

            while (true)
            {
                using (Socket Client = Listener.AcceptSocket())
                {
                    byte[] Buffer = new byte[1024];
                    try
                    {
                        if (Client.Receive(Buffer) > 0)
                        {
                            Client.Send(Encoding.ASCII.GetBytes("0:N"));
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }
    }
}
