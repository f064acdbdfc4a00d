/*
 * Flattens a compound order item into position lines. The primary component comes first, followed
 * by its modifiers. The secondary component and its modifiers follow if present, and then the
 * common modifiers. Both components use the compound item's Amount as their quantity.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory.ItemFactory
{
    internal sealed class CompoundPositionFactory : BaseItemFactory<IOrderCompoundItem>
    {
        public CompoundPositionFactory(IEfstaFactory efstaFactory)
            : base(efstaFactory)
        { }

        public override IEnumerable<PositionLine> FromOrderItem(IOrderCompoundItem compoundItem)
        {
            var result = new List<PositionLine>();
            result.AddRange(GetItems(compoundItem.PrimaryComponent, compoundItem.Amount));
            // A compound item without a secondary component produces lines for the primary
            // component only.
            if (compoundItem.SecondaryComponent != null)
            {
                result.AddRange(GetItems(compoundItem.SecondaryComponent, compoundItem.Amount));
            }
            // The null-conditional check skips CommonModifiers when it is null or empty.
            if (compoundItem.CommonModifiers?.Count > 0)
            {
                result.AddRange(_modifierPositionFactory.FromOrderItem(compoundItem.CommonModifiers));
            }
            return result;
        }

        private IEnumerable<PositionLine> GetItems(IOrderCompoundItemComponent component, decimal amount)
        {
            var positionLine = GetPositionLine(component);
            // The component's own price is used for the amount, so two units at 4.50 give 9.00.
            positionLine.Amount = (component.Price * amount).ToMoneyString();
            positionLine.Quantity = amount.ToQuantityString();

            var result = new List<PositionLine>(1) {positionLine};
            // Each component's modifier lines follow directly after that component's own line.
            result.AddRange(_modifierPositionFactory.FromOrderItem(component.Modifiers));
            return result;
        }

        /// <summary>
        /// Amount and Quantity are left unset here, and GetItems fills them in from the compound
        /// amount.
        /// </summary>
        private PositionLine GetPositionLine(IOrderCompoundItemComponent item)
        {
            return new PositionLine
            {
                Type = PositionType.Pos,
                Description = item.Product.Name,
                QuantityUnit = item.Product.MeasuringUnit.Name,
                Price = item.Price.ToMoneyString(),
                TaxGroup = GetTaxGroup(item.Product),
                ResultSum = item.ResultSum,
                ItemId = item.Id
            };
        }
    }
}
