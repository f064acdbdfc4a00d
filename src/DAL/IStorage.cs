/*
 * Single storage facade with the members of the four operator interfaces, using identical
 * signatures. It covers cash register state per session, a queue of cached operations read from
 * its first entry, and bill and payment transactions keyed by order id.
 */
using System;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;

namespace Brarovo.Front.Api.EfstaEs.DAL
{
    /// <summary>
    /// Интерфейс управления локальными данными кеширования
    /// </summary>
    internal interface IStorage
    {
        #region CashRegister State

        CashRegisterState GetLastCashRegisterState();
        /// <summary>
        /// The parameters are named as changes to cash and total income for the given session, not
        /// as absolute values.
        /// </summary>
        CashRegisterState CreateOrUpdateCashRegisterState(Int32 sessionNumber, Decimal deltaCash, Decimal deltaTotalIncome);
        CashRegisterState GetCashRegisterState(Int32 sessionNumber);

        #endregion

        #region Cached Operation

        /// <summary>
        /// T is limited to reference types; the entity keeps OperationData as a string.
        /// </summary>
        void CacheOperation<T>(T operation) where T : class;

        CachedOperationEntityItem GetFirstCachedOperation();

        bool ContainsCachedOperations();

        void RemoveCachedOperation(int index);

        #endregion

        #region Bill Transactions

        void CreateOrUpdateBillTransaction(Guid orderId, string data);
        BillTransactionEntitiyItem GetBillTransaction(Guid orderId);
        void DeleteBillTransaction(Guid orderId);

        #endregion

        #region Payment Transactions

        void CreatePaymentTransaction(Guid orderId, string transactionInfo, string documentJson);
        PaymentTransactionEntityItem GetPaymentTransaction(Guid orderId);
        void UpdatePaymentTransaction(Guid orderId, string jsonReceipt);
        void IncreasePaymentTransactionCopyCounter(Guid orderId);
        void RemovePaymentTransaction(Guid orderId);

        #endregion

    }
}
