/*
 * Stores a payment transaction row per order, along with a copy counter. The entity's property
 * setters keep the transaction info and receipt in plugin custom data under keys derived from the
 * OrderId. Every change is followed by SaveChanges on the inherited context.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.DAL.Operations.Interfaces;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations
{
  internal class PaymentTransactionsOperator : StorageOperator, IPaymentTransactionsOperator
  {
    public void CreatePaymentTransaction(Guid orderId, string transactionInfo, string documentJson)
    {
      // The constructor writes transactionInfo and documentJson to plugin custom data at once,
      // before SaveChanges. The row itself keeps the OrderId and a CopyCounter of 2.
      var dto = new PaymentTransactionEntityItem(orderId, transactionInfo, documentJson);
      Context.PaymentTransactions.Add(dto);
      Context.SaveChanges();
    }

    public PaymentTransactionEntityItem GetPaymentTransaction(Guid orderId)
    {
      return Context.PaymentTransactions.FirstOrDefault(item => item.OrderId == orderId);
    }

    public void RemovePaymentTransaction(Guid orderId)
    {
      var transaction = Context.PaymentTransactions.FirstOrDefault(item => item.OrderId == orderId);
      if (transaction == null)
        return;
      Context.PaymentTransactions.Remove(transaction);
      Context.SaveChanges();
    }

    public void IncreasePaymentTransactionCopyCounter(Guid orderId)
    {
      var transaction = GetPaymentTransaction(orderId);
      if (transaction == null)
        return;
      // For example, starting from the default of 2, one call makes the counter 3.
      transaction.CopyCounter ++;
      Context.SaveChanges();
    }

    public void UpdatePaymentTransaction(Guid orderId, string jsonReceipt)
    {
      var transaction = GetPaymentTransaction(orderId);
      if (transaction == null)
        return;
      // A receipt is written only once: if a non-empty receipt already exists, it is kept and the
      // method returns.
      if (!String.IsNullOrEmpty(transaction.Receipt))
        return;
      transaction.Receipt = jsonReceipt;
      Context.SaveChanges();
    }
  }
}
