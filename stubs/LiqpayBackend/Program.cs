// Stand-in for the QR-payments backend: a console that serves the plug-in's HTTP API and reads typed commands.
using System;

namespace LiqpayBackend
{
    public static class Program
    {
        // Arguments: [prefix, default http://127.0.0.1:8089/api/] [API token, default the plug-in's]
        // [NATS server, default nats://liqpayqr-local@127.0.0.1:4222].
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8089/api/";
            string token = args.Length > 1 ? args[1] : "YOUR_API_TOKEN";
            string nats = args.Length > 2 ? args[2] : "nats://liqpayqr-local@127.0.0.1:4222";
            using (var backend = new Backend(prefix, token, nats, Console.Out))
            {
                backend.Start();
                Console.WriteLine($"Serving {prefix}. Commands: peer CODE, bills TABLE_ID, pay BILL_ID, split BILL_ID ITEM_ID:CNT [ITEM_ID:CNT ...], quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    backend.Execute(line);
            }
        }
    }
}
