/*
 * Performs fiscal sales and returns for orders. DoCheque first checks the plugin state and the
 * cafe session age. It then skips prepayment tasks and operations that the cash state manager
 * reports as successful. Otherwise it runs DoFiscalInvoice or DoRefund, stores the generated print
 * document for sales, updates the stored cash totals and prints if the fiscal cheque toggle allows
 * it. Invoices keep a stored payment record per order, so a payment repeated after a crash returns
 * the saved result instead of registering twice. Returns need a stored payment record for the
 * order, its storned order or a past-shift order, and remove that record when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.Exceptions;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    /// Class responsible for fiscal operations: fiscal invoices and returns.
    /// It is part of <see cref="EfstaEsCashRegister"/>
    partial class EfstaEsCashRegister
    {
        /// <summary>Maximum cafe session duration</summary>
        private static readonly TimeSpan MaxCafeSessionDuration = TimeSpan.FromDays(1);


        /// <inheritdoc />
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService)
        {
            PluginLog.StartMethod(PluginContext.Log);
            PluginLog.DebugInfo(PluginContext.Log, "ChequeTask", chequeTask);

            // Both checks throw DeviceException: the plugin must be Working, and the cafe session
            // must be open and no older than MaxCafeSessionDuration.
            CheckState();
            CheckDayShiftTimeout();
            // Tasks carrying prepayments produce no fiscal record here; the method only returns
            // the current register data.
            if (chequeTask.PrepaymentIds.Count > 0)
            {
                PluginLog.DebugInfo(PluginContext.Log, $"Skip prepays for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).", chequeTask.PrepaymentIds);
                return GetCashRegisterData();
            }

            // When the cash state manager reports this cheque operation as successful, nothing is
            // registered, stored or printed.
            if(CashStateManager.IsChequeOperationSuccessful(chequeTask, context))
                return GetCashRegisterData();
            

            CashRegisterResult result = null;
            // Can be null, for example for an order from a closed shift. DoRefund handles that
            // case, and the printer lookup below then passes a null section.
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);

            // ================================== Fiscal operation ==================================
            Document document = null;
            try
            {
                result = chequeTask.IsRefund
                        ? /* Return */ DoRefund(chequeTask, viewManager, operationService)
                        : /* Invoice */ DoFiscalInvoice(chequeTask, order, operationService);
            }
            catch (CheckTaxException ex)
            {
                // Only tax-check errors become payment failures; any other exception from the
                // fiscal operation propagates unchanged and skips printing and the database
                // updates.
                throw new PaymentActionFailedException(ex.Message);   
            }

            // ================================== Printing ==================================
            document = PrintDocumentGenerator.GetDocument();

            // For a sale, the generated document is serialized to JSON and saved against the
            // order's payment record. This also runs when DoFiscalInvoice returned early for a
            // sale that was already registered.
            if (!chequeTask.IsRefund)
            {
                var transactionString = JsonConvert.SerializeObject(document);
                DbStorage.UpdatePaymentTransaction(chequeTask.OrderId, transactionString);
            }
            // Runs after both sales and returns. See UpdateDBRegisterData(ChequeTask) for how the
            // cash and total deltas are derived.
            UpdateDBRegisterData(chequeTask);

            // The toggle controls only printing; the fiscal record and stored totals are already
            // written at this point.
            if (PrintFiscalChequeButton.PrintFiscalCheque)
            {
                // Try to find cheque printer using order section, if it failed, get default invoice receipt printer.
                var printer = PluginContext.Operations.TryGetBillPrinter(order?.GetFirstSectionOrDefault(), true) 
                              ?? PluginContext.Operations.TryGetReceiptChequePrinter(true);

                if (printer != null)
                {
                    PluginContext.Log.Info($"printing document: chequeTask.OrderId is {chequeTask.OrderId}");
                    // The text after the cheque is put at the end of the markup. It is added only
                    // when a printer exists and printing is switched on.
                    document.Markup.Add(chequeTask.TextAfterCheque.Markup.Elements());
                    var user = PluginContext.Operations.GetUserById(chequeTask.CashierId);
                    PrintDocument(printer, document, user);
                }
            }
            // The toggle is set back to true after every cheque that gets this far, whether or not
            // anything was printed.
            PrintFiscalChequeButton.SetButtonState(true);
            return result;
        }


        /// <summary>
        /// Checks that day-shift open time lesser than maximum day-shift duration. 
        /// (Do not cancel or create a new one.)
        /// </summary>
        private void CheckDayShiftTimeout()
        {
            var registerInfo = PluginContext.Operations.GetCashRegisterInfoById(DeviceId);
            // A missing cafe session is an error here; no session is opened.
            var session = PluginContext.Operations.TryGetCafeSessionByCashRegister(registerInfo)
                          ?? throw new DeviceException(Resources.EfstaEsResources.CafeSessionIsClosedError);

            // Example: a session opened 25 hours ago exceeds the one-day limit, and the error
            // message is formatted with 24 hours.
            if(DateTime.Now - session.OpenTime > MaxCafeSessionDuration)
            {
                throw new DeviceException(Resources.EfstaEsResources.TooLongCafeSessionErrorFormat, MaxCafeSessionDuration.TotalHours);
            }
        }


        /// <summary>
        /// Prints document on the printer with standard handler for audit events.
        /// </summary>
        /// <param name="printer">Printer.</param>
        /// <param name="document">The document.</param>
        private void PrintDocument(IPrinterQueueRef printer, Document document, IUser cashier)
        {
            // A failed print is not an error for the caller. It is only recorded as a
            // PrinterUnavailable audit for the given cashier.
            var printSuccessful = PluginContext.Operations.Print(printer, document);

            if (!printSuccessful)
            {
                CachedAPIRequestService.RegisterAudit(AuditEvent.PrinterUnavailable, cashier);
            }
        }


        /// <summary>
        /// Checks internal plugin state.
        /// </summary>
        /// <exception cref="DeviceException">If state invalid.</exception>
        private void CheckState()
        {
            // Any state other than Working throws, including Starting and Stopping.
            if (state != State.Working)
                throw new DeviceException(Resources.EfstaEsResources.DeviceNotInitedError);
        }


        /// <summary>
        /// Saves the organization TIN (NIF) from the invoice in order's properties.
        /// </summary>
        /// <param name="customerDetailsInfo">Customer details submitted during payment.</param>
        /// <param name="order">Current order.</param>
        private static void SaveNIF(OrganizationDetailsInfo customerDetailsInfo, IOrder order,IOperationService operationService)
        {
            // Without customer details, nothing is written to the order.
            if (customerDetailsInfo != null)
            {
                var authCredentials = PluginContext.Operations.GetDefaultCredentials();

                // A null code falls back to the literal "No NIF"; a code made only of spaces
                // becomes an empty string after Trim.
                var nif = customerDetailsInfo?.Code?.Trim() ?? "No NIF";

                var externalData = new ExternalDataItem(
                    nif,
                    true
                );

                // The external data is written with the default credentials, not with the
                // cashier's.
                operationService.AddOrderExternalData("NIF in Portugal", externalData, order, authCredentials);
            }
        }


        /// <summary>
        /// Does fiscal invoce operation.
        /// </summary>
        /// <param name="order">Current order.</param>
        /// <param name="chequeTask">Input cheque task.</param>
        /// <returns>Cash register result.</returns>
        private CashRegisterResult DoFiscalInvoice(ChequeTask chequeTask, IOrder order,IOperationService operationService)
        {
            
            // Partial payment is rejected when prepayments exist and cash plus card sums are below
            // the order's result sum, for example 20 paid of 30.
            if(chequeTask.PrepaymentIds.Count > 0 &&
                chequeTask.CashPayments.Sum(p => p.Sum) + chequeTask.CardPayments.Sum(p => p.Sum) < order.ResultSum)
            {
                throw new PaymentActionFailedException(Resources.EfstaEsResources.PartialPaymentNotSupported);
            }
            string exceptionMessage = "";
            // A parse failure of the last transactions is only logged and does not stop the
            // invoice.
            var isTransactionJson = ExtensionJson.TryParseJson(APIService.LastTransactions(), out IEnumerable<Transaction> enumerableTransactions, out exceptionMessage);

            if (!isTransactionJson)
            {
                PluginContext.Log.Warn(exceptionMessage);
            }

            // Orders above the configured maximum cash payment sum require customer details so an
            // invoice can be issued; without them the method throws before anything is registered.
            if(order.ResultSum > SettingsHelpers.GetMaxCachePaymentSum(settings) && chequeTask.CustomerDetailsInfo == null)
            {
                throw new ArgumentNullException(nameof(chequeTask.CustomerDetailsInfo), Resources.EfstaEsResources.InvoiceRequired);
            }

            CashRegisterResult result = null;
            var orderTransaction = TransactionFactory.CreateOrderTransaction(chequeTask, order, Settings);

            // When the same transaction point was already registered with payments, the current
            // register data is returned.
            if (orderTransaction.SimpleReceipt.TransactionPoint == enumerableTransactions?.FirstOrDefault()?.SimpleReceipt?.TransactionPoint && enumerableTransactions != null)
            {
                // Only a matching first transaction that already carries payments is treated as
                // registered; otherwise the invoice proceeds.
                if(enumerableTransactions.FirstOrDefault()?.SimpleReceipt?.Payments?.Count > 0)
                {
                    return GetCashRegisterData();
                }
            }
            // CreateInvoiceTransaction fills result instead of registering when a completed
            // payment for this order is already stored.
            var (transaction, transactionCompletion) = CreateInvoiceTransaction(chequeTask.OrderId, chequeTask.OrderNumber, order.GroupOrderId, orderTransaction, ref result);
            
            if(result != null)
                return result;

            string transactionString = JsonWrapper.SerializeToJson(
                new TransactionInfo(transaction, transactionCompletion), true
            );
            // Saving the transaction together with its response is what lets a repeated payment
            // for this order be answered from storage by CreateInvoiceTransaction.
            DbStorage.CreatePaymentTransaction(chequeTask.OrderId, transactionString, string.Empty);

            APIService.CheckError(transactionCompletion.TraC.Result);

            SaveNIF(chequeTask?.CustomerDetailsInfo, order, operationService);
            // The reported document, sale and bill numbers come from the fiscal response; see
            // GetCashRegisterData(TransactionCompletion, Transaction).
            return GetCashRegisterData(transactionCompletion.TraC, transaction);
        }


        /// <summary>
        /// Registers the invoice unless a payment record for the order already exists. A stored
        /// record with a null or zero result code, a fiscal number and a numeric document number
        /// fills registerResult and returns two nulls. Any other stored record throws
        /// DeviceException. Otherwise, the fiscal number of the order's stored bill, or else of its
        /// group order's bill, is set as the invoice's reference before it is registered.
        /// </summary>
        private (Transaction transaction, RootTransactionCompletion transactionCompletion) CreateInvoiceTransaction(
            Guid orderId, 
            int orderNumber,
            Guid? groupOrderId,
            Transaction transaction, 
            ref CashRegisterResult registerResult
        )
        {
            PluginLog.DebugInfo(PluginContext.Log, $"Start of payment for order #{orderNumber} ({orderId}).");

            PaymentTransactionEntityItem paymentTransaction = DbStorage.GetPaymentTransaction(orderId);
            if (paymentTransaction != null)
            {
                // It means that cash register performed an operation, 
                // but RMS missed its result (e.g. app crashed after response 
                // from cash register but before saving the transaction result in DB).
                // We try to find the transaction inside registers DB.
                // If it is found only, we return the result.
                // Otherwise, we must not perform the operation twice for the same order.
                var trInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<TransactionInfo>(paymentTransaction.TransactionInfo);
                // Example: a stored record with ResultCode 0, a fiscal number and DocumentNumber
                // "15" is reused; DocumentNumber "A15" fails int.TryParse and leads to the
                // exception.
                if (trInfo.Result == null || trInfo.Result.ResultCode == 0)
                {
                    if (!string.IsNullOrEmpty(trInfo.FiscalNumber) &&
                        int.TryParse(trInfo.DocumentNumber, out _))
                    {
                        registerResult = GetCashRegisterData(
                            trInfo.TransactionResponseData.TraC,
                            trInfo.TransactionData
                        );
                        // successfully
                        return (null, null);
                    }
                }

                throw new DeviceException(
                    $"There is stored transaction to payment of order #{orderNumber} ({orderId})."
                );
            }

            // Setup the reference on the fiscal transaction for the invoice
            var billTransaction = DbStorage.GetBillTransaction(orderId) 
                                  ?? DbStorage.GetBillTransaction(groupOrderId ?? Guid.Empty);

            // With no bill stored under either id, the invoice is registered without a reference
            // fiscal number.
            var billTransactionInfo = billTransaction?.TransactionInfo;
            if (!string.IsNullOrEmpty(billTransactionInfo))
            {
                var fiscalTransactionInfo =
                    Newtonsoft.Json.JsonConvert.DeserializeObject<TransactionInfo>(billTransactionInfo);
                transaction.SimpleReceipt.RefFiscalNumber = fiscalTransactionInfo?.FiscalNumber;
            }

            var transactionCompletion = APIService.Register(transaction);
            // Throws on an error result before returning, so the caller stores only successful
            // transactions.
            APIService.CheckError(transactionCompletion.TraC.Result);

            return (transaction, transactionCompletion);
        }


        /// <summary>
        /// Does fiscal return operation.
        /// </summary>
        /// <param name="chequeTask">Input cheque task.</param>
        /// <returns>Cash register result.</returns>
        private CashRegisterResult DoRefund(ChequeTask chequeTask, IViewManager viewManager, IOperationService operationService)
        {
            PluginLog.DebugInfo(PluginContext.Log, $"Start of payment return for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");

            var orderId = chequeTask.OrderId;
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
            {
                // Duplicate checkout of fiscalized order after day close.
                var pastOrderId = PluginContext.Operations.TryGetCustomData(string.Format("PastOrderId_{0}", chequeTask.Id));
                // A missing or empty value leaves orderId as the task's own order id.
                if (!string.IsNullOrEmpty(pastOrderId))
                {
                    PluginLog.DebugInfo(
                        PluginContext.Log,
                        $"Order from closed shift #{pastOrderId}.");

                    // new Guid throws FormatException if the stored value is not a GUID.
                    orderId = new Guid(pastOrderId);
                }
            }
            
            var paymentTransaction = DbStorage.GetPaymentTransaction(orderId); 
            // The storned-order fallback needs a live order, so it is skipped for past-shift
            // orders.
            if (paymentTransaction == null && order != null)
            {
                // There is no result of fiscal operation in DB, check stornated order of the current order:
                if (order.StornedOrderId.HasValue)
                {
                    paymentTransaction = DbStorage.GetPaymentTransaction(order.StornedOrderId.Value);
                }
            }
            
            if (paymentTransaction == null)
            {
                PluginLog.DebugError(
                    PluginContext.Log,
                    $"There is no stored transaction to return payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId})."
                );
                throw new DeviceException(
                    $"There is no stored transaction to return payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId})."
                );
            }

            // The reason prompt repeats while the user answers yes after entering a blank reason.
            // Answering no ends the loop with a blank reason, which cancels the return.
            string refundReason = null;
            if (viewManager != null)
            {
                do
                {
                    refundReason = viewManager.ShowKeyboard(string.Format(Resources.EfstaEsResources.InputPaymentReturnReasonTitleFormat, chequeTask.OrderNumber));

                    if (!string.IsNullOrWhiteSpace(refundReason))
                        break;
                } 
                while (viewManager.ShowYesNoPopup(Resources.EfstaEsResources.WarningTitle, Resources.EfstaEsResources.InputPaymentReturnReasonCancellationConfirmation));
               
                if (string.IsNullOrWhiteSpace(refundReason))
                {
                    PluginLog.DebugWarn(PluginContext.Log, $"Payment return canceled for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                    throw new DeviceException(Resources.EfstaEsResources.PaymentReturnCanceled, chequeTask.OrderNumber);
                }
            }
            else 
            {
                // Without a view manager, the return proceeds with a null reason.
                PluginLog.DebugWarn(PluginContext.Log, $"Payment return reason is not specified for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
            }
            
            var originalTransaction = 
                JsonWrapper.DeserializeFromJson<TransactionInfo>(paymentTransaction.TransactionInfo, true);
            
            var transaction = TransactionFactory.CreateRefundBill(chequeTask, originalTransaction, refundReason);
            
            var transactionCompletion = APIService.Register(transaction);
            APIService.CheckError(transactionCompletion.TraC.Result);

            // The stored record is removed under the order id it was loaded by.
            DbStorage.RemovePaymentTransaction(paymentTransaction.OrderId);
            
            SaveNIF(chequeTask?.CustomerDetailsInfo, order, operationService);

            return GetCashRegisterData(transactionCompletion.TraC, transaction);
        }
    }
}
