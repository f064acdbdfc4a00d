/*
 * Turns an order into its receipt lines: each item through the factory of its kind (product
 * items with their modifiers, compound items, services), then a line for the tips. Products
 * without a tax category stop the receipt with CheckTaxException before any line is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.Exceptions;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Resources;
using Brarovo.Front.Api.EfstaEs.Services.TransactionFactory.ItemFactory;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory
{
    internal sealed class PositionLineFactory : IPositionLineFactory
    {
        private readonly IItemFactory<IOrderProductItem> _productPositionFactory;
        private readonly IItemFactory<IOrderCompoundItem> _compoundPositionFactory;
        private readonly IItemFactory<IOrderServiceItem> _servicePositionFactory;

        /// <summary>
        /// All three item factories are built here around the one efstaFactory and then kept for
        /// every order.
        /// </summary>
        public PositionLineFactory(IEfstaFactory efstaFactory)
        {
            _productPositionFactory = new OrderProductPositionFactory(efstaFactory);
            _compoundPositionFactory = new CompoundPositionFactory(efstaFactory);
            _servicePositionFactory = new ServicePositionFactory(efstaFactory);
        }

        public IEnumerable<PositionLine> GetPositionLines(IOrder order)
        {
            // The tax check runs before any line is built, so a single product without a tax
            // category leaves the receipt with no lines at all.
            CheckTaxes(order);

            var positions = new List<PositionLine>();
            foreach (var item in order.Items)
            {
                // The compound case is tested before the product case, so an item that fits both
                // interfaces goes to the compound factory.
                switch (item)
                {
                    case IOrderCompoundItem compound:
                        positions.AddRange(_compoundPositionFactory.FromOrderItem(compound));
                        break;
                    case IOrderProductItem product:
                        positions.AddRange(_productPositionFactory.FromOrderItem(product));
                        break;
                    case IOrderServiceItem service:
                        positions.AddRange(_servicePositionFactory.FromOrderItem(service));
                        break;
                    default:
                        // An item of any other kind stops the whole receipt; the lines built so
                        // far are discarded with the list.
                        throw new ArgumentOutOfRangeException(nameof(item), item.GetType().FullName, "Order item type is not supported.");
                }
            }

            // The tips line, when there is one, is always the last line, after every item line.
            AddTips(order, positions);
            return positions;
        }

        private static void CheckTaxes(IOrder order)
        {
            // Every item is checked through GetProduct, whatever its kind, and every product
            // lacking a category is gathered so that one message names them all.
            var productsWithoutTax = order.Items.Select(item => item.GetProduct()).Where(p => p.TaxCategory == null).ToList();

            if (productsWithoutTax.Count > 0)
            {
                var products = string.Join("\n", productsWithoutTax.Select(p => p.Name));
                // With products A and B, the text "\nA\nB" fills the format slot of TaxNotSet, and
                // the message itself starts with a newline.
                throw new CheckTaxException(string.Format($"\n{EfstaEsResources.TaxNotSet}", $"\n{products}"));
            }
        }

        /// <summary>
        /// All tips of the order go on one line of the tips type.
        /// </summary>
        private static void AddTips(IOrder order, List<PositionLine> positions)
        {
            // Donations of 2.50 and 1.00 give a single tips line of 3.50; a total of zero or below
            // adds no line.
            var donations = order.Donations.Sum(d => d.Sum);

            if (donations <= 0)
                return;

            positions.Add(new PositionLine
            {
                Amount = donations.ToMoneyString(),
                Description = EfstaEsResources.Tips,
                TaxGroup = "E",
                Type = PositionType.Tip
            });
        }
    }
}
