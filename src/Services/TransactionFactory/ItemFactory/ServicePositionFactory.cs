/*
 * Turns a service order item into exactly one position line, with no modifier lines.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory.ItemFactory
{
    internal class ServicePositionFactory : BaseItemFactory<IOrderServiceItem>
    {
        public ServicePositionFactory(IEfstaFactory efstaFactory) : 
            base(efstaFactory)
        {
        }
        public override IEnumerable<PositionLine> FromOrderItem(IOrderServiceItem orderService)
        {
            // Service items always produce one line.
            return new[] { GetPositionLine(orderService) };
        }

        /// <summary>
        /// Unlike product lines, Amount here is ResultSum itself, not price times quantity. The
        /// derived quantity need not be whole: ResultSum 5 and Price 2 give 2.5.
        /// </summary>
        protected PositionLine GetPositionLine(IOrderServiceItem item)
        {
            // Services carry no amount of their own, so quantity is derived as ResultSum divided
            // by Price, for example 6 divided by 3 gives 2; a free service counts as 1.
            return new PositionLine
                {
                    Type = PositionType.Pos,
                    Description = item.Service.Name,
                    Amount = item.ResultSum.ToMoneyString(),
                    Quantity = (item.Price == 0 ? 1 : item.ResultSum / item.Price).ToQuantityString(),
                    QuantityUnit = item.Service.MeasuringUnit.Name,
                    Price = item.Price.ToMoneyString(),
                    TaxGroup = GetTaxGroup(item.Service),
                    ResultSum = item.ResultSum,
                    ItemId = item.Id
                };
        }
    }
}
