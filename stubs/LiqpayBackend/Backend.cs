// Stand-in for the QR-payments backend, which can't be had here: it pairs venues by a 6-digit code
// and keeps the data they sync, over the HTTP API that the plug-in calls, and sends the peered
// venue's plug-in its bill requests over NATS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using NATS.Client;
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
        private readonly string natsUrl;
        private IConnection nats;

        public Backend(string prefix, string token, string natsUrl, TextWriter output)
        {
            listener.Prefixes.Add(prefix);
            this.token = token;
            this.natsUrl = natsUrl;
            this.output = TextWriter.Synchronized(output);
        }

        private class Venue
        {
            public string Ocid;
            public string Code;
            public bool Peered;
            public int CompanyId;
            public JObject Data;
            public DateTime PeeredAt;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            var options = ConnectionFactory.GetDefaultOptions();
            options.Url = natsUrl;
            nats = new ConnectionFactory().CreateConnection(options);
            // What the plug-in answers: {type, data}, data being a JSON text.
            nats.SubscribeAsync("syrve.liqpayqr.response-queue", (sender, args) =>
            {
                var message = JObject.Parse(Encoding.UTF8.GetString(args.Message.Data));
                Print("Response: " + JObject.Parse((string)message["data"]).ToString(Formatting.None));
            });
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
                        code = Digits(6);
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
                        venue.PeeredAt = DateTime.Now;
                        Print($"Venue {venue.Ocid} peered");
                    }
                    break;
                case "bills" when words.Length == 2:
                    Send(company => new JObject
                    {
                        ["action"] = "get_bills",
                        ["table_id"] = words[1],
                        ["company_id"] = company,
                        ["req_id"] = Guid.NewGuid().ToString()
                    });
                    break;
                case "pay" when words.Length == 2:
                    Send(company => new JObject
                    {
                        ["action"] = "pay_bills",
                        ["bill_id"] = words[1],
                        ["acquirer_bank"] = "PrivatBank",
                        ["terminal"] = "S1" + Digits(6),
                        ["card_mask"] = "4149****" + Digits(4),
                        ["card_type"] = random.Next(2) == 0 ? "visa" : "mastercard",
                        ["auth_code"] = Digits(6),
                        ["rrn"] = Digits(12)
                    });
                    break;
                case "split" when words.Length > 2:
                    Send(company => new JObject
                    {
                        ["action"] = "split_bills",
                        ["bill_id"] = words[1],
                        ["items_to_split"] = new JArray(words.Skip(2).Select(w => w.Split(':')).Select(w =>
                            new JObject { ["item_id"] = w[0], ["cnt"] = int.Parse(w[1]) })),
                        ["req_id"] = Guid.NewGuid().ToString(),
                        ["id_company_in_pos"] = company
                    });
                    break;
                default:
                    Print("Commands: peer CODE, bills TABLE_ID, pay BILL_ID, split BILL_ID ITEM_ID:CNT [ITEM_ID:CNT ...], quit");
                    break;
            }
        }

        // Publishes a request to the topic of the venue peered last.
        private void Send(Func<string, JObject> request)
        {
            Venue venue;
            lock (venues)
                venue = venues.Where(v => v.Peered).OrderBy(v => v.PeeredAt).LastOrDefault();
            if (venue == null)
            {
                Print("No venue is peered");
                return;
            }
            var message = request(venue.CompanyId.ToString()).ToString(Formatting.None);
            nats.Publish("syrve.liqpayqr." + venue.Ocid, Encoding.UTF8.GetBytes(message));
            Print("Sent: " + message);
        }

        private string Digits(int count)
        {
            lock (random)
                return string.Concat(Enumerable.Range(0, count).Select(_ => random.Next(10)));
        }

        private void Print(string text) => output.WriteLine(text);

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
            nats?.Dispose();
        }
    }
}
