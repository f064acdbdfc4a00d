/*
 * Stands in for the front program's API: orders, their items, the products and the payments.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        /// <summary>Tips left with the order.</summary>
        IReadOnlyList<IPaymentItem> Donations { get; }
        Guid? GroupOrderId { get; }
        /// <summary>The order this one reverses, if any.</summary>
        Guid? StornedOrderId { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    /// <summary>
    /// An item of the order itself: a product, a compound or a service.
    /// </summary>
    public interface IOrderRootItem
    {
        Guid Id { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        decimal Price { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IDeletionMethod
    {
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        string Number { get; }
        string Name { get; }
        decimal Price { get; }
        ITaxCategory TaxCategory { get; }
        IMeasuringUnit MeasuringUnit { get; }
    }

    public interface ITaxCategory
    {
        Guid Id { get; }
        decimal? VatPercent { get; }
    }

    public interface IMeasuringUnit
    {
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        Payment
    }

    public interface IPaymentType
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    /// <summary>
    /// A value a plug-in attaches to an order.
    /// </summary>
    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
