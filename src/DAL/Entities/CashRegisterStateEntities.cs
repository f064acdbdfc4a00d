/*
 * Entity classes for the local store: cached operations of two kinds, bill transactions, and
 * payment transactions with their document, receipt and copy count.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brarovo.Front.Api.EfstaEs.DAL.Entities
{
    internal class CachedOperationEntityItem
    {
        [Key]
        public Guid Id { get; set; }
        /// <summary>
        /// An int position kept in addition to the Guid key; RemoveCachedOperation takes an int
        /// index, not the Id.
        /// </summary>
        public int Index { get; set; }
        public CachedOperationType Type { get; set; }

        /// <summary>
        /// Может быть JSON объект или XML строка
        /// </summary>
        public string OperationData { get; set; }
    }

    internal class BillTransactionEntitiyItem
    {
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Может быть JSON объект или XML строка
        /// </summary>
        public string Data { get; set; }
    }

    internal class PaymentTransactionEntityItem
    {
        /// <summary>
        /// The key is a string, while the storage methods identify payment transactions by a Guid
        /// order id.
        /// </summary>
        [Key]
        public string Id { get; set; }

        /// <summary>
        /// Trans Info, JSON Document
        /// </summary>
        public string ReceiptInfo { get; set; }

        public string DocumentJson { get; set; }

        public int CopyCount { get; set; }

        /// <summary>
        /// Пробитый JSON 
        /// </summary>
        public string ChequeJson { get; set; }
    }
}
