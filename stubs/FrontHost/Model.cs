/*
 * Stands in for the restaurant front program: its data (restaurant, terminals, sections, products,
 * payment types, users, cash registers, shifts and orders), held in memory and seeded from
 * seed.json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Newtonsoft.Json;

namespace FrontHost
{
    internal sealed class Seed
    {
        public Restaurant Restaurant { get; set; }
        public List<Terminal> Terminals { get; set; }
        public List<Section> Sections { get; set; }
        public List<TaxCategory> TaxCategories { get; set; }
        public List<Product> Products { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
        public List<User> Users { get; set; }

        [JsonIgnore] public TerminalsGroup Group { get; private set; }

        public static Seed Load(string path)
        {
            var seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(path));
            seed.Group = new TerminalsGroup { Restaurant = seed.Restaurant, MainTerminal = seed.Terminals.Single(t => t.IsMain) };
            foreach (var terminal in seed.Terminals)
                terminal.Group = seed.Group;
            foreach (var product in seed.Products)
            {
                product.TaxCategory = seed.TaxCategories.SingleOrDefault(c => c.Name == product.Tax);
                product.MeasuringUnit = new MeasuringUnit { Name = product.Unit };
            }
            var taxMapping = seed.TaxCategories
                .Select(c => new TaxCategoryToFiscalRegisterTaxItem { TaxCategoryId = c.Id, TaxId = c.TaxId }).ToList();
            var paymentMapping = seed.PaymentTypes
                .Select(p => new PaymentTypeToFiscalRegisterPaymentTypeId { PaymentType = p, FiscalRegisterPaymentTypeId = p.FiscalId }).ToList();
            foreach (var register in seed.Terminals.Select(t => t.CashRegister))
            {
                register.TaxCategoryToFiscalRegisterTaxItems = taxMapping;
                register.PaymentTypeToFiscalRegisterPaymentTypeIds = paymentMapping;
            }
            return seed;
        }

        public Product FindProduct(string name)
        {
            return Products.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"No product \"{name}\".");
        }
    }

    internal sealed class Restaurant : IRestaurant, IAddress, ICurrency
    {
        public string LegalName { get; set; }
        public string LegalAddress { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string TaxId { get; set; }
        public string AccountingReasonCode { get; set; }
        public string DepartmentCode { get; set; }
        public string RegistrationNumber { get; set; }
        public string CurrencySymbol { get; set; }

        [JsonIgnore] public IAddress LegalAddressDetailed => this;
        [JsonIgnore] public ICurrency Currency => this;
        [JsonIgnore] public NumberFormatInfo FormatInfo => new NumberFormatInfo { CurrencySymbol = CurrencySymbol };
    }

    internal sealed class TerminalsGroup : ITerminalsGroup
    {
        public IRestaurant Restaurant { get; set; }
        public ITerminal MainTerminal { get; set; }
    }

    internal sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsMain { get; set; }
        /// <summary>The loopback port its front program takes external operation calls on.</summary>
        public int Port { get; set; }
        public CashRegisterInfo CashRegister { get; set; }
        [JsonIgnore] public ITerminalsGroup Group { get; set; }
    }

    internal sealed class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        [JsonIgnore] public IReadOnlyList<TaxCategoryToFiscalRegisterTaxItem> TaxCategoryToFiscalRegisterTaxItems { get; set; }
        [JsonIgnore] public IReadOnlyList<PaymentTypeToFiscalRegisterPaymentTypeId> PaymentTypeToFiscalRegisterPaymentTypeIds { get; set; }
    }

    internal sealed class PointOfSale : IPointOfSale
    {
        public string Name { get; set; }
        public ICashRegisterInfo CashRegister { get; set; }
    }

    internal sealed class Section : IRestaurantSection
    {
        public string Name { get; set; }
        [JsonProperty("Tables")] public List<int> TableNumbers { get; set; }
        public string BillPrinter { get; set; }
        [JsonIgnore] public IReadOnlyCollection<ITable> Tables => TableNumbers.Select(n => new Table(n)).ToList();
    }

    internal sealed class Table : ITable, IEquatable<Table>
    {
        public Table(int number) => Number = number;
        public int Number { get; }
        public bool Equals(Table other) => other != null && other.Number == Number;
        public override bool Equals(object obj) => Equals(obj as Table);
        public override int GetHashCode() => Number;
    }

    internal sealed class TaxCategory : ITaxCategory
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public decimal? VatPercent { get; set; }
        public string TaxId { get; set; }
    }

    internal sealed class MeasuringUnit : IMeasuringUnit
    {
        public string Name { get; set; }
    }

    internal sealed class Product : IProduct
    {
        public string Number { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public string Tax { get; set; }
        public string Unit { get; set; }
        [JsonIgnore] public ITaxCategory TaxCategory { get; set; }
        [JsonIgnore] public IMeasuringUnit MeasuringUnit { get; set; }
    }

    internal sealed class PaymentType : IPaymentType
    {
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public string FiscalId { get; set; }
    }

    internal sealed class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    internal sealed class User : IUser, IAuthCredentials
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Code { get; set; }
        public string TaxpayerId { get; set; }
    }

    internal sealed class CafeSession : ICafeSession
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public ICashRegisterInfo CashRegister { get; set; }
    }

    internal sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public DateTime OpenTime { get; } = DateTime.Now;
        public int ShiftNumber { get; set; }
        public bool IsPaid { get; set; }
        public bool IsBilled { get; set; }
        public bool IsRefunded { get; set; }
        /// <summary>The cheque the order was paid with.</summary>
        public Brarovo.Front.Api.Data.Device.Tasks.ChequeTask PaidCheque { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; }
        public List<OrderItem> ItemList { get; } = new List<OrderItem>();
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public List<PaymentItem> DonationList { get; } = new List<PaymentItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        public Guid? GroupOrderId => null;
        public Guid? StornedOrderId => null;

        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public IReadOnlyList<IPaymentItem> Donations => DonationList;
        public decimal ResultSum => ItemList.Sum(i => i.TotalSum);
        /// <summary>What the guest pays: the items and the tips.</summary>
        public decimal DueSum => ResultSum + DonationList.Sum(d => d.Sum);
    }

    /// <summary>
    /// A modifier added to an item, counted per unit of the item.
    /// </summary>
    internal sealed class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Price => Product.Price;
        public decimal Amount { get; set; }
        public decimal ResultSum => Price * Amount;
        public bool Deleted { get; set; }
    }

    internal abstract class OrderItem : IOrderRootItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Printed { get; set; }
        public abstract decimal ResultSum { get; }
        public abstract IEnumerable<ModifierItem> AllModifiers { get; }
        public decimal TotalSum => ResultSum + AllModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
        public abstract string Title { get; }
    }

    internal sealed class ProductItem : OrderItem, IOrderProductItem
    {
        public IProduct Product { get; set; }
        public decimal Price => Product.Price;
        public decimal Amount { get; set; }
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
        public override decimal ResultSum => Price * Amount;
        public override IEnumerable<ModifierItem> AllModifiers => Modifiers;
        public override string Title => $"{Amount} x {Product.Name}";
    }

    internal sealed class CompoundComponent : IOrderCompoundItemComponent
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum { get; set; }
        public List<ModifierItem> ModifierList { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> Modifiers => ModifierList;
    }

    internal sealed class CompoundItem : OrderItem, IOrderCompoundItem
    {
        public decimal Amount { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        public CompoundComponent Primary { get; set; }
        public CompoundComponent Secondary { get; set; }
        public List<ModifierItem> CommonModifierList { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => CommonModifierList;
        public override decimal ResultSum => new[] { Primary, Secondary }.Where(c => c != null).Sum(c => c.Price * Amount);
        public override IEnumerable<ModifierItem> AllModifiers =>
            CommonModifierList.Concat(Primary.ModifierList).Concat(Secondary?.ModifierList ?? new List<ModifierItem>());
        public override string Title => $"{Amount} x {Primary.Product.Name}" + (Secondary == null ? "" : " / " + Secondary.Product.Name);
    }

    internal sealed class ServiceItem : OrderItem, IOrderServiceItem
    {
        public IProduct Service { get; set; }
        public decimal Price => Service.Price;
        public decimal Amount { get; set; }
        public override decimal ResultSum => Price * Amount;
        public override IEnumerable<ModifierItem> AllModifiers => Enumerable.Empty<ModifierItem>();
        public override string Title => $"{Amount} x {Service.Name} (service)";
    }

    internal sealed class DeletionMethod : IDeletionMethod
    {
    }
}
