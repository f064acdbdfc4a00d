/*
 * Handles a payment transaction per order id: create it with transaction info and document JSON,
 * read it, store the receipt JSON, count copies and remove it.
 */
using System;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations.Interfaces
{
    internal interface IPaymentTransactionsOperator
    {
        void CreatePaymentTransaction(Guid orderId, string transactionInfo, string documentJson);
        PaymentTransactionEntityItem GetPaymentTransaction(Guid orderId);
        void UpdatePaymentTransaction(Guid orderId, string jsonReceipt);
        void IncreasePaymentTransactionCopyCounter(Guid orderId);
        void RemovePaymentTransaction(Guid orderId);
    }
}
