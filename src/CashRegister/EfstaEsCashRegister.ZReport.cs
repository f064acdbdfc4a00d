/*
 * Closes the fiscal day. After checking that the plugin is Working, it resolves the session and
 * register either from the given session or from the configured device. It then fetches the
 * Z_REPORT markup, registers a session-closed transaction, records a closing audit and prints the
 * report.
 */
using System;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
        {
            PluginLog.StartMethod(PluginContext.Log);

            CheckState();

            ICafeSession session;
            ICashRegisterInfo registerInfo;
            Document reportDoc;

            // Without a passed session, the current open session is looked up and may be null.
            // settings.DeviceId must have a value.
            if (cafeSession == null)
            {
                registerInfo = PluginContext.Operations.GetCashRegisterInfoById(settings.DeviceId.Value);
                session = PluginContext.Operations.TryGetCafeSessionByCashRegister(registerInfo);
            }
            else
            {
                session = cafeSession;
                registerInfo = cafeSession.CashRegister;
            }

            try
            {
                // The markup is fetched before the closing transaction, so a markup failure leaves
                // the fiscal day open.
                reportDoc = PluginContext.Operations.GetReportMarkupById("Z_REPORT", registerInfo);
            }
            catch (Exception ex)
            {
                PluginLog.DebugError(PluginContext.Log, "Cannot get Z-report markup.", ex);
                throw;
            }

            var transaction = TransactionFactory.CreateCafeSessionClosedTransaction();
            var result = APIService.Register(transaction);
            APIService.CheckError(result.TraC.Result);
            
            // Without an open session the audit carries no session number and opening time.
            CachedAPIRequestService.RegisterAudit(AuditEvent.CafeSessionClosed, cashier, session?.Number,
                session?.OpenTime.ToCustomString());

            // Printing comes after the close, so a print failure does not undo it; it only adds a
            // PrinterUnavailable audit.
            PrintDocument(PluginContext.Operations.GetReportPrinter(), reportDoc, cashier);

            return GetCashRegisterData();
        }
    }
}
