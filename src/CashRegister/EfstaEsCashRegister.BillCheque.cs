/*
 * Registers a bill, or the return of a bill, with the fiscal service, stores or deletes the
 * resulting bill record for the order, and prints the generated document. CreateInvoiceTransaction
 * later reads the stored bill record, so a bill registered before payment becomes the invoice's
 * reference fiscal number. For bills, a tax-check failure is shown to the user and raised as a
 * payment failure; for returns it is ignored. A missing transaction is only logged. Any other
 * error becomes an OperationCanceledException.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.Exceptions;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        /// <inheritdoc />
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            PluginLog.StartMethod(PluginContext.Log);
            PluginContext.Log.Info("Params:\n Billtask: " + JsonConvert.SerializeObject(billTask, Formatting.Indented));

            IOperationService ops = PluginContext.Operations;
            IOrder order = ops.GetOrderById(billTask.OrderId);

            try
            {
                TransactionCompletion requestBody;
                // The factory returns the transaction used by the normal register call and also
                // fills requestBody, which only the return path sends.
                var transaction = TransactionFactory.CreateOrderBill(billTask, out requestBody);
                var result = billTask.IsRefund
                    ? APIService.RegisterVoid(requestBody)      // For return a bill we need to use another API method with different query param.
                    : APIService.Register(transaction);
                APIService.CheckError(result.TraC.Result);

                string transactionString = JsonWrapper.SerializeToJson(
                    new TransactionInfo(transaction, result), true 
                );
                // The bill and its response are stored together as one JSON record under the order
                // id. A return instead removes the order's bill record, which
                // CreateInvoiceTransaction would otherwise use as the invoice's reference.
                if (!billTask.IsRefund)
                    DbStorage.CreateOrUpdateBillTransaction(order.Id, transactionString);
                else
                    DbStorage.DeleteBillTransaction(order.Id);

                // Try to find bill printer using order section
                // If it failed, get default invoice receipt printer.
                IPrinterQueueRef printer = ops.TryGetBillPrinter(
                                               order.GetFirstSectionOrDefault(), 
                                               true
                                           ) ?? ops.TryGetReceiptChequePrinter(true);

                IUser cashier = ops.GetCurrentUser();
                
                // When no bill or receipt printer is found, the bill is still registered and
                // stored; only printing and saving the document to the bill event are skipped.
                if (printer != null)
                {
                    Thread.Sleep(2000);
                    PluginContext.Log.Info(string.Format("printing document: {0}", order.Id));
                     
                    var document = PrintDocumentGenerator.GetDocument();
                    // The print audit is attributed to the cashier named in the task, not to the
                    // current user read above.
                    IUser user = PluginContext.Operations.GetUserById(billTask.CashierId);
                    PrintDocument(printer, document, user);
                    FormatDocumentService.SaveDocumentToBillRegisteredEvent(billTask, document);
                }
            }
            catch(CheckTaxException ex)
            {
                if (!billTask.IsRefund)
                {
                    viewManager.ShowOkPopup("Error", ex.Message);
                    throw new PaymentActionFailedException(ex.Message);
                }     
            }
            catch(TransactionNotFoundException ex)
            {
                PluginLog.DebugWarn(PluginContext.Log, $"Transaction for order id {ex.OrderId} not found");
            }
            catch (Exception ex)
            {
                // Only the message is carried over; the original exception is not attached as an
                // inner exception.
                throw new OperationCanceledException(ex.Message);
            }

            // Also reached after a swallowed tax error on a return or a missing transaction, so
            // the caller gets current register data in those cases too.
            return GetCashRegisterData();
        }
    }
}
