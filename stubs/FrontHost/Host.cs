// Stand-in for the POS front host: does the host's part for the plug-in over the in-memory restaurant.
// It grants no licence: it starts the plug-in as the host does once its own licence check has passed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Localization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class Host : IOperationService, ILog, IViewManager, IReceiptPrinter, ITerminalSettings
    {
        private readonly TextWriter output;
        private readonly List<(string caption, Action<(IViewManager, IReceiptPrinter)> callback)> buttons =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

        public Host(Restaurant restaurant, TextWriter output)
        {
            Restaurant = restaurant;
            this.output = TextWriter.Synchronized(output);
        }

        public Restaurant Restaurant { get; }
        public IFrontPlugin Plugin { get; private set; }
        public List<(User user, IRole role)> PersonalSessions { get; } = new List<(User, IRole)>();

        // Creates the class of LiqpayQRCodesPlugin.dll that implements IFrontPlugin.
        public void Start()
        {
            PluginContext.Operations = this;
            PluginContext.Log = this;
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiqpayQRCodesPlugin.dll"));
            var type = assembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Plugin = (IFrontPlugin)Activator.CreateInstance(type);
        }

        // Runs one typed command; false once the plug-in is unloaded.
        public bool Execute(string command)
        {
            var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "menu":
                    for (int i = 0; i < buttons.Count; i++)
                        Print($"{i + 1}. {buttons[i].caption}");
                    break;
                case "press":
                    if (words.Length == 2 && int.TryParse(words[1], out int n) && n >= 1 && n <= buttons.Count)
                        buttons[n - 1].callback((this, this));
                    else
                        Print("No such button: see menu");
                    break;
                case "orders":
                    lock (Restaurant)
                        foreach (var order in Restaurant.Orders)
                            PrintOrder(order);
                    break;
                case "quit":
                    Plugin.Dispose();
                    return false;
                default:
                    Print("Commands: menu, press N, orders, quit");
                    break;
            }
            return true;
        }

        private void PrintOrder(Order order)
        {
            Print($"Order #{order.Number} {order.Id} table {order.Table.Number} '{order.Table.Name}' {order.Status}" +
                $" waiter {order.Waiter?.Name ?? "-"} full {order.FullSum} result {order.ResultSum}");
            foreach (var item in order.Items.Where(i => !i.Deleted))
            {
                Print($"  item {item.Id} {item.Product.Name} x{item.Amount} price {item.Price} cost {item.Cost}" +
                    (item.CommodityMark != null ? $" mark {item.CommodityMark}" : "") +
                    (item.MarkingCodeScanSkipped ? " scan skipped" : ""));
                foreach (var modifier in item.Modifiers)
                    Print($"    + {modifier.Product.Name} x{modifier.Amount} price {modifier.Price}");
            }
            foreach (var payment in order.Payments)
                Print($"  payment {payment.Type.Name} {payment.Sum} {payment.Status}" +
                    (payment.AdditionalData != null ? $" card {payment.AdditionalData.CardNumber} {payment.AdditionalData.PaymentSystem} {payment.AdditionalData.CustomData}" : ""));
        }

        private void Print(string line) => output.WriteLine(line);

        #region ILog, IViewManager, ITerminalSettings

        public void Info(string message) => Print("INFO  " + message);
        public void Warn(string message) => Print("WARN  " + message);
        public void Error(string message) => Print("ERROR " + message);

        public void ShowOkPopup(string title, string message) => Print($"[{title}] {message}");

        public CultureInfo Culture => CultureInfo.GetCultureInfo(Restaurant.Culture);

        #endregion

        #region IOperationService: terminal, restaurant, users

        public ITerminal GetHostTerminal() => Restaurant.Terminal;
        public ITerminalsGroup GetHostTerminalsGroup() => Restaurant.TerminalsGroup;
        public IRestaurant GetHostRestaurant() => Restaurant.HostRestaurant;
        public ITerminalSettings GetHostTerminalSettings() => this;

        /// <summary>
        /// Every point of sale of the restaurant comes back whatever terminals group is passed,
        /// while the Front API gives only the points of sale of the group asked for.
        /// </summary>
        public IReadOnlyList<IPointOfSale> GetTerminalsGroupPointsOfSale(ITerminalsGroup terminalsGroup) => Restaurant.PointsOfSale;

        public IPointOfSale TryGetPointOfSaleByCookingPlaceType(ICookingPlaceType cookingPlaceType) =>
            Restaurant.PointsOfSale.SingleOrDefault(p => p.Id == ((CookingPlaceType)cookingPlaceType)?.PointOfSaleId);

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Restaurant.Sections;
        public ITable GetTableById(Guid tableId) => Restaurant.Tables.Single(t => t.Id == tableId);

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Restaurant.Users.SingleOrDefault(u => u.Pin == pin);
            if (user == null)
                throw new System.Security.Authentication.AuthenticationException("No user has this PIN");
            return new Credentials(user);
        }

        public IUser GetUser(ICredentials credentials) => ((Credentials)credentials).User;
        /// <summary>
        /// All users come back, deleted or not, whatever includeDeleted says; in the Front API
        /// false leaves deleted users out.
        /// </summary>
        public IReadOnlyList<IUser> GetUsers(bool includeDeleted) => Restaurant.Users;
        public IReadOnlyList<IRole> GetUserRoles(IUser user) =>
            Restaurant.Roles.Where(r => ((User)user).RoleIds.Contains(r.Id)).ToList();

        public bool OpenPersonalSession(ICredentials credentials, IRole role, ITerminal terminal)
        {
            var user = ((Credentials)credentials).User;
            if (!PersonalSessions.Any(s => s.user == user))
                PersonalSessions.Add((user, role));
            return true;
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            buttons.Add(button);
            return Disposable.Create(() => buttons.Remove(button));
        }

        #endregion

        #region IOperationService: orders and payments

        public IReadOnlyList<IOrder> GetOrders(bool includeRemoved = false, bool includeOnlyNotPaid = false)
        {
            lock (Restaurant)
                return Restaurant.Orders
                    .Where(o => includeRemoved || o.Status != OrderStatus.Deleted)
                    .Where(o => !includeOnlyNotPaid || o.Status == OrderStatus.New || o.Status == OrderStatus.Bill)
                    .ToList();
        }

        public IOrder GetOrderById(Guid orderId)
        {
            lock (Restaurant)
                return Restaurant.Orders.SingleOrDefault(o => o.Id == orderId);
        }

        // An order whose items belong to several points of sale becomes one order per point of sale;
        // the first point of sale's items, and the payments, stay in the order given.
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            lock (Restaurant)
            {
                var source = (Order)order;
                var parts = new List<IOrder> { source };
                var groups = source.Items.GroupBy(i => i.Product.CookingPlaceType?.PointOfSaleId).ToList();
                foreach (var group in groups.Skip(1))
                {
                    var part = NewOrder(source.Table, source.Waiter, source.Status);
                    foreach (var item in group)
                        MoveItem(item, source, part);
                    Restaurant.Orders.Add(part);
                    parts.Add(part);
                }
                return parts;
            }
        }

        private Order NewOrder(Table table, User waiter, OrderStatus status)
        {
            var order = new Order { Number = Restaurant.Orders.Max(o => o.Number) + 1, Status = status, OpenTime = DateTime.Now, Table = table };
            order.TableId = table.Id;
            order.Waiter = waiter;
            order.WaiterId = waiter?.Id;
            return order;
        }

        // Moves an item with its discounts.
        private static void MoveItem(OrderItem item, Order source, Order target)
        {
            source.Items.Remove(item);
            target.Items.Add(item);
            foreach (var discount in source.Discounts.Where(d => d.DiscountSumByOrderItemId.ContainsKey(item.Id)))
            {
                target.Discounts.Add(new Discount { Name = discount.Name, DiscountSumByOrderItemId = { [item.Id] = discount.DiscountSumByOrderItemId[item.Id] } });
                discount.DiscountSumByOrderItemId.Remove(item.Id);
            }
        }

        // The changes of an edit session wait for SubmitChanges.
        private class EditSession : IEditSession
        {
            public readonly List<Action> Changes = new List<Action>();
            private readonly Host host;

            public EditSession(Host host)
            {
                this.host = host;
            }

            private class Guest : IOrderGuestItemStub
            {
            }

            public IOrderStub CreateOrder(ITable table)
            {
                var order = host.NewOrder((Table)table, null, OrderStatus.New);
                Changes.Add(() => host.Restaurant.Orders.Add(order));
                return order;
            }

            /// <summary>
            /// The guest is a bare object, and no guest is ever added to the order in this stub,
            /// whereas the Front API's AddOrderGuest adds a guest to the order through the edit
            /// session.
            /// </summary>
            public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order) => new Guest();

            public void ChangeOrderWaiter(IOrderStub order, IUser waiter) =>
                Changes.Add(() =>
                {
                    ((Order)order).Waiter = (User)waiter;
                    ((Order)order).WaiterId = waiter?.Id;
                });

            // Answers a new item of the same order with the amount given; the item keeps the rest.
            public IOrderCookingItemStub SplitOrderCookingItem(decimal amount, IOrder order, IOrderCookingItem item)
            {
                var source = (OrderItem)item;
                var part = new OrderItem
                {
                    ProductId = source.ProductId, Product = source.Product, Price = source.Price,
                    Amount = amount, CommodityMark = source.CommodityMark
                };
                Changes.Add(() =>
                {
                    source.Amount -= amount;
                    var items = ((Order)order).Items;
                    items.Insert(items.IndexOf(source) + 1, part);
                });
                return part;
            }

            public void MoveOrderItemToAnotherOrder(IOrderCookingItemStub item, IOrder sourceOrder, IOrderGuestItemStub guest, IOrderStub targetOrder) =>
                Changes.Add(() => MoveItem((OrderItem)item, (Order)sourceOrder, (Order)targetOrder));

            public void SkipScanningOrderItemMarkingCode(IOrder order, IOrderProductItem item) =>
                Changes.Add(() => ((OrderItem)item).MarkingCodeScanSkipped = true);
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            lock (Restaurant)
                foreach (var change in ((EditSession)editSession).Changes)
                    change();
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => Restaurant.PaymentTypes;

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, CardPaymentItemAdditionalData additionalData,
            OrganizationDetailsInfo organizationDetails, IPaymentType paymentType, IOrder order, ICredentials credentials,
            string comment = null, IUser cashier = null)
        {
            lock (Restaurant)
            {
                var payment = new Payment
                {
                    Type = (PaymentType)paymentType, Sum = sum, AdditionalData = additionalData,
                    Status = isProcessed ? PaymentStatus.Processed : PaymentStatus.New
                };
                ((Order)order).Payments.Add(payment);
                return payment;
            }
        }

        public void UnprocessPayment(IOrder order, IPaymentItem payment, ICredentials credentials, string comment, bool silent)
        {
            lock (Restaurant)
                ((Payment)payment).Status = PaymentStatus.New;
        }

        public void DeleteExternalPaymentItem(IPaymentItem payment, IOrder order, ICredentials credentials)
        {
            lock (Restaurant)
            {
                if (payment.Status == PaymentStatus.Processed)
                    throw new PaymentActionFailedException("A processed payment can't be deleted", payment.Id.ToString());
                ((Order)order).Payments.Remove((Payment)payment);
            }
        }

        // Closes an order whose payments cover its ResultSum and whose marked products have a mark
        // or a skipped scan.
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IUser cashier = null)
        {
            // printCheque is ignored and nothing is printed, while the Front API prints a cheque
            // when it is true.
            lock (Restaurant)
            {
                var paid = (Order)order;
                var unmarked = paid.Items.FirstOrDefault(i => !i.Deleted && i.Product.IsMarked && i.CommodityMark == null && !i.MarkingCodeScanSkipped);
                if (unmarked != null)
                    throw new PaymentActionFailedException("A marked product has no mark", unmarked.Product.Name);
                decimal sum = paid.Payments.Sum(p => p.Sum);
                if (sum < paid.ResultSum)
                    throw new PaymentActionFailedException("Payments don't cover the order", $"{sum} of {paid.ResultSum}");
                foreach (var payment in paid.Payments)
                    payment.Status = PaymentStatus.Processed;
                paid.Status = OrderStatus.Closed;
            }
        }

        #endregion
    }
}
