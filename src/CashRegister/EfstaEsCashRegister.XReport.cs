/*
 * Prints an X report. After checking that the plugin is Working, it fetches the X_REPORT markup
 * for this register, registers a custom-document transaction with the fiscal service, and prints
 * the markup on the report printer.
 */
using System;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            PluginLog.StartMethod(PluginContext.Log);

            CheckState();

            var registerInfo = PluginContext.Operations.GetCashRegisterInfoById(DeviceId);
            Document reportDoc;

            try
            {
                reportDoc = PluginContext.Operations.GetReportMarkupById("X_REPORT", registerInfo);

                var transaction = TransactionFactory.PrintCustomDocumentTransaction(cashier);
                var result = APIService.Register(transaction);
                APIService.CheckError(result.TraC.Result);
            }
            catch (Exception ex)
            {
                // The message names the markup, but failures of the fiscal registration are also
                // logged here before being rethrown.
                PluginLog.DebugError(PluginContext.Log, "Cannot get X-report markup.", ex);
                throw;
            }

            // A print failure only adds a PrinterUnavailable audit; register data is still
            // returned.
            PrintDocument(PluginContext.Operations.GetReportPrinter(), reportDoc, cashier);

            return GetCashRegisterData();
        }
    }
}
