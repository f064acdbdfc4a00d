/*
 * Wraps a SimpleReceipt under the ESR key and can turn it, in place, into its reversing
 * counterpart.
 */
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Newtonsoft.Json;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    internal sealed class Transaction
    {
        [JsonProperty("ESR")] internal SimpleReceipt SimpleReceipt { get; set; }

        /// <summary>
        /// Mutates the receipt rather than copying it. Total, Payments and Positions must be
        /// non-null, or the calls below throw. Without transactionInfo, the reference fiscal
        /// numbers are set to null.
        /// </summary>
        internal void InvertTransaction(
            TransactionInfo transactionInfo = null,
            string reason = "Convidado recusou", bool isVoid = false)
        {
            SimpleReceipt.RefFiscalNumber = transactionInfo?.FiscalNumber;
            SimpleReceipt.VoidTransaction = isVoid;
            SimpleReceipt.Reason = reason;
            SimpleReceipt.Total = SimpleReceipt.Total.InverseMoneyString();
            SimpleReceipt.Payments.ForEach(p => p.Amount = p.Amount.InverseMoneyString());
            SimpleReceipt.Positions.ForEach(position =>
            {
                position.Amount = position.Amount.InverseMoneyString();
                position.RefFiscalNumber = transactionInfo?.FiscalNumber;
                position.Quantity = position.Quantity.InverseQuantityString();
                // ResultSum is negated numerically, so 12.5 becomes -12.5, and a second call
                // restores it.
                position.ResultSum = position.ResultSum * -1;
            });
        }
    }
}
