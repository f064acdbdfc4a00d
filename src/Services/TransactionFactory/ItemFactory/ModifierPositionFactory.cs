/*
 * Turns a sequence of modifier items into position lines, one line for each modifier that is not
 * marked deleted.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory.ItemFactory
{
    internal class ModifierPositionFactory: BaseItemFactory<IEnumerable<IOrderModifierItem>>
    {
        /// <summary>
        /// No nested modifier factory is created, so _modifierPositionFactory stays null in this
        /// class.
        /// </summary>
        public ModifierPositionFactory(IEfstaFactory efstaFactory) : base(efstaFactory, false)
        {
        }

        public override IEnumerable<PositionLine> FromOrderItem(IEnumerable<IOrderModifierItem> items)
        {
            // The result is lazy. GetTaxGroup, which can throw, runs only when a caller enumerates
            // it, for example through AddRange.
            return items
                .Where(i => !i.Deleted)
                .Select(GetPositionLine);
        }

        protected PositionLine GetPositionLine(IOrderModifierItem item)
        {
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
