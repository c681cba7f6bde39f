using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Localization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Data.Organization.Sections;
using System.Xml.Serialization;
using LiqpayQRCodesPlugin.Properties;

namespace LiqpayQRCodesPlugin
{
    class LiqpayQRTests : IDisposable
    {
        LiqpayQRCodesPlugin plugin;

        /// <summary>
        /// Any step here throws rather than skipping: no open order, a non-product item, or a count
        /// other than one of payment types named "Liqpay" (case ignored).
        /// </summary>
        public static void TestSummaryTemporary(LiqpayQRCodesPlugin plugin)
        {

            // Получаем все залы
            IReadOnlyList<IRestaurantSection> sections = PluginContext.Operations.GetRestaurantSections();

            // Получем все точки продаж
            PluginContext.Operations.GetTerminalsGroupPointsOfSale(plugin.TERMINALS_GROUP);

            // Last throws InvalidOperationException when no order is New or Bill; otherwise it
            // takes the final match in the returned list.
            var order = PluginContext.Operations.GetOrders(false, false).Last(o => o.Status == OrderStatus.New || o.Status == OrderStatus.Bill);
            
            // The cast to IOrderProductItem throws InvalidCastException for any item that is not a
            // product item.
            foreach (var i in order.Items)
            {
                // Ищем станцию приготовления
                ICookingPlaceType cooking = ((IOrderProductItem)i).Product.CookingPlaceType;

                // Ищем точку продаж по станции приготовления
                Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(cooking);
            }

            //Выполняем программную авторизацию на ПОС-терминале под привилегированным пользователем по PIN-коду
            Resto.Front.Api.Data.Security.ICredentials credentialsUser = PluginContext.Operations.AuthenticateByPin(Settings.Default.ADMIN_PIN_CODE);

            // Выбираем тип оплаты по его имени
            Resto.Front.Api.Data.Payments.IPaymentType paymentType = PluginContext.Operations
                .GetPaymentTypes()
                .Single(pt => pt.Name.Equals("Liqpay", StringComparison.OrdinalIgnoreCase));

            // The external item is added for the full ResultSum, so this one item covers the whole
            // order.
            var organizationDetails = new OrganizationDetailsInfo(Guid.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            //Отмечаем в заказе внешнее платежное средство
            PluginContext.Operations.AddExternalPaymentItem(
                order.ResultSum,
                true,
                null,
                organizationDetails,
                paymentType,
                order,
                credentialsUser,
                null,
                null);
            // Runs after the external item is added, with the same credentials used to add it.
            PluginContext.Operations.PayOrder(order, false, credentialsUser);

            // Обходим список залов
            foreach (IRestaurantSection section in sections)
            {
                // Печатаем в консоль название текущего зала и его Id в одну строктку
                Console.WriteLine($"Зал: {section.Name} (Id: {section.Id})");

                // Обходим список столов данного зала и для каждого из них печатаем
                // в одну строчку его номер, имя, Id, количество посадочных мест и флаг активности
                foreach (ITable table in section.Tables)
                {
                    // Example output: "  Стол #5 'Terrace' (Id: …, мест: 4, активен: True)".
                    Console.WriteLine($"  Стол #{table.Number} '{table.Name}' " +
                        $"(Id: {table.Id}, мест: {table.SeatingCapacity}, " +
                        $"активен: {table.IsActive})");
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
