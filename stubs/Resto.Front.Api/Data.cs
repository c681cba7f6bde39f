// Stand-in for the POS front host's plug-in SDK: the data the host hands to plug-ins.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string CrmId { get; }
        string IikoUid { get; }
        bool UsePersonalRoles { get; }
    }

    public interface ITerminal
    {
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
    }

    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        string Name { get; }
        int Number { get; }
        int SeatingCapacity { get; }
        bool IsActive { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface ICookingPlaceType
    {
    }

    public interface IProduct
    {
        string Name { get; }
        ICookingPlaceType CookingPlaceType { get; }
        IEconomicActivityNomenclatureCode OuterEconomicActivityNomenclatureCode { get; }
    }

    public interface IEconomicActivityNomenclatureCode
    {
        bool IsMarked { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IRole
    {
    }

    public enum UserType
    {
        WAITER,
        OTHER
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string CellPhone { get; }
        UserType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IOrder : Editors.Stubs.IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        IReadOnlyList<ITable> Tables { get; }
        IUser Waiter { get; }
        IReadOnlyList<IOrderCookingItem> Items { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCookingItem : Editors.Stubs.IOrderCookingItemStub
    {
        Guid Id { get; }
        decimal Amount { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        string CommodityMark { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
    }

    public interface IDiscountItem
    {
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus
    {
        New,
        Processed
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        PaymentStatus Status { get; }
    }

    public class CardPaymentItemAdditionalData
    {
        public CardPaymentItemAdditionalData(string cardNumber, string customData, string paymentSystem)
        {
            CardNumber = cardNumber;
            CustomData = customData;
            PaymentSystem = paymentSystem;
        }

        public string CardNumber { get; }
        public string CustomData { get; }
        public string PaymentSystem { get; }
    }

    public class OrganizationDetailsInfo
    {
        public OrganizationDetailsInfo(Guid id, string name, string inn, string kpp, string address, string phone,
            string bankName, string bankBik, string bankAccount, string correspondentAccount, string okpo)
        {
        }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    using Resto.Front.Api.Data.Orders;

    public interface IOrderStub
    {
        Guid Id { get; }
    }

    public interface IOrderGuestItemStub
    {
    }

    public interface IOrderCookingItemStub
    {
    }

    public interface IEditSession
    {
        IOrderStub CreateOrder(ITable table);
        IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        void ChangeOrderWaiter(IOrderStub order, IUser waiter);
        IOrderCookingItemStub SplitOrderCookingItem(decimal amount, IOrder order, IOrderCookingItem item);
        void MoveOrderItemToAnotherOrder(IOrderCookingItemStub item, IOrder sourceOrder, IOrderGuestItemStub guest, IOrderStub targetOrder);
        void SkipScanningOrderItemMarkingCode(IOrder order, IOrderProductItem item);
    }
}
