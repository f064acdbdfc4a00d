/*
 * Returns a new, empty status object for every request; the task argument is not used.
 */
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            PluginLog.StartMethod(PluginContext.Log);

            return new CashRegisterStatus();
        }
    }
}
