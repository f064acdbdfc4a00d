/*
 * Declares two exception types: one carrying a tax-check message, and one carrying the Guid of the
 * order whose transaction was not found.
 */
using System;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.Exceptions
{
    internal class CheckTaxException : Exception
    {
        public CheckTaxException(string message) : base(message)
        {
        }
    }

    internal class TransactionNotFoundException : Exception
    {
        public Guid OrderId { get; private set; }

        /// <summary>
        /// No message is passed to the base, so the default Exception message is used.
        /// </summary>
        public TransactionNotFoundException(Guid orderId)
        {
            OrderId = orderId;
        }
    }
}
