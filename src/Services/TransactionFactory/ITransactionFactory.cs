/*
 * Builds every message the plug-in sends to the EFR: audits, the configuration and the
 * transactions of shifts, pay-ins and pay-outs, sales, refunds, guest bills and reports.
 */
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;

namespace Brarovo.Front.Api.EfstaEs.Services.TransactionFactory
{
    internal interface ITransactionFactory
    {
        Audit CreateAudit(AuditEvent auditEvent, IUser user = null, params object[] descriptionParams);
        Configuration CreateConfiguration(Configuration currentConfiguration);
        Transaction CreateCafeSessionOpenedTransaction(IUser cashier);
        Transaction CreateCafeSessionClosedTransaction();
        Transaction CreatePaymentTransaction(decimal paymentAmount);
        Transaction CreateOrderTransaction(ChequeTask chequeTask, IOrder order, CashRegisterSettings settings);
        Transaction CreateRefundBill(ChequeTask chequeTask, TransactionInfo transactionInfo, string reason);
        Transaction CreateOrderBill(BillTask billTask, out TransactionCompletion transactionCompletion);
        Transaction PrintCustomDocumentTransaction(IUser cashier);
    }
}
