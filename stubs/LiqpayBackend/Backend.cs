// Stand-in for the QR-payments backend, which can't be had here: it pairs venues by a 6-digit code
// and keeps the data they sync, over the HTTP API that the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiqpayBackend
{
    public class Backend : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string token;
        private readonly TextWriter output;
        private readonly Random random = new Random();
        private readonly List<Venue> venues = new List<Venue>();

        public Backend(string prefix, string token, TextWriter output)
        {
            listener.Prefixes.Add(prefix);
            this.token = token;
            this.output = TextWriter.Synchronized(output);
        }

        private class Venue
        {
            public string Ocid;
            public string Code;
            public bool Peered;
            public int CompanyId;
            public JObject Data;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Print("Request failed: " + ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // {prefix}{endpoint}/{token}
            var path = context.Request.Url.AbsolutePath.TrimEnd('/').Split('/');
            string endpoint = path[path.Length - 2];
            if (path[path.Length - 1] != token)
            {
                Reply(context, 403, new { Result = false });
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = ParseForm(body);
            form.TryGetValue("ocid", out string ocid);
            switch (endpoint)
            {
                case "company-configuration":
                    var venue = VenueOf(ocid);
                    Reply(context, 200, new
                    {
                        Result = true,
                        venue.Peered,
                        venue.Code,
                        Company = new { id = venue.CompanyId, title = "Venue " + venue.CompanyId }
                    });
                    break;
                case "company-data-sync":
                    Venue peered;
                    lock (venues)
                        peered = venues.FirstOrDefault(v => v.Ocid == ocid && v.Peered);
                    if (peered == null)
                    {
                        Reply(context, 409, new { Result = false });
                        break;
                    }
                    peered.Data = JObject.Parse(form["data"]);
                    PrintData(peered);
                    Reply(context, 200, new { Result = true });
                    break;
                default:
                    Reply(context, 404, new { Result = false });
                    break;
            }
        }

        // A venue seen for the first time gets a new pairing code.
        private Venue VenueOf(string ocid)
        {
            lock (venues)
            {
                var venue = venues.FirstOrDefault(v => v.Ocid == ocid);
                if (venue == null)
                {
                    string code;
                    do
                        code = random.Next(0, 1000000).ToString("D6");
                    while (venues.Any(v => v.Code == code));
                    venue = new Venue { Ocid = ocid, Code = code, CompanyId = venues.Count + 1 };
                    venues.Add(venue);
                    Print($"New venue {ocid}: pairing code {code}");
                }
                return venue;
            }
        }

        private void PrintData(Venue venue)
        {
            var lines = new List<string> { $"Data of venue {venue.Ocid}:" };
            foreach (var hall in venue.Data["halls"])
            {
                lines.Add($"  hall {hall["name"]} ({hall["id"]})");
                foreach (var table in hall["tables"])
                    lines.Add($"    table {table["name"]}, code {table["code"]}, id {table["id"]}");
            }
            foreach (var receiver in venue.Data["receivers"])
                lines.Add($"  receiver {receiver["name"]}, okpo {receiver["okpo"]}, id {receiver["id"]}");
            foreach (var waiter in venue.Data["waiters"])
                lines.Add($"  waiter {waiter["fio"]}, phone {waiter["phone"]}");
            Print(string.Join(Environment.NewLine, lines));
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            return body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(kv => Decode(kv[0]), kv => kv.Length > 1 ? Decode(kv[1]) : "");
        }

        private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

        private static void Reply(HttpListenerContext context, int status, object answer)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // Runs one typed command.
        public void Execute(string command)
        {
            var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "peer" when words.Length == 2:
                    Venue venue;
                    lock (venues)
                        venue = venues.FirstOrDefault(v => v.Code == words[1]);
                    if (venue == null)
                        Print($"No venue has the pairing code {words[1]}");
                    else
                    {
                        venue.Peered = true;
                        Print($"Venue {venue.Ocid} peered");
                    }
                    break;
                default:
                    Print("Commands: peer CODE, quit");
                    break;
            }
        }

        private void Print(string text) => output.WriteLine(text);

        public void Dispose()
        {
            listener.Close();
        }
    }
}
