using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using FrontHost;
using LiqpayBackend;
using Xunit;

namespace LiqpayQRCodesPlugin.Tests
{
    public class BackendTests
    {
        /// <summary>
        /// This is the start of the line the plug-in logs when a company-configuration request
        /// fails. Tests compare it with StartsWith, because the attempt count, the failure count
        /// and the HTTP detail follow it and vary.
        /// </summary>
        const string Failure = "ERROR [LiqpayQR] company-configuration: не вдалося зв'язатися із сервером";

        [Fact]
        public void PairingShowsTheCodeThenPairedAndSyncsHallsReceiversAndWaiters()
        {
            var backendOutput = new Output();
            using (var backend = Front.StartBackend(backendOutput))
            using (var front = new Front(r => r.PointsOfSale.AddRange(new[]
                   {
                       new PointOfSale { Id = Guid.NewGuid(), Name = "A/B/1" },
                       new PointOfSale { Id = Guid.NewGuid(), Name = "Bar/12x" }
                   })))
            {
                // The backend peers with the six-digit code the plug-in shows. The waiter lines it
                // prints are taken as the sign that halls, receivers and waiters have all been
                // synced, with up to 40 s allowed.
                backend.Execute("peer " + front.WaitForCode());
                backendOutput.WaitFor(l => l.StartsWith("  waiter"), 40);

                Assert.Equal(new[] { "[LiqpayQRCodes] Термінал сполучено." }, front.Run("press 1"));
                Assert.Contains("    table Window, code 1, id 21000000-0000-0000-0000-000000000001", backendOutput.Lines);
                Assert.Contains("    table Garden, code 10, id 21000000-0000-0000-0000-000000000003", backendOutput.Lines);
                Assert.Equal(new[]
                {
                    "  receiver Kitchen, okpo 12345678, id 30000000-0000-0000-0000-000000000001",
                    "  receiver Bar, okpo 87654321, id 30000000-0000-0000-0000-000000000002",
                    "  waiter Olena Koval, phone +380501112233"
                }, backendOutput.Lines.Where(l => l.StartsWith("  receiver") || l.StartsWith("  waiter")));
                // The two points of sale added by the change do not show up as receivers: only the
                // two asserted ones reach the plug-in's list, in that order.
                Assert.Equal(new[] { "Kitchen 12345678", "Bar 87654321" }, front.Plugin.ACTUAL_RECEIVERS.Select(r => r.name + " " + r.okpo));
            }
        }

        [Fact]
        public void BackendDownKeepsTheConfigurationAndLogsTheFirstAndEachTwelfthFailure()
        {
            using (var front = new Front())
            {
                string code;
                // The backend lives only long enough to hand out the code. Disposing it takes the
                // server down for the rest of the test, so every later request fails.
                using (Front.StartBackend(new Output()))
                    code = front.WaitForCode();

                front.Log.WaitFor(l => l.StartsWith(Failure));
                // Each forced request adds one consecutive failure. The loop stops once the
                // twelfth is logged, or after 20 tries.
                for (int i = 0; i < 20 && !front.Log.Lines.Any(l => l.Contains("невдач поспіль: 12)")); i++)
                    front.Plugin.liqpayQrCodesHttpClient.companyConfigurationRequest().Wait();

                // Only failures 1 and 12 may have been logged, so counts 2 to 11 must produce no
                // failure line.
                Assert.Equal(new[] { "1", "12" }, front.Log.Lines.Where(l => l.StartsWith(Failure))
                    .Select(l => Regex.Match(l, @"невдач поспіль: (\d+)\)").Groups[1].Value));
                // The pairing code received before the outage is still shown, so failed requests
                // do not clear the stored configuration.
                Assert.Equal(new[] { "[LiqpayQRCodes] Код сполучення: " + code }, front.Run("press 1"));

                // A fresh backend on the same prefix must bring a recovery line into the log
                // within the default 30 s.
                using (Front.StartBackend(new Output()))
                    front.Log.WaitFor(l => l.Contains("company-configuration: зв'язок із сервером відновлено"));
            }
        }

        [Theory]
        [InlineData(500, 2)]
        [InlineData(403, 1)]
        public void A5xxAnswerIsRetriedOnceAnd4xxIsNot(int status, int attempts)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Front.ApiPrefix);
            listener.Start();
            // The server answers every request with the one status and an empty body. GetContext
            // throws once the listener is stopped at the end of the using. The filter swallows
            // only that exception and lets the thread end.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        context.Response.StatusCode = status;
                        context.Response.Close();
                    }
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            }) { IsBackground = true }.Start();
            using (listener)
            using (var front = new Front())
                Assert.Contains($"(спроб у запиті: {attempts}, невдач поспіль: 1). HTTP {status} ",
                    front.Log.WaitFor(l => l.StartsWith(Failure)));
        }
    }
}
