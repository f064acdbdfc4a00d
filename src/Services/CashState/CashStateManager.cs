/*
 * Decides whether a cheque operation has already taken effect by comparing the cash register's
 * total income before and after. When the operation context holds no saved state, the current
 * total is stored there as JSON and the check reports failure. When a saved state exists, it is
 * the baseline. The expected change in total income is the cash payment plus every card payment,
 * negated for refunds.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.EfstaEs.Services.CashState
{
    internal class CashStateManager : ICashStateManager
    {
        private readonly IStorage DbStorage;

        public CashStateManager(IStorage dbStorage)
        {
            DbStorage = dbStorage;
        }

        public bool IsChequeOperationSuccessful(ChequeTask chequeTask, IOperationDataContext operationDataContext)
        {
            // The saved baseline is read before the current total so that the comparison sees both
            // values on the same call.
            var stateBefore = GetStateBefore(operationDataContext);
            var currentState = GetCurrentState();

            if (stateBefore == null)
            {
                PluginContext.Log.Info($"stateBefore == null, setting customData for operation {chequeTask.Id}");
                // The state saved here becomes the baseline for the next call with this context;
                // returning false lets the operation go ahead.
                operationDataContext.SetCustomData(VerifierState.SerializeState(currentState));
                return false;
            }

            if (IsChequeOperationSuccessful(chequeTask, stateBefore, currentState))
            {
                PluginContext.Log.Info($"Checking success for operation {chequeTask.Id}, previous operation attempt successful.");
                return true;
            }

            PluginContext.Log.Info($"Checking success for operation {chequeTask.Id}, previous operation attempt unsuccessful, continuing.");
            return false;
        }

        private bool IsChequeOperationSuccessful(ChequeTask chequeTask, VerifierState stateBefore, VerifierState currentState)
        {
            var expectedCashSumDiff = chequeTask.CashPayment;
            // For example, cash 10 with card payments of 5 and 7 gives 22; for a refund the
            // expected difference becomes -22.
            var expectedTotalIncomeSumDiff = chequeTask.CashPayment + chequeTask.CardPayments.Sum(item => item.Sum);

            if (chequeTask.IsRefund)
            {
                expectedCashSumDiff *= -1;
                expectedTotalIncomeSumDiff *= -1;
            }

            return IsChequeOperationSuccessful(stateBefore, currentState, expectedCashSumDiff, expectedTotalIncomeSumDiff);
        }

        private bool IsChequeOperationSuccessful(VerifierState stateBefore, VerifierState currentState,
            decimal expectedCashSumDiff, decimal expectedTotalIncomeSumDiff)
        {
            // If either total is null the comparison is skipped and the operation counts as
            // successful. For example, a total of 100 before and 122 after, with 22 expected,
            // returns true.
            if (currentState.TotalIncomeSum.HasValue && stateBefore.TotalIncomeSum.HasValue
                && currentState.TotalIncomeSum - stateBefore.TotalIncomeSum != expectedTotalIncomeSumDiff)
            {
                PluginContext.Log.Info($"Total income sum deviation: expected diff: {expectedTotalIncomeSumDiff}, but actual diff is: {currentState.TotalIncomeSum - stateBefore.TotalIncomeSum}");
                return false;
            }

            return true;
        }

        private VerifierState GetCurrentState()
        {
            return new VerifierState
            {
                TotalIncomeSum = GetTotalIncomeSum()
            };
        }

        private static VerifierState GetStateBefore(IOperationDataContext operationDataContext)
        {
            // Null or empty custom data means no baseline has been saved yet.
            return string.IsNullOrEmpty(operationDataContext.GetCustomData()) ? null : VerifierState.DeserializeState(operationDataContext.GetCustomData());
        }

        internal decimal GetTotalIncomeSum()
        {
            var lastState = DbStorage.GetLastCashRegisterState();
            // A missing stored state counts as zero income.
            return lastState?.TotalIncome ?? decimal.Zero;
        }
    }

    internal class VerifierState
    {
        public decimal? TotalIncomeSum { get; set; }

        public static string SerializeState(VerifierState verifierState)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(verifierState);
        }

        public static VerifierState DeserializeState(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<VerifierState>(data);
        }
    }
}
