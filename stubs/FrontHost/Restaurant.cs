// Stand-in for the POS front host: the restaurant it serves, read from restaurant.json and kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    public class Restaurant
    {
        public HostRestaurant HostRestaurant { get; set; }
        public Terminal Terminal { get; set; }
        public TerminalsGroup TerminalsGroup { get; set; }
        public string Culture { get; set; }
        public List<Section> Sections { get; set; }
        public List<PointOfSale> PointsOfSale { get; set; }
        public List<CookingPlaceType> CookingPlaceTypes { get; set; }
        public List<Product> Products { get; set; }
        public List<Role> Roles { get; set; }
        public List<User> Users { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
        public List<Order> Orders { get; set; }

        public IEnumerable<Table> Tables => Sections.SelectMany(s => s.Tables);

        public static Restaurant Load(string path)
        {
            var restaurant = JsonConvert.DeserializeObject<Restaurant>(File.ReadAllText(path));
            foreach (var product in restaurant.Products)
                product.CookingPlaceType = restaurant.CookingPlaceTypes.SingleOrDefault(c => c.Id == product.CookingPlaceTypeId);
            foreach (var order in restaurant.Orders)
                restaurant.Link(order);
            return restaurant;
        }

        // Resolves the ids that an order holds into the objects they name.
        private void Link(Order order)
        {
            order.Table = Tables.Single(t => t.Id == order.TableId);
            order.Waiter = Users.SingleOrDefault(u => u.Id == order.WaiterId);
            foreach (var item in order.Items)
            {
                item.Product = Products.Single(p => p.Id == item.ProductId);
                foreach (var modifier in item.Modifiers)
                    modifier.Product = Products.Single(p => p.Id == modifier.ProductId);
            }
        }
    }

    public class HostRestaurant : IRestaurant
    {
        public string CrmId { get; set; }
        public string IikoUid { get; set; }
        public bool UsePersonalRoles { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    public class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Table> Tables { get; set; }
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    public class Table : ITable
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public int SeatingCapacity { get; set; }
        public bool IsActive { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class CookingPlaceType : ICookingPlaceType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid? PointOfSaleId { get; set; }
    }

    public class Product : IProduct, IEconomicActivityNomenclatureCode
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid CookingPlaceTypeId { get; set; }
        public bool IsMarked { get; set; }
        [JsonIgnore] public CookingPlaceType CookingPlaceType { get; set; }
        ICookingPlaceType IProduct.CookingPlaceType => CookingPlaceType;
        IEconomicActivityNomenclatureCode IProduct.OuterEconomicActivityNomenclatureCode => IsMarked ? this : null;
    }

    public class Role : IRole
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Pin { get; set; }
        public string CellPhone { get; set; }
        public UserType Type { get; set; }
        public List<Guid> RoleIds { get; set; } = new List<Guid>();
    }

    public class Credentials : ICredentials
    {
        public Credentials(User user)
        {
            User = user;
        }

        public User User { get; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Payment : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public PaymentType Type { get; set; }
        public PaymentStatus Status { get; set; }
        public decimal Sum { get; set; }
        public CardPaymentItemAdditionalData AdditionalData { get; set; }
        IPaymentType IPaymentItem.Type => Type;
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; }
        public Guid TableId { get; set; }
        public Guid? WaiterId { get; set; }
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();
        public List<Discount> Discounts { get; set; } = new List<Discount>();
        public List<Payment> Payments { get; set; } = new List<Payment>();
        [JsonIgnore] public Table Table { get; set; }
        [JsonIgnore] public User Waiter { get; set; }

        /// <summary>
        /// An order here always has exactly one table, while a Front API order can be seated at
        /// several tables.
        /// </summary>
        IReadOnlyList<ITable> IOrder.Tables => new[] { Table };
        IUser IOrder.Waiter => Waiter;
        IReadOnlyList<IOrderCookingItem> IOrder.Items => Items;
        IReadOnlyList<IDiscountItem> IOrder.AppliedDiscounts => Discounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;

        public decimal FullSum => Items.Where(i => !i.Deleted)
            .Sum(i => i.Cost + i.Modifiers.Sum(m => m.Price * m.Amount));

        public decimal ResultSum => FullSum - Discounts.Sum(d => d.DiscountSumByOrderItemId.Values.Sum());
    }

    public class OrderItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ProductId { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public bool Deleted { get; set; }
        public string CommodityMark { get; set; }
        public bool MarkingCodeScanSkipped { get; set; }
        public List<Modifier> Modifiers { get; set; } = new List<Modifier>();
        [JsonIgnore] public Product Product { get; set; }

        public decimal Cost => Price * Amount;
        IProduct IOrderProductItem.Product => Product;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
    }

    public class Modifier : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ProductId { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        [JsonIgnore] public Product Product { get; set; }
        IProduct IOrderModifierItem.Product => Product;
    }

    public class Discount : IDiscountItem
    {
        public string Name { get; set; }
        public Dictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; } = new Dictionary<Guid, decimal>();
        IReadOnlyDictionary<Guid, decimal> IDiscountItem.DiscountSumByOrderItemId => DiscountSumByOrderItemId;
    }
}
