/*
 * Entity row holding one transaction-info string per order. It is keyed by the order Guid, so each
 * order has at most one row.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brarovo.Front.Api.EfstaEs.DAL.Entities
{
  internal class BillTransactionEntitiyItem
  {

    [Key]
    public Guid OrderId { get; set; }
    public string TransactionInfo { get; set; }

    public BillTransactionEntitiyItem()
    { }

    public BillTransactionEntitiyItem(Guid orderId, string transactionInfo)
    {
      OrderId = orderId;
      TransactionInfo = transactionInfo;
    }
  }
}
