/*
 * Builds the register totals reported to the host from the locally stored state of the current
 * cafe session. With no open session it uses the last stored state instead, reports the next
 * session number and sets the cashless balance to zero.
 */
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        /// <inheritdoc />
        public CashRegisterResult GetCashRegisterData()
        {
            PluginLog.StartMethod(PluginContext.Log);

            bool invalidSession = !SessionNumber.HasValue;
            CashRegisterState lastState = invalidSession ? DbStorage.GetLastCashRegisterState()
                                                         : DbStorage.GetCashRegisterState(SessionNumber.Value);
            // Example: no session is open and the last stored state has Session 7, so fiscal day 8
            // is reported.
            int? sessionNumber = invalidSession ? lastState.Session + 1 : SessionNumber;

            var result = new CashRegisterResult(
                cashBalance: lastState?.Cache,
                cashlessBalance: invalidSession ? 0 : lastState?.TotalIncome,
                fiscalDayNumber: sessionNumber,
                documentNumber: "",
                cacheType: null,
                billNumber: null,
                saleNumber: null,
                documentSign: ""
            );
            return result;
        }
    }
}
