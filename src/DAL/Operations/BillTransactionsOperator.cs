/*
 * Reads, upserts and deletes per-order bill transaction rows through the context inherited from
 * StorageOperator, calling SaveChanges after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.DAL.Operations.Interfaces;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations
{
    internal class BillTransactionsOperator : StorageOperator, IBillTransactionsOperator
    {
        public void CreateOrUpdateBillTransaction(Guid orderId, string transactionInfo)
        {
            // An existing row is reused, so the OrderId key is never inserted twice. Otherwise a
            // new row is added to the set and filled in below.
            var dto = GetBillTransaction(orderId);
            
            if (dto == null)
            {
                dto = new BillTransactionEntitiyItem() {OrderId = orderId};
                Context.BillOperations.Add(dto);
            }

            dto.TransactionInfo = transactionInfo;
            Context.SaveChanges();
        }

        public BillTransactionEntitiyItem GetBillTransaction(Guid orderId)
        {
            return Context.BillOperations.FirstOrDefault(x => x.OrderId == orderId);
        }

        public void DeleteBillTransaction(Guid orderId)
        {
            var trans = GetBillTransaction(orderId);
            // Deleting an order that has no row does nothing and saves nothing.
            if (trans == null)
                return;
            Context.BillOperations.Remove(trans);
            Context.SaveChanges();
        }
    }
}
