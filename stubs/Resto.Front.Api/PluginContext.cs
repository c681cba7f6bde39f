// Stand-in for the POS front host's plug-in SDK: the types and members that the plug-in uses,
// with no host logic. The host stand-in (stubs/FrontHost) sets PluginContext and implements
// IOperationService.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Localization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static ILog Log { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IRestaurant GetHostRestaurant();
        ITerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IPointOfSale> GetTerminalsGroupPointsOfSale(ITerminalsGroup terminalsGroup);
        IPointOfSale TryGetPointOfSaleByCookingPlaceType(ICookingPlaceType cookingPlaceType);
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        ITable GetTableById(Guid tableId);

        ICredentials AuthenticateByPin(string pin);
        IUser GetUser(ICredentials credentials);
        IReadOnlyList<IUser> GetUsers(bool includeDeleted);
        IReadOnlyList<IRole> GetUserRoles(IUser user);
        bool OpenPersonalSession(ICredentials credentials, IRole role, ITerminal terminal);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);

        IReadOnlyList<IOrder> GetOrders(bool includeRemoved = false, bool includeOnlyNotPaid = false);
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);

        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, CardPaymentItemAdditionalData additionalData,
            OrganizationDetailsInfo organizationDetails, IPaymentType paymentType, IOrder order, ICredentials credentials,
            string comment = null, IUser cashier = null);
        void UnprocessPayment(IOrder order, IPaymentItem payment, ICredentials credentials, string comment, bool silent);
        void DeleteExternalPaymentItem(IPaymentItem payment, IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IUser cashier = null);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

// These namespaces hold nothing that the plug-in calls; a type keeps them there for its usings.
namespace Resto.Front.Api.Attributes.JetBrains { internal static class Namespace { } }
namespace Resto.Front.Api.Data.View { internal static class Namespace { } }
namespace Resto.Front.Api.Extensions { internal static class Namespace { } }

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }
}

namespace Resto.Front.Api.Data.Devices
{
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Localization
{
    public interface ITerminalSettings
    {
        System.Globalization.CultureInfo Culture { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, string details) : base(message)
        {
            Details = details;
        }

        public string Details { get; }
    }
}
