/*
 * Turns one kind of order item into its receipt position lines.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory.ItemFactory
{
    internal interface IItemFactory<in T> where T : class
    {
        IEnumerable<PositionLine> FromOrderItem(T item);
    }
}
