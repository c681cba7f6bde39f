using System;
using System.Linq;
using System.Threading;
using FrontHost;
using LiqpayBackend;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Xunit;

namespace LiqpayQRCodesPlugin.Tests
{
    // A venue peered with the backend stand-in, synced, and listening on NATS.
    public sealed class PeeredVenue : IDisposable
    {
        public PeeredVenue()
        {
            // The change runs before the host starts, so order 105 carries a processed payment of
            // 200 from the plug-in's first read.
            Front = new Front(r =>
            {
                var order = r.Orders.Single(o => o.Number == 105);
                order.Payments.Add(new Payment { Type = r.PaymentTypes.Single(t => t.Name == "PrivatQR"), Sum = 200, Status = PaymentStatus.Processed });
            });
            // The order of setup matters. First the backend starts and peers with the code, then
            // the sync ends with the waiter lines, and last the plug-in reports its NATS
            // subscription. A command published before that subscription exists would not reach
            // the plug-in.
            Backend = Front.StartBackend(BackendOutput);
            Backend.Execute("peer " + Front.WaitForCode());
            BackendOutput.WaitFor(l => l.StartsWith("  waiter"), 40);
            Front.Log.WaitFor(l => l == "INFO  NATS подключён и подписка активна.");
        }

        public Front Front { get; }
        public Backend Backend { get; }
        public Output BackendOutput { get; } = new Output();

        // Runs a backend command and answers the line it prints, and the response if one is awaited.
        public (JObject sent, JObject response) Send(string command, bool answered = true)
        {
            // Counting the lines first means Sent lines from earlier commands are skipped. Single
            // throws if the command printed no Sent line or more than one.
            int from = BackendOutput.Lines.Length;
            Backend.Execute(command);
            var sent = JObject.Parse(BackendOutput.Lines.Skip(from).Single(l => l.StartsWith("Sent: ")).Substring(6));
            if (!answered)
                return (sent, null);
            // WaitFor scans every line ever printed, so the index check keeps out responses to
            // earlier commands. Substring(10) drops the "Response: " prefix, just as Substring(6)
            // drops "Sent: " above.
            var response = BackendOutput.WaitFor(l => l.StartsWith("Response: ") && Array.IndexOf(BackendOutput.Lines, l) >= from);
            return (sent, JObject.Parse(response.Substring(10)));
        }

        public void Dispose()
        {
            Backend.Dispose();
            Front.Dispose();
        }
    }

    public class BillsTests : IClassFixture<PeeredVenue>
    {
        readonly PeeredVenue venue;

        public BillsTests(PeeredVenue venue)
        {
            this.venue = venue;
        }

        /// <summary>
        /// This polls up to 100 times, 100 ms apart, which is about 10 s. It returns without error
        /// on timeout, so the assertions that follow report the failure.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void GetBillsAnswersTheTablesOpenBillsWithAWaiterAndReceiversItems()
        {
            // The table asked for is Window, the same id as PluginTests.Window. Each bill is
            // flattened as: number, waiter name found through waiter_id, then each item's name,
            // quantity, price, total, discount, and the first word of its receiver's point-of-sale
            // name.
            var response = venue.Send("bills 21000000-0000-0000-0000-000000000001").response;

            Assert.Equal("get_bills", (string)response["action"]);
            Assert.Equal(new[]
            {
                "101 Olena Koval: Beer 2 80 160 8 Bar, + Sour cream 1 15 15 0 Kitchen, Borscht 3 120 360 30 Kitchen",
                "102 Petro Bondar: Lemonade 2 50 100 0 Bar"
            }, response["bills"].Select(b => $"{b["number"]} {venue.Front.Restaurant.Users.Single(u => u.Id == (Guid)b["waiter_id"]).Name}: " +
                string.Join(", ", b["items"].Select(i => $"{i["name"]} {i["quantity"]} {(decimal)i["price"]:0.##} {(decimal)i["total"]:0.##} " +
                    $"{(decimal)i["discount"]:0.##} {venue.Front.Restaurant.PointsOfSale.Single(p => p.Id == (Guid)i["receiver_id"]).Name.Split(' ')[0]}"))));
        }

        [Fact]
        public void PayBillsPaysEachCashRegistersPartWithOnePrivatQrPaymentAndClosesIt()
        {
            // Pay gets no response, so the test polls the host until table 10 holds two closed
            // orders. Each order is expected to keep exactly one item, Borscht and then Beer.
            var sent = venue.Send("pay 70000000-0000-0000-0000-000000000006", answered: false).sent;
            WaitUntil(() => venue.Front.Restaurant.Orders.Count(o => o.Table.Number == 10 && o.Status == OrderStatus.Closed) == 2);
            var parts = venue.Front.Restaurant.Orders.Where(o => o.Table.Number == 10).ToList();

            Assert.Equal(new[] { "Borscht", "Beer" }, parts.Select(o => o.Items.Single().Product.Name));
            foreach (var part in parts)
            {
                Assert.Equal(OrderStatus.Closed, part.Status);
                var payment = Assert.Single(part.Payments);
                // Each part is paid with exactly one payment of its own ResultSum. The card mask
                // and card type come from the sent message. The types are compared after ToUpper,
                // so their case does not matter.
                Assert.Equal(("PrivatQR", part.ResultSum, (string)sent["card_mask"], ((string)sent["card_type"]).ToUpper()),
                    (payment.Type.Name, payment.Sum, payment.AdditionalData.CardNumber, payment.AdditionalData.PaymentSystem.ToUpper()));
                // The custom data is matched only by its Rrn field, as a JSON fragment carrying
                // the rrn that was sent.
                Assert.Contains($"\"Rrn\":\"{sent["rrn"]}\"", payment.AdditionalData.CustomData);
            }
            // Only the second part's item, Beer, is asserted to have had its marking-code scan
            // skipped.
            Assert.True(parts[1].Items.Single().MarkingCodeScanSkipped);
        }

        [Fact]
        public void SplitBillsMovesAWholeItemAndPartOfAnotherToANewBillOnTheSameTable()
        {
            // The arguments are the bill id and then item-id:amount pairs. Two of the three
            // Varenyky move, leaving 1 on order 104. The single Lemonade moves whole.
            var response = venue.Send("split 70000000-0000-0000-0000-000000000004 71000000-0000-0000-0000-000000000006:2 71000000-0000-0000-0000-000000000008:1").response;

            var source = venue.Front.Restaurant.Orders.Single(o => o.Number == 104);
            var created = venue.Front.Restaurant.Orders.Single(o => o.Id == (Guid)response["new_bill_id"]);
            Assert.Equal(new[] { "Varenyky 1" }, source.Items.Select(i => $"{i.Product.Name} {i.Amount}"));
            Assert.Equal(new[] { "Varenyky 2", "Lemonade 1" }, created.Items.Select(i => $"{i.Product.Name} {i.Amount}"));
            // The new bill must share the source's table and waiter.
            Assert.Equal((source.Table, source.Waiter), (created.Table, created.Waiter));
        }

        [Fact]
        public void AnUnknownBillIsLoggedAndChangesNothing()
        {
            // The order listing is captured before and after. Neither command is answered, so only
            // the log shows that both were rejected for the random id.
            string orders = string.Join("\n", venue.Front.Run("orders"));
            var unknown = Guid.NewGuid();

            venue.Send($"pay {unknown}", answered: false);
            venue.Send($"split {unknown} 71000000-0000-0000-0000-000000000005:1", answered: false);

            venue.Front.Log.WaitFor(l => l.StartsWith($"ERROR Неможливо сплатити початкове замовлення {unknown}: "));
            venue.Front.Log.WaitFor(l => l == $"ERROR Неможливо розділити замовлення {unknown}: Order {unknown} not found");
            Assert.Equal(orders, string.Join("\n", venue.Front.Run("orders")));
        }
    }
}
