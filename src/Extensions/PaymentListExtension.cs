/*
 * Turns cheque payments or payment items into protocol Payment records, choosing each payment's
 * group from the register mapping or from a caller-supplied fallback keyed by payment name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class PaymentListExtension
    {
        /// <summary>
        /// Each payment's group is its PaymentRegisterId when set. Otherwise it is whatever the
        /// callback returns for the payment name.
        /// </summary>
        public static List<Payment> GetPaymentsList(this IEnumerable<ChequePayment> payments, Func<string, string> onEmptyPaymentRegisterId, bool isCash = false)
        {
            return payments.Select(cp => new Payment
            {
                PaymentGroup = string.IsNullOrEmpty(cp.PaymentRegisterId) ? onEmptyPaymentRegisterId(cp.Name) : cp.PaymentRegisterId,
                Description = cp.Name,
                Amount = cp.Sum.ToMoneyString(),
                IsCash = isCash
            }).ToList();
        }


        public static List<Payment> GetPaymentsList(this IEnumerable<IPaymentItem> payments, Func<string, string> onEmptyPaymentRegisterId, bool isCash = false)
        {
            // The fiscal register is located by the factory's DeviceId so that its payment type
            // mapping can be read.
            IEfstaFactory factory = DIContainer.Instance.GetService<IEfstaFactory>();
            var crInfo = PluginContext.Operations.GetCashRegisterInfoById(factory.DeviceId);

            // Only cash-kind items are kept, and only when isCash is true, so a call with isCash
            // false always returns an empty list.
            return payments.Where(payment => isCash && payment.Type.Kind == PaymentTypeKind.Cash).Select(cp => new Payment
            {
                PaymentGroup = GetPaymentGroup(crInfo, cp, onEmptyPaymentRegisterId),
                Description = cp.Type.Name,
                Amount = cp.Sum.ToMoneyString(),
                IsCash = isCash
            }).ToList();
        }

        // Матчинг System.IPaymentItem.Type на Api.Data.Device.(кассы).PaymentTypeToFiscalRegisterPaymentTypeIds
        private static string GetPaymentGroup(Data.Device.ICashRegisterInfo crInfo, IPaymentItem payment, Func<string, string> onEmptyPaymentRegisterId)
        {
            // Matches the item's payment type by equality against the register's mapping. A
            // missing or empty id falls back to the callback with the type name.
            string paymentGroup = crInfo.PaymentTypeToFiscalRegisterPaymentTypeIds.FirstOrDefault(t => t.PaymentType == payment.Type)?.FiscalRegisterPaymentTypeId;
            return !string.IsNullOrEmpty(paymentGroup) ? paymentGroup : onEmptyPaymentRegisterId(payment.Type.Name);
        }
    }
}
