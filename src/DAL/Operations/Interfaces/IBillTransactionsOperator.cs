/*
 * Creates or updates, reads and deletes one bill transaction per order id, with the data kept as a
 * string.
 */
using System;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations.Interfaces
{
    internal interface IBillTransactionsOperator
    {
        void CreateOrUpdateBillTransaction(Guid orderId, string transactionInfo);
        BillTransactionEntitiyItem GetBillTransaction(Guid orderId);
        void DeleteBillTransaction(Guid orderId);
    }
}
