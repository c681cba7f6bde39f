using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FrontHost;
using LiqpayBackend;
using LiqpayQRCodesPlugin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiqpayQRCodesPlugin.Tests
{
    // Starts the plug-in in the host stand-in, as FrontHost does, and keeps what the host prints.
    public sealed class Front : IDisposable
    {
        public const string ApiPrefix = "http://127.0.0.1:18089/api/";

        public const string NatsUrl = "nats://liqpayqr-local@127.0.0.1:4222";

        // The settings that FrontHost's App.config gives; the test host reads no App.config.
        static Front()
        {
            Settings.Default["NATS_SERVER_URL"] = NatsUrl;
            Settings.Default["LIQPAYQR_API_URL"] = ApiPrefix.TrimEnd('/');
            StartNatsServer();
        }

        // Starts nats-server unless one listens; a shell ends it with the test process.
        private static void StartNatsServer()
        {
            if (NatsListens())
                return;
            // The shell starts nats-server in the background with /usr/sbin added to PATH. It then
            // checks every second, with kill -0, that the test process is alive. When the process
            // is gone it kills the server through $!, its process id. This needs /bin/sh.
            Process.Start(new ProcessStartInfo("/bin/sh", "-c \"PATH=$PATH:/usr/sbin; nats-server -a 127.0.0.1 -p 4222 --auth liqpayqr-local & " +
                $"while kill -0 {Process.GetCurrentProcess().Id} 2>/dev/null; do sleep 1; done; kill $!\"") { UseShellExecute = false });
            // This waits up to about 10 s and goes on even if the server never comes up. Later
            // NATS waits then time out.
            for (int i = 0; i < 100 && !NatsListens(); i++)
                Thread.Sleep(100);
        }

        private static bool NatsListens()
        {
            try
            {
                // A completed TCP connect is the only test, and the connection is closed at once.
                using (new TcpClient("127.0.0.1", 4222))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public Front(Action<Restaurant> change = null)
        {
            Restaurant = Restaurant.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json"));
            // Each plug-in gets its own NATS topic.
            Restaurant.TerminalsGroup.Id = Guid.NewGuid();
            // The change runs before Host.Start, so the host and the plug-in see the altered data
            // from their first read.
            change?.Invoke(Restaurant);
            Host = new Host(Restaurant, Log);
            Host.Start();
        }

        public Restaurant Restaurant { get; }
        public Host Host { get; }
        public Output Log { get; } = new Output();
        public LiqpayQRCodesPlugin Plugin => (LiqpayQRCodesPlugin)Host.Plugin;

        // Runs a host command and answers the lines it printed, log lines left out.
        public string[] Run(string command)
        {
            int from = Log.Lines.Length;
            Host.Execute(command);
            // Only lines written during this command are kept, and lines starting with the three
            // log prefixes are dropped.
            return Log.Lines.Skip(from).Where(l => !l.StartsWith("INFO  ") && !l.StartsWith("WARN  ") && !l.StartsWith("ERROR ")).ToArray();
        }

        public static Backend StartBackend(Output output)
        {
            var backend = new Backend(ApiPrefix, "YOUR_API_TOKEN", NatsUrl, output);
            backend.Start();
            return backend;
        }

        // Presses the pairing button until the configuration with the code has arrived.
        public string WaitForCode()
        {
            // Each try presses button 1, and the increment sleeps 100 ms between tries, so the
            // wait is about 10 s in all. Single throws if a press prints anything but one line.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                var match = Regex.Match(Run("press 1").Single(), @"Код сполучення: (\d{6})$");
                if (match.Success)
                    return match.Groups[1].Value;
            }
            throw new TimeoutException("No pairing code");
        }

        public void Dispose()
        {
            // Disposal sends the host its quit command, which is also how PluginTests unloads the
            // plug-in.
            Host.Execute("quit");
        }
    }

    // Keeps the lines written to it, from any thread.
    public sealed class Output : TextWriter
    {
        private readonly List<string> lines = new List<string>();
        private readonly StringBuilder line = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// Only Write(char) is overridden, and TextWriter sends its other Write overloads through
        /// it, so every path is locked. Text is held until '\n', so a last line with no newline
        /// never appears in Lines. A trailing '\r' is trimmed, so CRLF output gives the same lines.
        /// </summary>
        public override void Write(char value)
        {
            lock (lines)
            {
                if (value == '\n')
                {
                    lines.Add(line.ToString().TrimEnd('\r'));
                    line.Clear();
                }
                else
                    line.Append(value);
            }
        }

        public string[] Lines
        {
            // This returns a copy, so callers can enumerate it while other threads keep writing.
            get { lock (lines) return lines.ToArray(); }
        }

        /// <summary>
        /// This polls every 100 ms and returns the first match among all lines ever written,
        /// including ones written before the call. It throws TimeoutException after the given
        /// seconds.
        /// </summary>
        public string WaitFor(Func<string, bool> match, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            do
            {
                var found = Lines.FirstOrDefault(match);
                if (found != null)
                    return found;
                Thread.Sleep(100);
            } while (DateTime.Now < deadline);
            throw new TimeoutException("Not printed in " + seconds + " s");
        }
    }
}
