/*
 * Front plugin that, once constructed, opens a personal session with the admin PIN and loads
 * Fluent translations for the terminal's culture. It then registers buttons and starts a
 * background thread that listens on a NATS subject built from composeOCID. Incoming JSON messages
 * are routed by their action field to GetBillsByTableId, PayBills or SplitBills; the first and
 * last publish a reply wrapped as a type and data pair to the shared response subject, while
 * payments only log. Dispose undoes the constructor's setup in a fixed order, ending with the
 * thread and then the connection.
 */
using Fluent.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NATS.Client;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using RenviNo.SyrvePOS.SmartGuardPlugin;
using LiqpayQRCodesPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net.Http.Headers;
using System.Xml.Linq;
using static System.Net.Mime.MediaTypeNames;
using Newtonsoft.Json.Converters;

namespace LiqpayQRCodesPlugin
{
	/// <summary>
	/// Entry class the host instantiates; all work starts in the constructor and stops in Dispose,
	/// so changes to one usually need a matching change in the other.
	/// </summary>
	[PluginLicenseModuleId(21016318)]
    public class LiqpayQRCodesPlugin : IFrontPlugin
    {
        public const string PLUGIN_NAME = "LiqpayQRCodes";

        /// <summary>
        /// Captured once in the constructor and never refreshed afterwards.
        /// </summary>
        private ITerminal TERMINAL;
        public ITerminalsGroup TERMINALS_GROUP;

        // NATS server settings
        public const string NATS_SERVER_URL = "nats://YOUR_NATS_TOKEN@messaging.example:65322";
        /// <summary>
        /// Every subject used here starts with this prefix: the listening subject is prefix.ocid
        /// and replies go to prefix.response-queue.
        /// </summary>
        public const string NATS_TOPIC_PREFIX = "syrve.liqpayqr";
        public const string NATS_COMMON_TOPIC = "response-queue";

        /// <summary>
        /// Runs OnThreadNATS; Dispose joins it, so the thread must be able to leave its wait on
        /// keepAliveEvent.
        /// </summary>
        private Thread natsThread;
        private ConnectionFactory natsConnectionFactory = new ConnectionFactory();
        /// <summary>
        /// Assigned by the NATS thread after each successful CreateConnection; GetBillsByTableId
        /// and SplitBills publish on it, and Dispose disposes it only after the thread has been
        /// joined.
        /// </summary>
        private IConnection natsConnection;
        /// <summary>
        /// Starts unsignalled and only Dispose sets it, so after one successful subscription the
        /// NATS thread stays parked here until shutdown.
        /// </summary>
        private readonly AutoResetEvent keepAliveEvent = new AutoResetEvent(false);
        /// <summary>
        /// Volatile because Dispose writes it on the host's thread while the loop in OnThreadNATS
        /// reads it on natsThread.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Set by setupLocalization from a single MessageContext.
        /// </summary>
        public TranslationService l10n;

        public LiqpayQRCodesHttpClient liqpayQrCodesHttpClient;

        /// <summary>
        /// Two-letter names for which an embedded resource named name plus _ftl is expected; the
        /// terminal culture is matched against these.
        /// </summary>
        private string[] LOCALES = new[]
        {
            "en", "uk", "ru"
        };

        /// <summary>
        /// Kept unless setupLocalization finds the terminal culture's parent name in LOCALES.
        /// </summary>
        private string locale = Settings.Default.DEFAULT_LOCALE;

        /// <summary>
        /// Disposables created in the constructor; Dispose pops them so the last one pushed is
        /// released first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// GetBillsByTableId calls Any on this list for every bill item, so it has to hold a list
        /// before the first get_bills message is handled.
        /// </summary>
        public List<Receiver> ACTUAL_RECEIVERS;
        
        /// <summary>
        /// Steps run in this order: session, localization, HTTP client, buttons, NATS thread, so
        /// everything the thread touches exists before it starts.
        /// </summary>
        public LiqpayQRCodesPlugin() {
            // Logs the API assembly version at startup next to the plugin's own messages.
            var apiVersion = typeof(PluginContext).Assembly.GetName().Version.ToString();
            PluginContext.Log.Info("Версія поточної бібліотеки API: " + apiVersion);
            // Получаем главный терминал
            TERMINAL = PluginContext.Operations.GetHostTerminal();
            TERMINALS_GROUP = PluginContext.Operations.GetHostTerminalsGroup();
            // Runs before any message handler can exist; the session result is only logged, and
            // construction continues either way.
            EnsurePersonalSessionOpen(Settings.Default.ADMIN_PIN_CODE);
            setupLocalization();

            // Created before StartThreadNATS because the NATS thread calls composeOCID on it to
            // build its subject.
            liqpayQrCodesHttpClient = new LiqpayQRCodesHttpClient(this);
            // Buttons receive this instance and are disposed first in Dispose.
            subscriptions.Push(new PluginButtons(this));

            StartThreadNATS();
        }

        /// <summary>
        /// Authenticates by PIN and asks the host to open a personal session. When the restaurant
        /// uses personal roles, the user's first role is passed; otherwise the role is null. The
        /// boolean result only selects the log line.
        /// </summary>
        private void EnsurePersonalSessionOpen(string pin)
        {
            var op = PluginContext.Operations;
            var creds = op.AuthenticateByPin(pin);

            IRole roleForNewSession = null;
            if (op.GetHostRestaurant().UsePersonalRoles)
            {
                var user = op.GetUser(creds);
                // First throws when the user has no roles, and that exception leaves the
                // constructor.
                roleForNewSession = op.GetUserRoles(user).First();
            }

            var opened = op.OpenPersonalSession(creds, roleForNewSession, null);
            if (opened)
            {
                PluginContext.Log.Info("Персональная смена открыта или уже была открыта.");
            }
            else
            {
                PluginContext.Log.Error("Не удалось открыть персональную смену.");
            }
        }

        /// <summary>
        /// Takes the parent of the terminal culture and uses it as the locale only when it is in
        /// LOCALES; for example uk-UA gives uk, which is accepted, while de-DE gives de and keeps
        /// the default.
        /// </summary>
        private void setupLocalization()
        {
            var all_culture = PluginContext
                .Operations
                .GetHostTerminalSettings()
                .Culture;
            // For a neutral culture such as uk the parent is the invariant culture, whose name is
            // empty, so the default locale is kept.
            var short_culture = all_culture.Parent.ToString();

            if (Array.IndexOf(LOCALES, short_culture) != -1) locale = short_culture;

            var main_message = GetMessages(locale);
            l10n = new TranslationService(new[] { main_message });
        }

        /// <summary>
        /// Finds a non-public static property named lang plus _ftl on the generated Resources class
        /// by reflection, so a new locale needs a resource with exactly that name. Its bytes are
        /// read as text into a Fluent MessageContext, and parse errors are logged while the context
        /// is still returned with whatever parsed. Returns null when the property is missing or is
        /// not a byte array.
        /// </summary>
        static MessageContext GetMessages(string lang)
        {
            var propertyInfo = typeof(Properties.Resources).GetProperty(lang + "_ftl",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

            if (propertyInfo != null)
            {
                var resource = propertyInfo.GetValue(null, null);

                if (resource is byte[] byteArray)
                {
                    using (Stream stream = new MemoryStream(byteArray))
                    using (var reader = new StreamReader(stream))
                    {
                        // With isolation off, placeables are formatted without Unicode bidi
                        // isolation marks around them.
                        var options = new MessageContextOptions { UseIsolating = false };
                        // Create a message context and add a translation resource to it
                        var ctx = new MessageContext(lang, options);
                        // AddMessages returns the parse errors rather than throwing them.
                        var errors = ctx.AddMessages(reader);

                        // Write parse errors to the log
                        foreach (ParseException error in errors)
                        {
                            PluginContext.Log.Error(error.Message);
                        }

                        return ctx;
                    }
                }
                else
                {
                    PluginContext.Log.Error("Ресурс " + lang + "_ftl не является файлом.");
                }
            }
            else
            {
                PluginContext.Log.Error("Ресурс " + lang + "_ftl не найден.");
            }

            return null;
        }

        #region NATS
        public void StartThreadNATS()
        {
            // A new Thread is foreground by default, so it only ends when OnThreadNATS returns
            // after Dispose signals it.
            natsThread = new Thread(OnThreadNATS);
            natsThread.SetApartmentState(ApartmentState.STA); // если нужно работать с GUI
            natsThread.Start();
        }

        /// <summary>
        /// Connects in a loop until disposed: create the connection, subscribe to prefix.ocid,
        /// attach a handler that dispatches by action, start the subscription and park on
        /// keepAliveEvent. Dropped connections are left to the client's reconnect options. The
        /// outer loop only retries when connecting or subscribing throws, pausing two seconds each
        /// time.
        /// </summary>
        public void OnThreadNATS()
        {
            var opts = ConnectionFactory.GetDefaultOptions();
            // The URL comes from settings, not from this class's NATS_SERVER_URL constant.
            opts.Url = Settings.Default.NATS_SERVER_URL;

            // Настройки переподключения
            opts.AllowReconnect = true;
            opts.MaxReconnect = Options.ReconnectForever; // бесконечные попытки
            opts.ReconnectWait = 2000; // 2 секунды между попытками
            opts.PingInterval = 5000; // Интервал проверки соединения
            opts.Timeout = 2000; // Таймаут ожидания ответа от сервера

            // Checked only between attempts; after Dispose sets the flag and wakes the wait, the
            // loop exits.
            while (!disposed) // Внешний цикл для полного переподключения
            {
                try
                {
                    PluginContext.Log.Info("Подключаюсь к NATS...");
                    natsConnection = natsConnectionFactory.CreateConnection(opts);

                    // The subject is unique per id returned by composeOCID; an id X gives
                    // syrve.liqpayqr.X.
                    var ocid = liqpayQrCodesHttpClient.composeOCID();
                    string topic = NATS_TOPIC_PREFIX + "." + ocid; // Имя топика, на который подписываемся

                    // An async subscription delivers messages on a library thread, so handlers run
                    // while natsThread stays blocked in WaitOne.
                    var subscribe = natsConnection.SubscribeAsync(topic);

                    subscribe.MessageHandler += (sender, msgArgs) =>
                    {
                        try
                        {
                            string receivedData = System.Text.Encoding.UTF8.GetString(msgArgs.Message.Data);
                            PluginContext.Log.Info("Получено сообщение: " + receivedData);
                            // Parsed as a dynamic JSON object; a missing field such as action or
                            // table_id throws inside the handler, is logged below, and no reply is
                            // sent.
                            dynamic message = JsonConvert.DeserializeObject(receivedData);

                            // Actions other than the three cases are ignored without logging.
                            switch (message.action.ToString())
                            {
                                case "get_bills":
                                    // table_id must parse as a Guid; company_id and req_id are
                                    // only echoed back in the reply.
                                    GetBillsByTableId(tableId: new Guid(message.table_id.ToString()), companyId: message.company_id.ToString(), reqId: message.req_id.ToString());
                                    break;
                                case "pay_bills":
                                    PayBills(message);
                                    break;
                                case "split_bills":
                                    SplitBills(message);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error("Ошибка обработки сообщения NATS: " + ex.Message);
                        }
                    };


                    // Messages reach the handler only after Start is called on an async
                    // subscription created without a handler.
                    subscribe.Start();
                    PluginContext.Log.Info("NATS подключён и подписка активна.");

                    // Ждём сигнала отключения
                    keepAliveEvent.WaitOne();
                }
                catch (NATSConnectionException ex)
                {
                    PluginContext.Log.Error("Ошибка NATS соединения: " + ex.Message);
                    // The fixed pause keeps an unreachable server from causing a tight retry loop.
                    Thread.Sleep(2000); // Пауза перед новой попыткой
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("Неожиданная ошибка NATS: " + ex.Message);
                    Thread.Sleep(2000);
                }
            }
        }

        #endregion

        #region Custom Methods


        /// <summary>
        /// Logs number and status of every unpaid, non-removed order seated at the given table; it
        /// returns nothing and publishes nothing.
        /// </summary>
        public void GetOrdersByTableId(Guid tableId)
        {
            // Получаем соответствующий стол
            ITable table = PluginContext.Operations.GetTableById(tableId);

            // Получаем список активных заказов на столе
            var orders = PluginContext.Operations.GetOrders(includeRemoved: false, includeOnlyNotPaid: true)
                .Where(o =>
                    o.Tables != null &&
                    o.Tables.Any(t => t.Id == tableId)
                )
                .ToList();
            foreach (var order in orders)
            {
                PluginContext.Log.Info(
                    $"Order #{order.Number}, Status: {order.Status}");
            }
        }

        /// <summary>
        /// Builds bills for unpaid orders at the table that are New or Bill and have a waiter,
        /// publishes them to the response subject and returns the same JSON string. An item is kept
        /// only when the point of sale resolved from its cooking place type is in ACTUAL_RECEIVERS.
        /// Its paid modifiers follow it with the same receiver_id.
        /// </summary>
        public object GetBillsByTableId(Guid tableId, string companyId, string reqId)
        {
            var orders = PluginContext.Operations.GetOrders(includeRemoved: false, includeOnlyNotPaid: true)
                .Where(o =>
                    o.Tables != null &&
                    o.Tables.Any(t => t.Id == tableId) &&
                    (o.Status == OrderStatus.New || o.Status == OrderStatus.Bill) &&
                    o.Waiter != null
                )
                .ToList();
            var orderList = orders.Select(order =>
            {
                // Sums discounts per order item id across all applied discounts; two discounts of
                // 5 and 3 on one item give 8.
                var guestDiscounts = new Dictionary<Guid, decimal>();

                foreach (var discount in order.AppliedDiscounts)
                {
                    if (discount.DiscountSumByOrderItemId != null)
                    {
                        foreach (var kv in discount.DiscountSumByOrderItemId)
                        {
                            if (guestDiscounts.ContainsKey(kv.Key))
                                guestDiscounts[kv.Key] += kv.Value;
                            else
                                guestDiscounts[kv.Key] = kv.Value;
                        }
                    }
                }
                // Создаем список items для текущего order
                var itemsList = new List<object>();
                // Only non-deleted product items are read, so other item kinds never appear in a
                // bill.
                foreach (var item in order.Items.OfType<IOrderProductItem>().Where(item => !item.Deleted).ToList())
                {
                    // Items with no entry get a discount of 0 from TryGetValue.
                    guestDiscounts.TryGetValue(item.Id, out decimal discount_sum);
                    var targetPointOfSale = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(item.Product.CookingPlaceType);
                    // An item with no point of sale gets an empty receiver id, which matches no
                    // receiver, so the item is left out.
                    string receiverId = targetPointOfSale?.Id.ToString() ?? "";
                    if (ACTUAL_RECEIVERS.Any(r => r.id.ToString() == receiverId))
                    {
                        itemsList.Add(new
                        {
                            name = item.Product.Name,
                            item_id = item.Id.ToString(),
                            price = item.Price,
                            total = item.Cost,
                            discount = discount_sum,
                            quantity = (double)item.Amount, // Количество блюда
                            receiver_id = receiverId
                        });

                        // Only modifiers with a positive price are listed; their discount is fixed
                        // at 0 and total is price times amount, so price 15 and amount 2 give 30.
                        if (item.AssignedModifiers != null)
                        {
                            foreach (var modifier in item.AssignedModifiers.Where(m => m.Price > 0))
                            {
                                itemsList.Add(new
                                {
                                    name = "+ " + modifier.Product.Name,
                                    item_id = modifier.Id.ToString(),
                                    price = modifier.Price,
                                    total = modifier.Price * modifier.Amount,
                                    discount = 0m,
                                    quantity = (double)modifier.Amount, // Количество блюда
                                    receiver_id = receiverId
                                });
                            }
                        }
                    }
                }

                // Собираем данные о текущем заказе
                return new
                {
                    id = order.Id.ToString(),
                    number = order.Number.ToString(),
                    subtotal_amount = order.FullSum,
                    total_amount = order.ResultSum,
                    waiter_id = order.Waiter?.Id.ToString(),
                    can_split = true,
                    items = itemsList.AsEnumerable().Reverse().ToList()
                };
            }).ToList();
            // req_id, company id and table id are echoed so the requester can match this reply to
            // its request.
            var billsAvailableObject = new
            {
                req_id = reqId,
                status = "success",
                id_company_in_pos = companyId,
                action = "get_bills",
                table_id = tableId.ToString(),
                bills = orderList
            };

            // The bill JSON becomes a string and is embedded as the string value of data, so a
            // receiver has to parse data a second time.
            string billsListJson = JsonConvert.SerializeObject(billsAvailableObject, Formatting.Indented);
            var natsObject = new JObject
            {
                ["type"] = "liqpay_bills_request",
                ["data"] = billsListJson
            };

            string natsJson = JsonConvert.SerializeObject(natsObject);
            byte[] dataNATS = System.Text.Encoding.UTF8.GetBytes(natsJson);
            // All replies share one response subject instead of the per-terminal listening
            // subject.
            natsConnection.Publish(NATS_TOPIC_PREFIX + "." + NATS_COMMON_TOPIC, dataNATS);
            return billsListJson;
        }

        /// <summary>
        /// Splits the bill between cash registers and pays each resulting order separately with the
        /// card data from the message. The boolean results are ignored, so a failure on one part is
        /// logged and the loop moves on. Nothing is published back.
        /// </summary>
        public void PayBills(dynamic data)
        {
            // Parsed outside the try, so a bad bill_id reaches the NATS handler's catch instead of
            // the one below.
            Guid orderId = Guid.Parse(data.bill_id.ToString());
            try
            {
                var creds = PluginContext.Operations.AuthenticateByPin(Settings.Default.ADMIN_PIN_CODE);

                // Получаем основной заказ и разделённые заказы
                var initialOrder = PluginContext.Operations.GetOrderById(orderId);
                var splitOrders = PluginContext.Operations.SplitOrderBetweenCashRegisters(initialOrder, creds);
                foreach (var splitOrder in splitOrders)
                {
                    // Вызываем вспомогательный метод для конкретного заказа
                    PayBillWithSingleCookingPlace(splitOrder, data);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Неможливо сплатити початкове замовлення {orderId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reloads the order and skips marking-code scanning for marked products that lack a mark.
        /// It then removes earlier payments of the target type, adds one external card payment for
        /// the full ResultSum and pays the order without a fiscal check. Any exception is logged
        /// and gives false; otherwise true.
        /// </summary>
        public bool PayBillWithSingleCookingPlace(IOrder order, dynamic data)
        {
            // Re-read here and after every edit below so each operation works on the order's
            // latest state.
            order = PluginContext.Operations.GetOrderById(order.Id);
            try
            {
                var creds = PluginContext.Operations.AuthenticateByPin(Settings.Default.ADMIN_PIN_CODE);

                // Маркировка кизов
                foreach (var item in order.Items.OfType<IOrderProductItem>())
                {
                    // Only products whose nomenclature code requires marking and that have no mark
                    // are touched, with one edit session and one submit per item.
                    if (item.CommodityMark == null && item.Product.OuterEconomicActivityNomenclatureCode != null &&
                        item.Product.OuterEconomicActivityNomenclatureCode.IsMarked)
                    {
                        var editSession = PluginContext.Operations.CreateEditSession();
                        editSession.SkipScanningOrderItemMarkingCode(order, item);
                        PluginContext.Operations.SubmitChanges(editSession, creds);
                        order = PluginContext.Operations.GetOrderById(order.Id);
                    }
                }

                // Single throws when no payment type, or more than one, matches the name
                // case-insensitively; the generic catch then returns false.
                IPaymentType paymentType =
                    PluginContext.Operations.GetPaymentTypes().Single(pt =>
                    string.Equals(pt.Name, "PrivatQR", StringComparison.OrdinalIgnoreCase));

                var organizationInfo = new OrganizationDetailsInfo(Guid.Empty, string.Empty, string.Empty, string.Empty,
                    string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

                // Создаем XML-бланк для печати
                var xmlDocument = new XElement("doc",
                    new XElement("f0", "Еквайра: " + (string)data.acquirer_bank),
                    new XElement("f0", "Банк: " + (string)data.acquirer_bank),
                    new XElement("f0", "термінал: " + (string)data.terminal),
                    new XElement("f0", "Вид операції: Оплата"),
                    new XElement("f0", "ЕПЗ: " + (string)data.card_mask),
                    new XElement("f0", "ПЛАТІЖНА СИСТЕМА: " + ((string)data.card_type).ToUpper()),
                    new XElement("f0", "Код авторизації: " + (string)data.auth_code),
                    new XElement("f0", "RRN: " + (string)data.rrn)
                );

                // The acquirer bank is stored under several keys; the whole object is serialized
                // to JSON and becomes the card payment's additional data.
                var additionalInfo = new
                {
                    adv = (string)data.acquirer_bank,
                    AcquirerId = (string)data.acquirer_bank,
                    bankAcquirer = (string)data.acquirer_bank,
                    bankName = (string)data.acquirer_bank,
                    bank = (string)data.acquirer_bank,
                    PaymentSystem = ((string)data.card_type).ToUpperInvariant(),
                    AuthorizationCode = (string)data.auth_code,
                    CardNumber = (string)data.card_mask,
                    Rrn = (string)data.rrn,
                    TerminalId = (string)data.terminal,
                    OperationName = "Оплата",
                    PaymentAmount = order.ResultSum,
                    CommissionAmount = 0m,
                    CustomData = JsonConvert.SerializeXNode(xmlDocument)
                };


                string card_mask = (string)data.card_mask;
                var customData =
                    new CardPaymentItemAdditionalData(card_mask, JsonConvert.SerializeObject(additionalInfo), (string)data.card_type);

                var orderPayments = order.Payments;

                // ToList fixes the set of matching payments because order is reassigned in the
                // loop; each one is unprocessed if processed and then deleted, with failures only
                // logged as warnings.
                foreach (var payment in orderPayments.Where(p => p.Type.Id == paymentType.Id).ToList())
                {
                    if (payment.Status == PaymentStatus.Processed)
                        try //AnProcessing
                        {
                            PluginContext.Log.Info($"Анпроцессінг попереднього платежу {payment.Id}");

                            PluginContext.Operations.UnprocessPayment(order, payment, creds, null, false);
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn($"Невдалий анпроцессінг платежу {payment.Id}: {ex.Message}");
                        }

                    order = PluginContext.Operations.GetOrderById(order.Id);
                    try
                    {
                        PluginContext.Log.Info($"Видаляємо попередній платіж {payment.Id}");
                        PluginContext.Operations.DeleteExternalPaymentItem(payment, order, creds);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Warn($"Невдале видалення платежу {payment.Id}: {ex.Message}");
                    }
                    
                    order = PluginContext.Operations.GetOrderById(order.Id);
                }

                // The amount is the ResultSum of the order reloaded after old payments were
                // removed, so one payment covers the whole order.
                PluginContext.Operations.AddExternalPaymentItem(order.ResultSum, true, customData, organizationInfo, paymentType,
                    order, creds);

                // Проводим оплату заказа (без печати фискального чека)
                PluginContext.Operations.PayOrder(order, false, creds, null);
            }
            catch (PaymentActionFailedException ex)
            {
                // The exception's Details are logged as well.
                PluginContext.Log.Error($"Неможливо додати платіж до замовлення {order.Id}: {ex.Message}. Деталі: {ex.Details}");
                return false;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Неможливо додати платіж до замовлення {order.Id}: {ex.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves the requested quantities of items from a bill into a new order on the same table
        /// within one edit session, then publishes the new order id. Items that are not found are
        /// skipped with a warning. A quantity below the current amount is split off first;
        /// otherwise the whole item moves.
        /// </summary>
        public void SplitBills(dynamic data)
        {
            Guid orderId = Guid.Parse(data.bill_id.ToString());
            try
            {
                // 1. Читаем исходный заказ
                var sourceOrder = PluginContext.Operations.GetOrderById(orderId);
                if (sourceOrder == null)
                    throw new InvalidOperationException($"Order {orderId} not found");

                // 2. Получаем учётные данные (для сохранения изменений нужен креды в некоторых сценариях)
                var creds = PluginContext.Operations.AuthenticateByPin(Settings.Default.ADMIN_PIN_CODE);

                var editSession = PluginContext.Operations.CreateEditSession();

                // 3. Создаём новый заказ на том же столе
                var table = sourceOrder.Tables.First();
                var newOrder = editSession.CreateOrder(table);

                // 4. Добавляем гостя и переносим идентификатора официанта из исходного заказа (если он был)
                var newOrderGuest = editSession.AddOrderGuest(null, newOrder);
                editSession.ChangeOrderWaiter(newOrder, sourceOrder.Waiter);

                // 5. Перебираем позиции для разделения (они переданы из front)
                foreach (var item in ((IEnumerable<dynamic>)data.items_to_split).ToList())
                {
                    Guid itemId = Guid.Parse((string)item.item_id);
                    // The amount is also truncated to int below; an amount of 2.5 with cnt 2 gives
                    // 2 < 2 false, so the whole item moves.
                    int cnt = (int)item.cnt;
                    // Ищем соответствующую позицию по Id
                    var sourceItem = sourceOrder.Items.OfType<IOrderCookingItem>().FirstOrDefault(i => i.Id == itemId);
                    if (sourceItem == null)
                    {
                        PluginContext.Log.Warn($"Item {itemId} not found in order {orderId}");
                        continue;
                    }

                    // 5.1. Если количество к переносу меньше текущего количества, разделяем позицию
                    IOrderCookingItemStub itemToMove = sourceItem;
                    if (cnt < (int)sourceItem.Amount)
                    {
                        itemToMove = editSession.SplitOrderCookingItem(cnt,
                            sourceOrder, sourceItem);
                    }

                    // 5.2. Переносим позицию (или отделённую часть) в новый заказ
                    editSession.MoveOrderItemToAnotherOrder(itemToMove, sourceOrder, newOrderGuest, newOrder);
                }

                // 6. Сохраняем изменения (это создаст новый заказ и обновит исходный)
                PluginContext.Operations.SubmitChanges(editSession, creds);

                // 7. Получаем Id нового заказа – так как мы не можем напрямую получить его из сессии,
                //    мы ищем в списке заказов последний созданный заказ для нужного стола.
                var newOrderId = PluginContext.Operations.GetOrders(false, false)
                    .Where(o => o.Tables.Contains(table) && o.Id != sourceOrder.Id)
                    .OrderByDescending(o => o.OpenTime)
                    .FirstOrDefault()?.Id;

                // The split reply reads id_company_in_pos while get_bills reads company_id.
                var reqId = (string)data.req_id;
                // If no other order is found, newOrderId is null and ToString on the empty
                // nullable gives an empty new_bill_id.
                var responseData = JsonConvert.SerializeObject(new
                {
                    req_id = reqId,
                    status = "success",
                    id_company_in_pos = (string)data.id_company_in_pos,
                    action = "split_bills",
                    new_bill_id = newOrderId.ToString()
                }, Formatting.Indented);
                // Wrapped the same way as the get_bills reply, with data holding a JSON string.
                var natsObject = new JObject
                {
                    ["type"] = "liqpay_bills_request",
                    ["data"] = responseData
                };

                string natsJson = JsonConvert.SerializeObject(natsObject);
                byte[] dataNATS = System.Text.Encoding.UTF8.GetBytes(natsJson);
                natsConnection.Publish(NATS_TOPIC_PREFIX + "." + NATS_COMMON_TOPIC, dataNATS);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Неможливо розділити замовлення {orderId}: {ex.Message}");
            }
        }

        #endregion


        /// <summary>
        /// Buttons and the HTTP client are released first. The flag is set before the event so the
        /// woken thread sees disposed and leaves its loop. Join waits for that, and only then is
        /// the connection disposed, so it is not replaced after disposal.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            liqpayQrCodesHttpClient?.Dispose();
            disposed = true;
            keepAliveEvent.Set();
            natsThread?.Join();
            natsConnection?.Dispose();
        }
    }
}
