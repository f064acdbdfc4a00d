/*
 * Opens a fiscal day by registering a session-opened transaction for the cashier with the fiscal
 * service, after confirming the plugin is Working. An error result throws before register data is
 * returned, and no local state is written here.
 */
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            PluginLog.StartMethod(PluginContext.Log);

            CheckState();

            var transaction = TransactionFactory.CreateCafeSessionOpenedTransaction(cashier);
            var result = APIService.Register(transaction);
            APIService.CheckError(result.TraC.Result);

            return GetCashRegisterData();
        }
    }
}
