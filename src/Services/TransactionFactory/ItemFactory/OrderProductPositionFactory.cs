/*
 * Turns a product order item into its own position line, followed by lines for its assigned
 * modifiers. The modifier lines are built through the base class's modifier factory.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory.ItemFactory
{
    internal class OrderProductPositionFactory : BaseItemFactory<IOrderProductItem>
    {
        public OrderProductPositionFactory(IEfstaFactory efstaFactory) : 
            base(efstaFactory)
        {
        }
        public override IEnumerable<PositionLine> FromOrderItem(IOrderProductItem productItem)
        {
            // The list starts sized for the product line and grows as modifier lines are added.
            var result = new List<PositionLine>(1) {GetPositionLine(productItem)};
            result.AddRange(_modifierPositionFactory.FromOrderItem(productItem.AssignedModifiers));
            return result;
        }

        private PositionLine GetPositionLine(IOrderProductItem item)
        {
            // Amount is price times quantity, so 2.50 × 2 gives 5.00. ResultSum is passed through
            // unchanged, so it can differ from Amount.
            return new PositionLine
            {
                Type = PositionType.Pos,
                Description = item.Product.Name,
                Amount = (item.Price * item.Amount).ToMoneyString(),
                Quantity = item.Amount.ToQuantityString(),
                QuantityUnit = item.Product.MeasuringUnit.Name,
                Price = item.Price.ToMoneyString(),
                TaxGroup = GetTaxGroup(item.Product),
                ResultSum = item.ResultSum,
                ItemId = item.Id
            };
        }
    }
}
