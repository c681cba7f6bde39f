// Stand-in for the POS front host: a console that loads the plug-in and reads typed commands.
using System;
using System.IO;

namespace FrontHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json");
            var host = new Host(Restaurant.Load(path), Console.Out);
            host.Start();
            Console.WriteLine("Commands: menu, press N, orders, quit");
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            // At the end of input the plug-in is not unloaded, and its NATS thread goes on.
            Environment.Exit(0);
        }
    }
}
