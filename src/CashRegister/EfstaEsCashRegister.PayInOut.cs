/*
 * Records cash added to or taken from the drawer as a fiscal payment transaction, then updates the
 * stored cash balance. Pay-outs pass a negated sum: paying out 50 registers -50 and lowers the
 * cash balance by 50. The total income delta passed is always zero.
 */
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            return DoPayInOut(task.Sum);
        }


        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            return DoPayInOut(-task.Sum);
        }


        private CashRegisterResult DoPayInOut(decimal sum)
        {
            PluginLog.StartMethod(PluginContext.Log);

            CheckState();

            var transaction = TransactionFactory.CreatePaymentTransaction(sum);
            var result = APIService.Register(transaction);
            APIService.CheckError(result.TraC.Result);

            UpdateDBRegisterData(sum, 0);

            return GetCashRegisterData();
        }
    }
}
