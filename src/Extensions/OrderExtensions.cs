/*
 * Helpers for turning orders into fiscal data. They find an order's section, pick the product
 * behind a root item, and convert amounts and quantities to and from invariant-culture strings,
 * including negated forms.
 */
using System;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.Resources;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class OrderExtensions
    {
        public static IRestaurantSection GetFirstSectionOrDefault(this IOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Looks only at the first table of the order. SingleOrDefault gives null when no
            // section has that table and throws when more than one does.
            return PluginContext.Operations.GetTerminalsGroupRestaurantSections(RestaurantInfoManager.CurrentGroup)
                .SingleOrDefault(s => s.Tables.Contains(order.Tables[0]));
        }

        public static string GetFriendlyName(this IOrder order)
        {
            return order is IDeliveryOrder ? EfstaEsResources.Delivery : EfstaEsResources.Order;
        }

        public static IProduct GetProduct(this IOrderRootItem item)
        {
            switch (item)
            {
                // For a compound item, the primary component's product stands for the whole item.
                case IOrderCompoundItem compound:
                    return compound.PrimaryComponent.Product;
                case IOrderProductItem product:
                    return product.Product;
                case IOrderServiceItem service:
                    return service.Service;
                default:
                    throw new ArgumentOutOfRangeException(nameof(item), item.GetType().FullName, "Order item type is not supported.");
            }
        }

        public static string ToMoneyString(this decimal value)
        {
            // Always two decimals with a dot, so 12.5 becomes "12.50" and 3 becomes "3.00".
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static decimal FromMoneyStringToDecimal(this string value)
        {
            // NumberStyles.Number accepts a leading sign and thousands separators in the invariant
            // culture.
            return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        public static string InverseMoneyString(this string value)
        {
            // Example: "12.50" gives "-12.50", and "-3.00" gives "3.00".
            return (value.FromMoneyStringToDecimal() * decimal.MinusOne).ToMoneyString();
        }

        public static string ToQuantityString(this decimal value)
        {
            // Three decimals, so 1.5 becomes "1.500".
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        public static decimal FromQuantityStringToDecimal(this string value)
        {
            return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        public static string InverseQuantityString(this string value)
        {
            // Null passes through as null. "2.000" gives "-2.000".
            return value == null
                ? null
                : (value.FromQuantityStringToDecimal() * decimal.MinusOne).ToQuantityString();
        }
    }
}
