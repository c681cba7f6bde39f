/*
 * Keeps a company configuration fetched from a remote service and regularly uploads the venue's
 * sections, tables, receivers and employees to it. The constructor reads the host restaurant's
 * identifiers, sends one configuration request and starts two threads. One thread repeats the
 * configuration request every 5 seconds. The other waits 5 seconds, then uploads data every 20
 * seconds, but only while the last stored configuration says the company is peered. Both threads
 * stop at their next wait once Dispose sets the shared stop event. Every request carries the OCID
 * string, and each upload also replaces the plugin's receiver list.
 */
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading;
using Resto.Front.Api.Exceptions;

namespace LiqpayQRCodesPlugin
{
    public class LiqpayQRCodesHttpClient: IDisposable
    {
        public const string LIQPAYQR_API_URL = "https://admin.qrcodes-service.example/api";
        /// <summary>
        /// Appended to every request URL as its last path segment.
        /// </summary>
        public static string LIQPAYQR_API_TOKEN = "<API_TOKEN>";

        /// <summary>
        /// Both intervals are in seconds and are multiplied by 1000 for WaitOne.
        /// </summary>
        public const int LIQPAYQR_CHECK_INTERVAL = 5;
        public const int LIQPAYQR_SYNC_INTERVAL = 20;


        /// <summary>
        /// Properties without JsonProperty are matched to JSON keys by Json.NET's default
        /// case-insensitive name matching.
        /// </summary>
        public class CompanyConfigurationResponse
        {
            public bool Result { get; set; }
            public bool Peered { get; set; }
            public string Code { get; set; }
            public CompanyConfiguration Company { get; set; }
        }

        public class CompanyConfiguration
        {
            public int id { get; set; }
            public string title { get; set; }
            public long TgChatId { get; set; }
            public EventsConfiguration Events { get; set; }
        }

        public class EventsConfiguration
        {
            public ManagedEventConfiguration BeforeDeletePrintedItems { get; set; }
            public ManagedEventConfiguration BeforeDeleteOrder { get; set; }
            public UnmanagedEventConfiguration OrderStorned { get; set; }
            public UnmanagedEventConfiguration OrderBillCancelled { get; set; }
        }
        public class ManagedEventConfiguration
        {
            /// <summary>
            /// Stays true when the answer omits the key, because Json.NET keeps the initializer's
            /// value for missing properties.
            /// </summary>
            public bool Enabled { get; set; } = true;

            [JsonProperty("approve_timeout")]
            public bool ApproveTimeout { get; set; }

            [JsonProperty("write_to_journal_only")]
            public bool WriteToJournalOnly { get; set; }
        }
        public class UnmanagedEventConfiguration
        {
            public bool Enabled { get; set; } = true;

            [JsonProperty("write_to_journal_only")]
            public bool WriteToJournalOnly { get; set; }
        }

        private LiqpayQRCodesPlugin plugin;

        private string companyClientId;
        private string companyOrgId;

        private Thread threadInterval;
        private Thread threadSyncInterval;
        /// <summary>
        /// Shared by both worker threads and Dispose. Once set it stays set, so every later WaitOne
        /// returns true at once and both loops end.
        /// </summary>
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);

        public bool peered = false;
        public string peeringCode = null;

        /// <summary>
        /// Starts as an empty response whose Peered is false, so no upload happens until a
        /// configuration answer arrives.
        /// </summary>
        public CompanyConfigurationResponse companyConfiguration = new CompanyConfigurationResponse();
        /// <summary>
        /// Turns off the per-point-of-sale logging in composeCompanyDataRequest after the first
        /// upload that got an answer.
        /// </summary>
        private bool synchronizedAtLeastOnce = false;

        public LiqpayQRCodesHttpClient(LiqpayQRCodesPlugin plugin)
        {
            // Sets the protocol for the whole process, not only for this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            this.plugin = plugin;

            companyClientId = PluginContext.Operations.GetHostRestaurant().IikoUid;
            companyOrgId = PluginContext.Operations.GetHostRestaurant().CrmId.ToString();

            // The method is async void and is not awaited, so the threads start while this first
            // request may still be running.
            companyConfigurationRequest();
            // Threads created this way are foreground threads, so they keep the process alive
            // until Dispose stops them.
            threadInterval = new Thread(OnThreadInterval);
            threadInterval.Start();

            threadSyncInterval = new Thread(OnThreadSync);
            threadSyncInterval.Start();
        }

        public void OnThreadInterval()
        {
            // Waits first because the constructor has already sent one request.
            while (!stopped.WaitOne(LIQPAYQR_CHECK_INTERVAL * 1000))
            {
                companyConfigurationRequest();
            }
        }

        public void OnThreadSync()
        {
            // If Dispose fires during this first wait, the WaitOne(0) check below ends the loop
            // before any upload.
            stopped.WaitOne(5000);
            while (!stopped.WaitOne(0))
            {                
                companyDataSync();
                // The result is ignored because the loop condition re-checks the event with a zero
                // timeout.
                stopped.WaitOne(LIQPAYQR_SYNC_INTERVAL * 1000);
            }
        }

        /// <summary>
        /// Posts the OCID as a form field and creates a new HttpClient for each call.
        /// </summary>
        public async void companyConfigurationRequest()
        {
            string url = LIQPAYQR_API_URL + "/company-configuration/" + LIQPAYQR_API_TOKEN;
            var parameters = new Dictionary<string, string> { { "ocid", composeOCID() } };

            try
            {
                using var httpClient = new HttpClient();
                var content = new FormUrlEncodedContent(parameters);
                var response = await httpClient.PostAsync(url, content);
                string responseString = await response.Content.ReadAsStringAsync();
                response.EnsureSuccessStatusCode();

                // On a failed request or an empty answer this assignment is skipped, so the previous
                // configuration stays in use.
                companyConfiguration = JsonConvert.DeserializeObject<CompanyConfigurationResponse>(responseString) ?? companyConfiguration;
            }
            catch (Exception)
            {
                PluginContext.Log.Error("Невозможно соединиться с сервером конфигураций LiqpayQR");
            } 
        }

        public async void companyDataSync()
        {
            // Reads the configuration last stored by companyConfigurationRequest, which runs on
            // the other thread.
            if (!companyConfiguration.Peered) return;

            string url = LIQPAYQR_API_URL + "/company-data-sync/" + LIQPAYQR_API_TOKEN;
            // Both strings are built before the try block, so an exception while composing them is
            // not caught by the handler below.
            var parameters = new Dictionary<string, string> { { "ocid", composeOCID() }, { "data", composeCompanyDataRequest() } };

            try
            {
                using var httpClient = new HttpClient();
                var content = new FormUrlEncodedContent(parameters);
                var response = await httpClient.PostAsync(url, content);
                string responseString = await response.Content.ReadAsStringAsync();

                // The status code is not checked here, so this flag is set after any answer,
                // including a non-success one. Only an exception skips it.
                synchronizedAtLeastOnce = true;
            }
            catch (Exception)
            {
                PluginContext.Log.Error("Невозможно соединиться с сервером конфигураций LiqpayQR");
            }
        }

        public string composeOCID()
        {
            // For example, CrmId 42, IikoUid "abc" and group Id g give "42,abc,g".
            return companyOrgId + "," + companyClientId + String.Format(",{0}", plugin.TERMINALS_GROUP.Id);
        }

        public string composeCompanyDataRequest()
        {
            // Lists each section with its tables. Table ids and numbers are sent as strings.
            var sections = PluginContext.Operations.GetRestaurantSections()
                .Select(section => new
                {
                    id = section.Id,
                    name = section.Name,
                    tables = section.Tables.Select(table => new {
                        id = table.Id.ToString(),
                        name = table.Name,
                        number = table.Number.ToString()
                    }).ToList() 
                })
                .ToList();

            IReadOnlyList<Resto.Front.Api.Data.Organization.IPointOfSale> points = PluginContext.Operations.GetTerminalsGroupPointsOfSale(plugin.TERMINALS_GROUP);
            // Logs the points of sale only until the first upload gets an answer.
            if (synchronizedAtLeastOnce == false)
            {
                if (points == null || points.Count == 0)
                    PluginContext.Log.Info("Точки продажу не знайдені");
                else
                    PluginContext.Log.Info($"Точки продажу для {plugin.TERMINALS_GROUP}: " + String.Join(", ", points.Select(pos => pos.Name)));
            }

            var receivers = points
                .SelectMany(pos => {

                    string log = $"\n{pos.Name} ({pos.Id}):\n";

                    // For example, "Bar / 12345678" splits into two parts, which give the name
                    // "Bar" and the okpo "12345678" after trimming.
                    var nameParts = pos.Name.Split('/');
                    log += $"\t- Parts detected: {nameParts.Length}\n";

                    // Names with no slash, or with more than one, are skipped. For example,
                    // "Bar/12/3" has three parts.
                    if (nameParts.Length != 2) {
                        if (synchronizedAtLeastOnce == false) PluginContext.Log.Info(log);
                        return Enumerable.Empty<Receiver>();
                    }

                    var name = nameParts[0].Trim();
                    var okpo = nameParts[1].Trim();
                    log += "\t- name=" + name + ", okpo=" + okpo + "\n";

                    // All() is true on an empty string, so "Bar/" is refused by the length check.
                    // char.IsDigit also accepts non-ASCII Unicode digits.
                    var isDigitalString = okpo.Length > 0 && okpo.All(char.IsDigit);
                    if (!isDigitalString) { 
                        log += "\t- okpo is NOT digital. Skipped.\n";
                        if (synchronizedAtLeastOnce == false) PluginContext.Log.Info(log);
                        return Enumerable.Empty<Receiver>();
                    }

                    if (synchronizedAtLeastOnce == false) PluginContext.Log.Info(log);
                    return new[] { new Receiver(pos.Id, name, okpo) };
                })
                .ToList();

            // Stored on the plugin on every call, whether or not the upload that follows succeeds.
            plugin.ACTUAL_RECEIVERS = receivers;

            // Keeps only employees whose cell phone is neither null nor empty.
            var waiters = PluginContext.Operations.GetUsers(false)
                .Where(u => u.Type == Resto.Front.Api.Data.Security.UserType.Employee && u.CellPhone != string.Empty && u.CellPhone != null)
                .ToList()
                .Select(waiter => new
                {
                    id = waiter.Id,
                    name = waiter.Name,
                    phone = waiter.CellPhone
                })
                .ToList();

            var data = new
            {
                sections = sections,
                receivers = receivers,
                waiters = waiters
            };

            // The JSON has the keys sections, receivers and waiters. The caller sends it as the
            // form field "data".
            return JsonConvert.SerializeObject(data, Formatting.Indented);
        }

        public void Dispose()
        {
            // Only signals the stop event. The threads end at their next wait, and requests
            // already running continue until they complete.
            stopped.Set();
        }
    }
}
