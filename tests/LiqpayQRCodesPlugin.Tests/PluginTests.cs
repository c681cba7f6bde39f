/*
 * These tests check the plug-in inside the host without a backend, except for the NATS server.
 * They cover the start-up session and the localized menu button, the pairing button before any
 * configuration, the logging of a table's orders, and unloading.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using NATS.Client;
using Xunit;

namespace LiqpayQRCodesPlugin.Tests
{
    public class PluginTests
    {
        static readonly Guid Window = new Guid("21000000-0000-0000-0000-000000000001");

        [Theory]
        [InlineData("uk-UA", "LiqpayQRCodes: код сполучення")]
        [InlineData("ru-RU", "LiqpayQRCodes: код привязки")]
        [InlineData("de-DE", "LiqpayQRCodes: pairing code")]
        public void StartOpensTheAdminSessionAndAddsTheButtonInTheTerminalsLanguage(string culture, string caption)
        {
            // The culture is set on the restaurant before start. The de-DE case shows that a
            // language with no caption of its own gets the English one.
            using (var front = new Front(r => r.Culture = culture))
            {
                var session = Assert.Single(front.Host.PersonalSessions);
                // The plug-in opens exactly one personal session, as the user with PIN 89990 in
                // the Manager role.
                Assert.Equal("89990", session.user.Pin);
                Assert.Equal("Manager", ((FrontHost.Role)session.role).Name);
                Assert.Contains("INFO  Персональная смена открыта или уже была открыта.", front.Log.Lines);
                Assert.Equal(new[] { "1. " + caption }, front.Run("menu"));
            }
        }

        [Fact]
        public void PairingButtonBeforeAnyConfigurationSaysThereIsNoCode()
        {
            using (var front = new Front())
                Assert.Equal(new[] { "[LiqpayQRCodes] Код сполучення ще не отримано від сервера." }, front.Run("press 1"));
        }

        [Fact]
        public void GetOrdersByTableIdLogsEachUnpaidOrderOfTheTable()
        {
            using (var front = new Front())
            {
                int from = front.Log.Lines.Length;
                front.Plugin.GetOrdersByTableId(Window);
                // For the Window table, orders 101, 102 and 103 are logged in that order with
                // their status.
                Assert.Equal(new[] { "INFO  Order #101, Status: New", "INFO  Order #102, Status: Bill", "INFO  Order #103, Status: New" },
                    front.Log.Lines.Skip(from).Where(l => l.Contains("Order #")));
            }
        }

        [Fact]
        public void UnloadTakesTheButtonOutOfTheMenuAndLeavesTheNatsTopic()
        {
            // No using is used here, because the test disposes the Front halfway through and then
            // keeps calling Run on it.
            var front = new Front();
            Assert.Single(front.Run("menu"));
            front.Log.WaitFor(l => l == "INFO  NATS подключён и подписка активна.");
            // The topic is computed before unload, from the plug-in's prefix and composeOCID.
            string topic = "syrve.liqpayqr." + front.Plugin.liqpayQrCodesHttpClient.composeOCID();
            front.Dispose();
            Assert.Empty(front.Run("menu"));

            using (var nats = new ConnectionFactory().CreateConnection(Front.NatsUrl))
            using (var subscription = nats.SubscribeSync(topic))
            {
                nats.Publish(topic, Encoding.UTF8.GetBytes("{\"action\":\"none\"}"));
                // The test's own subscription must receive the message within 5 s, or NextMessage
                // throws. This proves the message went through the server. The 500 ms pause then
                // gives an unloaded plug-in time to log it, if it were still subscribed.
                subscription.NextMessage(5000);
            }
            Thread.Sleep(500);
            Assert.DoesNotContain(front.Log.Lines, l => l.StartsWith("INFO  Получено сообщение"));
        }
    }
}
