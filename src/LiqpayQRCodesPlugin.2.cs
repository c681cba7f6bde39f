/*
 * Connects a Resto Front POS terminal to a NATS message broker so that remote requests can read,
 * split and pay the bills on a table. The constructor opens a personal session, loads localized
 * messages, creates the HTTP client and buttons, and then starts a background thread. That thread
 * subscribes to a per-terminal topic and routes each JSON message by its action field to
 * GetBillsByTableId, PayBills or SplitBills. Replies are published on one shared response topic.
 * Dispose stops the thread through the shared disposed flag and keepAliveEvent, and only then
 * releases the connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Fluent;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using LiqpayQRCodesPlugin.Properties;
using System.Collections.Generic;
using System.Reflection;
using NATS.Client;
using System.Net.NetworkInformation; 

namespace LiqpayQRCodesPlugin
{
    /// <summary>
    /// Plugin entry point; the host creates it and calls Dispose on unload, which is the only path
    /// that ends the NATS thread.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class LiqpayQRCodesPlugin : IFrontPlugin, IDisposable


    {
        public const string PLUGIN_NAME = "LiqpayQRCodes";
        private Resto.Front.Api.Data.Organization.ITerminal TERMINAL;
        public Resto.Front.Api.Data.Organization.ITerminalsGroup TERMINALS_GROUP;
        
        public const string NATS_SERVER_URL = "nats://NATS_AUTH_TOKEN@broker.example:65322";
        /// <summary>
        /// Shared prefix for the inbound per-terminal subscription topic and for the outbound
        /// response topic.
        /// </summary>
        public const string NATS_TOPIC_PREFIX = "syrve.liqpayqr";
        /// <summary>
        /// Joined to the prefix with a dot to form the single topic that every response is
        /// published on.
        /// </summary>
        public const string NATS_COMMON_TOPIC = "response-queue";
        /// <summary>
        /// Background thread that runs OnThreadNATS; Dispose joins it before disposing the
        /// connection.
        /// </summary>
        private Thread natsThread;
        private ConnectionFactory natsConnectionFactory = new ConnectionFactory();
        /// <summary>
        /// Replaced on every pass of the connect loop, and used by the message handlers to publish
        /// replies.
        /// </summary>
        private IConnection natsConnection;
        /// <summary>
        /// Starts unsignaled, so the NATS thread sleeps here after subscribing until Dispose sets
        /// it.
        /// </summary>
        private readonly AutoResetEvent keepAliveEvent = new AutoResetEvent(false);
        /// <summary>
        /// Volatile so that the NATS thread sees the flag that Dispose sets on another thread and
        /// leaves its loop.
        /// </summary>
        private volatile bool disposed;

        public RenviNo.SyrvePOS.SmartGuardPlugin.TranslationService l10n;
        public LiqpayQRCodesHttpClient liqpayQrCodesHttpClient;

        /// <summary>
        /// Cultures that have bundled message resources; any other host culture keeps the default
        /// locale.
        /// </summary>
        private string[] LOCALES = new[] { "en", "uk", "ru" };
        /// <summary>
        /// GetBillsByTableId reads this list, so it must be filled before any get_bills message
        /// arrives.
        /// </summary>
        public List<Receiver> ACTUAL_RECEIVERS;

        private string locale = Settings.Default.DEFAULT_LOCALE;

        /// <summary>
        /// Disposables owned by the plugin; Dispose pops them, so they are released in reverse
        /// order of creation.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        public LiqpayQRCodesPlugin()
        {
            // The API assembly version is logged once at startup.
            string apiVersion = typeof(PluginContext).Assembly.GetName().Version.ToString();
            PluginContext.Log.Info("Версія поточної бібліотеки API: " + apiVersion);


            TERMINAL = Resto.Front.Api.PluginContext.Operations.GetHostTerminal();
            TERMINALS_GROUP = Resto.Front.Api.PluginContext.Operations.GetHostTerminalsGroup();




            // Runs before anything else that needs user rights, using the admin PIN from settings.
            EnsurePersonalSessionOpen(Settings.Default.ADMIN_PIN_CODE); // Открытие персональной смены



            setupLocalization();



            // Must be created before StartThreadNATS, because the NATS thread builds its
            // subscription topic from composeOCID on this client.
            liqpayQrCodesHttpClient = new LiqpayQRCodesHttpClient(this);
            

            subscriptions.Push(new PluginButtons(this));



            // Started last, so that the message handlers find the localization, the client and the
            // buttons already set up.
            StartThreadNATS();

        }

        /// <summary>
        /// Authenticates with the given PIN and opens a personal session, taking the user's first
        /// role when the restaurant uses personal roles. If that user has no roles, First throws
        /// and the constructor fails. The outcome is only logged; a false result does not stop
        /// startup.
        /// </summary>
        private void EnsurePersonalSessionOpen(string pin)
        {
            var operations = PluginContext.Operations;

            // Аутентификация по PIN-коду для получения прав пользователя
            var userCredentials = operations.AuthenticateByPin(pin);

            IRole roleToUse = null;
            var useRoles = operations.GetHostRestaurant().UsePersonalRoles;

            // Если используются роли, выбираем подходящую
            if (useRoles)
            {
                var user = operations.GetUser(userCredentials);
                roleToUse = operations.GetUserRoles(user).First(); // Назначается первая доступная роль
            }

            // Открытие персональной смены
            var result = operations.OpenPersonalSession(userCredentials, roleToUse, null);

            if (result)
            {
                PluginContext.Log.Info("Персональная смена открыта или уже была открыта.");
            }
            else
            {
                PluginContext.Log.Error("Не удалось открыть персональную смену.");
            }
        }

        private void setupLocalization()
        {
            // The parent culture gives the neutral language; for example a host in uk-UA yields
            // "uk", which is in LOCALES, while de-DE yields "de" and leaves the default locale in
            // place.
            string lang = Resto.Front.Api.PluginContext.Operations.GetHostTerminalSettings().Culture.Parent.ToString();
            if (Array.IndexOf(LOCALES, lang) != -1)
            {
                locale = lang;
            }
            
            Fluent.Net.MessageContext messages = GetMessages(locale);

            // The translation service gets one message context. GetMessages returns null when the
            // resource is missing or unreadable, and that null is passed on as it is.
            l10n = new RenviNo.SyrvePOS.SmartGuardPlugin.TranslationService(new Fluent.Net.MessageContext[] {messages});

        }

        /// <summary>
        /// Looks up a non-public static resource property named after the language plus "_ftl"; for
        /// "uk" that is uk_ftl. Its bytes are read as Fluent source. Parse errors are logged one by
        /// one, and the context is still returned with the messages that did parse. The method
        /// returns null when the property is absent or is not a byte array.
        /// </summary>
        private static Fluent.Net.MessageContext GetMessages(string lang)
        {
            PropertyInfo localeStringsProperty = typeof(Properties.Resources).GetProperty(lang + "_ftl", BindingFlags.NonPublic | BindingFlags.Static);

            if (localeStringsProperty != null)
            {
                byte[] data = localeStringsProperty.GetValue(null, null) as byte[];
                if (data != null)
                {
                    using (Stream stream = new MemoryStream(data))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // Isolation marks are turned off, so formatted strings carry no extra bidi
                        // characters around placeholders.
                        Fluent.Net.MessageContextOptions options = new Fluent.Net.MessageContextOptions { UseIsolating = false };

                        Fluent.Net.MessageContext msgContext = new Fluent.Net.MessageContext(lang, options);

                        foreach (Fluent.Net.ParseException parseException in msgContext.AddMessages(reader))
                        {
                            Resto.Front.Api.PluginContext.Log.Error(parseException.Message);
                        }
                        return msgContext;
                    }
                }
                else
                {
                    Resto.Front.Api.PluginContext.Log.Error($"Ресурс {lang}_ftl не является файлом.");
                }
            }
            else
            {
                Resto.Front.Api.PluginContext.Log.Error($"Ресурс {lang}_ftl не найден.");
            }
            return null;
        }



        /// <summary>
        /// Runs the broker loop on its own single-threaded apartment thread, so the plugin
        /// constructor returns without waiting for the connection.
        /// </summary>
        public void StartThreadNATS()
        {
            natsThread = new Thread(OnThreadNATS);
            natsThread.SetApartmentState(ApartmentState.STA);
            natsThread.Start();
        }

        /// <summary>
        /// Connect loop: it connects, subscribes and then blocks on keepAliveEvent. Short drops are
        /// left to the client's own reconnect options. When connecting or subscribing throws, the
        /// loop logs, waits 2 seconds and tries again, until Dispose sets disposed and wakes the
        /// wait.
        /// </summary>
        public void OnThreadNATS()
        {
            Options opts = ConnectionFactory.GetDefaultOptions(null);
            // The URL comes from settings, not from the constant declared on the class.
            opts.Url = Settings.Default.NATS_SERVER_URL;

            opts.AllowReconnect = true; // Автоматичне з'єднання
            // With unlimited reconnects the client keeps the same connection through outages, so
            // the outer loop is only needed when the first connect fails.
            opts.MaxReconnect = Options.ReconnectForever;  // Безлімітне перепідключення
            opts.ReconnectWait = 2000; // Чекати 2 секунди перед спробою
            opts.PingInterval = 5000;  // Перевіряти зв'язок кожні 5 секунд
            opts.Timeout = 2000;       // Таймаут підключення

            while (!disposed)
            {
                try
                {
                    Resto.Front.Api.PluginContext.Log.Info("Подключаюсь к NATS...");
                    natsConnection = natsConnectionFactory.CreateConnection(opts);


                    // Each terminal listens on prefix + "." + its composed id, so it receives only
                    // requests that name it.
                    String topic = $"{NATS_TOPIC_PREFIX}." + liqpayQrCodesHttpClient.composeOCID();               
                    IAsyncSubscription subscription = natsConnection.SubscribeAsync(topic);
                    
                    // Every message is UTF-8 JSON with an action field. Unknown actions fall
                    // through the switch and are ignored. Any exception, including missing fields
                    // or a bad Guid, is logged here, so one bad message does not end the
                    // subscription.
                    subscription.MessageHandler += (sender, msgArgs) =>
                    {
                        try
                        {
                            var messageJson = Encoding.UTF8.GetString(msgArgs.Message.Data);
                            Resto.Front.Api.PluginContext.Log.Info($"Получено сообщение: {messageJson}");
                            dynamic msg = Newtonsoft.Json.JsonConvert.DeserializeObject(messageJson);

                            switch (msg.action.ToString())
                            {
                                case "get_bills":
                                    // table_id must be a Guid string; otherwise the Guid
                                    // constructor throws and the catch below logs the error.
                                    Guid tableId = new Guid(msg.table_id.ToString()); // Конвертация строки в Guid
                                    string companyId = msg.company_id.ToString();
                                    string reqId = msg.req_id.ToString();
                                    
                                    
                                    GetBillsByTableId(tableId, companyId, reqId);
                                    break;

                                case "pay_bills":
                                    PayBills(msg);
                                    break;
                                case "split_bills":
                                    SplitBills(msg);
                                    break;
                            }


                        }
                        catch (Exception ex)
                        {
                            Resto.Front.Api.PluginContext.Log.Error($"Ошибка обработки сообщения NATS: {ex.Message}");
                        }
                    };

                    // Async subscriptions deliver nothing until Start is called, so the handler is
                    // attached first.
                    subscription.Start();
                    Resto.Front.Api.PluginContext.Log.Info("NATS подключён и подписка активна.");

                    // Returns only when Dispose sets the event; the while condition then sees
                    // disposed is true and the thread exits.
                    keepAliveEvent.WaitOne(); // Блокировка потока до закрытия

                }
                catch (NATSConnectionException ex)
                {
                    Resto.Front.Api.PluginContext.Log.Error($"Ошибка NATS соединения: {ex.Message}");
                    // This fixed pause keeps a failing broker from being retried in a tight loop.
                    Thread.Sleep(2000); // Ждать перед переподключением
                }
                catch (Exception ex)
                {
                    Resto.Front.Api.PluginContext.Log.Error($"Неожиданная ошибка NATS: {ex.Message}");
                    Thread.Sleep(2000);
                }
            }
        }



        /// <summary>
        /// Logs the number and status of every order that has the given table among its tables; it
        /// returns nothing.
        /// </summary>
        public void GetOrdersByTableId(Guid tableId)
        {
            IOperationService operations = Resto.Front.Api.PluginContext.Operations;

            ITable table = operations.GetTableById(tableId); 

            // Получаем все заказы и фильтруем по таблице
            IEnumerable<IOrder> orders = operations
                .GetOrders(false, true)
                .Where(o => o.Tables != null && o.Tables.Any(t => t.Id == tableId))
                .ToList();

            // Логирование
            foreach (var order in orders)
            {
                Resto.Front.Api.PluginContext.Log.Info($"Order #{order.Number}, Status: {order.Status}");
            }

          
        }



/// <summary>
/// Builds the bill list for one table and publishes it as a get_bills reply. Only orders in New or
/// Bill status that have a waiter are included. Each bill carries its undeleted product lines that
/// map to a known receiver, plus the priced modifiers of those lines. The same response is also
/// returned as an indented JSON string.
/// </summary>
public object GetBillsByTableId(Guid tableId, string companyId, string reqId)
        {

            decimal discountAmount;


            var billList = PluginContext.Operations.GetOrders(false, true)
            .Where(o =>
                o.Tables != null && o.Tables.Any(t => t.Id == tableId) &&
                (o.Status == OrderStatus.New || o.Status == OrderStatus.Bill) &&
                o.Waiter != null
            )
            .ToList()
            .Select(order =>
            {



                //  здесь для каждой позиции ищем скидку и сохраняем в ассоциативном массиве orderItemDiscounts 
                Dictionary<Guid, decimal> orderItemDiscounts = new Dictionary<Guid, decimal>();
                // One item can receive several discounts, so the per-item sums of all applied
                // discounts are added up; for example 5 and 3 on the same item give 8.
                foreach (IAppliedDiscountItem discount in order.AppliedDiscounts)
                {

                    if (discount.DiscountSumByOrderItemId != null)
                    {
                        foreach (KeyValuePair<Guid, decimal> kvp in discount.DiscountSumByOrderItemId)
                        {

                            //на этом объекте может быть несколько скидок на одну позицию
                            //если уже есть добавляем
                            if (orderItemDiscounts.ContainsKey(kvp.Key))
                            {
                                orderItemDiscounts[kvp.Key] += kvp.Value;
                            }
                            //если новая делаем новую
                            else
                            {
                                orderItemDiscounts[kvp.Key] = kvp.Value;
                            }


                        }
                    }

                }




                List<object> billStack = new List<object>();




                foreach (var item in order.Items.OfType<IOrderProductItem>().Where(item => !item.Deleted).ToList())
                {

                    discountAmount = 0M;
                    // Items without a discount keep 0, because TryGetValue writes the default
                    // value when the key is missing.
                    orderItemDiscounts.TryGetValue(item.Id, out discountAmount);


                        string receiverId = "";
                        // The receiver is the point of sale bound to the product's cooking place
                        // type; when there is none, receiverId stays empty.
                        string pointOfSaleId = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(item.Product.CookingPlaceType)?.Id.ToString();



                    if (pointOfSaleId != null) { receiverId = pointOfSaleId; };



                    // Lines whose receiver id matches no entry in ACTUAL_RECEIVERS are left out of
                    // the bill entirely, together with their modifiers.
                    if (ACTUAL_RECEIVERS.Any(r => r.id.ToString() == receiverId))
                    {
                        billStack.Add(new
                        {
                            name = item.Product.Name,
                            guid = item.Id.ToString(),
                            amount = item.Price,
                            sum = item.Cost,
                            discount = discountAmount,
                            quantity = (double)item.Amount,
                            receiver_id = receiverId,
                        });

                        // модификаторы тоже добавляем если не передавать в товаре - он не отбивается по комиссии
                        if (item.AssignedModifiers != null)
                        {
                            // Only modifiers with a positive price become lines. Each is shown
                            // with a "+ " prefix and the parent's receiver, its sum is price times
                            // amount, and it carries no discount.
                            foreach (var mod in item.AssignedModifiers.Where(m => m.Price > 0))
                            {
                                billStack.Add(new
                                {
                                    name = "+ " + mod.Product.Name,
                                    guid = mod.Id.ToString(),
                                    amount = mod.Price,
                                    sum = mod.Price * mod.Amount,
                                    discount = 0.0M,
                                    quantity = (double)mod.Amount,
                                    receiver_id = receiverId
                                });
                            }

                        }

                    }
                }



                // Gross and net come from FullSum and ResultSum, so they cover the whole order,
                // including lines filtered out above.
                return new
                {
                    bill_id = order.Id.ToString(),
                    bill_number = order.Number.ToString(),
                    bill_amount_gross = order.FullSum,
                    bill_amount_net = order.ResultSum,
                    employee_id = order.Waiter?.Id.ToString(),
                    table_active = true,
                    bill_stack = Enumerable.Reverse(billStack).ToList()
                };
            })
            .ToList();


            var response = new
            {
                req_id = reqId,
                result = "success",
                id_company_in_pos = companyId,
                action = "get_bills",
                table_id = tableId.ToString(),
                data = billList
            };




            //отправка сообщения
                string responseJson = Newtonsoft.Json.JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);

                // The reply is nested: the indented response JSON is stored as a string under
                // "data", beside a "type" field.
                var payload = new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "liqpay_bills_request",
                    ["data"] = responseJson
                };

                string payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(payloadJson);
                // Published on the shared response topic, not on the terminal's own topic.
                natsConnection.Publish($"{NATS_TOPIC_PREFIX}." + NATS_COMMON_TOPIC, byteArray);




            return Newtonsoft.Json.JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Splits the order named by bill_id between cash registers and pays each resulting order
        /// in turn. The bool result of each payment is not checked. Any exception, from a bad
        /// bill_id inside the try or from the split, is logged with the bill id. A bad bill_id Guid
        /// throws before the try and is caught by the message handler instead.
        /// </summary>
        public void PayBills(dynamic data)
        {

            Guid billId = new Guid(data.bill_id.ToString());


            try
            {

              

                var credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.ADMIN_PIN_CODE);
                var sourceOrder = PluginContext.Operations.GetOrderById(billId);


                // Each returned order holds the lines of a single cash register, and each is paid
                // separately below.
                IList<IOrder> splitOrders = PluginContext.Operations.SplitOrderBetweenCashRegisters(sourceOrder, credentials);

                foreach (IOrder newOrder in splitOrders)
                {
                    PayBillWithSingleCookingPlace(newOrder, data);

                }

            }
            catch (Exception ex)
            {
                Resto.Front.Api.PluginContext.Log.Error($"Неможливо сплатити початкове замовлення {billId}: {ex.Message}");
                
            }



        }






         


        /// <summary>
        /// Pays one order in full with the payment type whose name matches the literal, ignoring
        /// case. Earlier payments of that type are first unprocessed if they were processed, then
        /// deleted. The order is re-read after every change. The method returns false and logs when
        /// any step throws.
        /// </summary>
        public bool PayBillWithSingleCookingPlace(IOrder order, dynamic data)
        {

            // Re-read by id because the split and earlier payments change the order after the
            // caller got it.
            order = PluginContext.Operations.GetOrderById(order.Id); //обновляем состояние счета
            try
            {

                IPaymentType paymentType = PluginContext.Operations
                .GetPaymentTypes() 
                    .Single(pt => string.Equals(pt.Name, "PrivatQR", StringComparison.OrdinalIgnoreCase));

                var organizationDetailsInfo = new OrganizationDetailsInfo(Guid.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                var credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.ADMIN_PIN_CODE);

            
                //удаляем существующий если есть
                foreach (var payment in order.Payments.Where(p => p.Type.Id == paymentType.Id).ToList())
                {
                    // Only processed payments are unprocessed before deletion; failures of either
                    // step are logged as warnings and the loop goes on.
                    if (payment.Status == PaymentStatus.Processed)
                    {
                        try
                        {
                            Resto.Front.Api.PluginContext.Log.Info($"Анпроцессінг попереднього платежу {payment.Id}");

                            //анпроцессим
                        PluginContext.Operations.UnprocessPayment(order, payment, credentials);
                        }
                        catch (Exception ex)
                        {
                            Resto.Front.Api.PluginContext.Log.Warn($"Невдалий анпроцессінг платежу {payment.Id}: {ex.Message}");
                        }
                    }

                    //обновляем состояние счета чтобы не поймать пула ревизий
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    try
                    {
                        Resto.Front.Api.PluginContext.Log.Info($"Видаляємо попередній платіж {payment.Id}");

                        //удаляем платеж
                        PluginContext.Operations.DeleteExternalPaymentItem(payment, order, credentials);
                    }
                    catch (Exception ex)
                    {
                        Resto.Front.Api.PluginContext.Log.Warn($"Невдале видалення платежу {payment.Id}: {ex.Message}");
                    }
                    //обновляем состояние счета чтобы не поймать пула ревизий
                    order = PluginContext.Operations.GetOrderById(order.Id);



                }




                //добаление платежа
                PluginContext.Operations.AddExternalPaymentItem(order.ResultSum, true, null, organizationDetailsInfo, paymentType, order, credentials);

                    //Оплачиваем его, счет должен перейти в статус Закрыт
                    PluginContext.Operations.PayOrder(order, false, credentials, null);

                

            }
            catch (PaymentActionFailedException ex)
            {

                // Payment failures carry extra details, which are logged apart from the generic
                // error below.
                Resto.Front.Api.PluginContext.Log.Error(
                    $"Неможливо додати платіж до замовлення {order.Id}: {ex.Message}. Деталі: {ex.Details}"
                );
                return false;
            }
            catch (Exception ex)
            {
                Resto.Front.Api.PluginContext.Log.Error(
                    $"Неможливо додати платіж до замовлення {order.Id}: {ex.Message}"
                );
                return false;

            }
             return true;
        }




        /// <summary>
        /// Moves the requested items from the order named by bill_id into a new order on that
        /// order's first table, with the same waiter and one new guest. All edits go into one edit
        /// session and are submitted together. It then replies on the response topic with the new
        /// order's id. Errors after bill_id is parsed are logged.
        /// </summary>
        public void SplitBills(dynamic data)
        {
            Guid billId = new Guid(data.bill_id.ToString());

            try
            {
                var sourceOrder = PluginContext.Operations.GetOrderById(billId);

                if (sourceOrder == null)
                {
                    throw new InvalidOperationException($"Order {billId} not found");
                }

                var credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.ADMIN_PIN_CODE);
                var editSession = PluginContext.Operations.CreateEditSession();

                var table = sourceOrder.Tables.First();
                var newOrder = editSession.CreateOrder(table);
                var guest = editSession.AddOrderGuest(null, newOrder);

                editSession.ChangeOrderWaiter(newOrder, sourceOrder.Waiter);

                // items_to_split is an array of objects with item_id, a Guid string, and cnt, an
                // integer count of units to move.
                var itemIds = ((IEnumerable<object>)data.items_to_split)
            .Select(item =>
            {
                var itemId = Guid.Parse((string)((dynamic)item).item_id);
                return (itemId: itemId, cnt: (int)((dynamic)item).cnt);
            })
            .ToList();

                foreach (var (itemId, cnt) in itemIds)
                {
                    var item = sourceOrder.Items
                        .OfType<IOrderCookingItem>()
                        .FirstOrDefault(i => i.Id == itemId);

                    // An id that is missing or not a cooking item is skipped with a warning; the
                    // other items are still moved.
                    if (item == null)
                    {
                        PluginContext.Log.Warn($"Item {itemId} not found in order {billId}");
                        continue;
                    }
                    IOrderCookingItemStub itemToMove = item;
                    // A partial count is split off first; for example amount 3 and cnt 1 moves one
                    // unit and leaves two. When cnt equals or exceeds the amount, the whole item
                    // moves. The amount is cut to an integer, so amount 2.5 with cnt 2 also moves
                    // the whole item.
                    if (cnt < (int)item.Amount)
                    {
                        itemToMove = editSession.SplitOrderCookingItem(cnt, sourceOrder, item);
                    }
                    editSession.MoveOrderItemToAnotherOrder(itemToMove, sourceOrder, guest, newOrder);
                }

                // Nothing changes in the POS until this submit, and the edits are sent together.
                PluginContext.Operations.SubmitChanges(editSession, credentials);

                // The new order's id is found again after submit by taking the most recently
                // opened other order on the same table. It is null when none exists, and it is
                // then sent as an empty table_id.
                Guid? newOrderId = PluginContext.Operations.GetOrders(false, false)
              .Where(o => o.Tables.Contains(table) && o.Id != sourceOrder.Id)
              .OrderByDescending(o => o.OpenTime)
              .FirstOrDefault()?.Id;

                var successResponse = new
                {
                    req_id = (string)data.req_id,
                    result = "success",
                    id_company_in_pos = (string)data.id_company_in_pos,
                    action = "split_bills",
                    table_id = Convert.ToString(newOrderId),
                };

                string responseJson = Newtonsoft.Json.JsonConvert.SerializeObject(successResponse, Newtonsoft.Json.Formatting.Indented);

                var payload = new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "liqpay_bills_request",
                    ["data"] = responseJson
                };

                string payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(payloadJson);
                natsConnection.Publish($"{NATS_TOPIC_PREFIX}." + NATS_COMMON_TOPIC, byteArray);




            }
            catch (Exception ex)
            {
                Resto.Front.Api.PluginContext.Log.Error($"Неможливо розділити замовлення {billId}: {ex.Message}");
            }
        }



        /// <summary>
        /// Releases the buttons and client, then stops the NATS thread. disposed is set before the
        /// event is signaled, so the woken loop exits instead of reconnecting. Join waits for the
        /// thread, including any 2-second retry pause in progress, before the connection is
        /// disposed.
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
