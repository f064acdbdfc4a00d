/*
 * Turns an order into the position lines of its receipt.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory
{
    internal interface IPositionLineFactory
    {
        IEnumerable<PositionLine> GetPositionLines(IOrder order);
    }
}
