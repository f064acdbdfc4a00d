/*
 * Decides, from a cheque task and its operation data context, whether the cheque operation
 * succeeded.
 */
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.EfstaEs.Services.CashState
{
    interface ICashStateManager
    {
        bool IsChequeOperationSuccessful(ChequeTask chequeTask, IOperationDataContext operationDataContext);
    }
}
