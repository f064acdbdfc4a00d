/*
 * Plugs into the cash register's cheque-task hooks as a non-primary processor, since IsPrimary is
 * false. Its only active work happens before a cheque action: it stores the past order id from the
 * cheque extensions as custom data, under a key built from the cheque task id. Every other before
 * and after hook is empty, including those for sessions, pay-ins, pay-outs, X and Z reports and
 * correction tasks. Both hooks that return a result return null.
 */
namespace Brarovo.Front.Api.EfstaEs.Services
{
    using Brarovo.Front.Api.Data.Device;
    using Brarovo.Front.Api.Data.Device.Payment;
    using Brarovo.Front.Api.Data.Device.Printing;
    using Brarovo.Front.Api.Data.Device.Results;
    using Brarovo.Front.Api.Data.Device.Tasks;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.Data.Text;
    using Brarovo.Front.Api.Devices;
    using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
    using Brarovo.Front.Api.EfstaEs.Extensions;
    using Brarovo.Front.Api.UI;

    /// <summary>
    /// The class holds no fields, so each hook works only through its arguments and the shared
    /// PluginContext operations.
    /// </summary>
    internal class EfstaEsChequeTaskProcessor : IChequeTaskProcessor
    {
        /// <summary>
        /// The constructor takes no dependencies and sets no state, so a new instance behaves the
        /// same whenever the host creates it.
        /// </summary>
        public EfstaEsChequeTaskProcessor()
        {
        }

        /// <inheritdoc cref="BeforeDoChequeAction"/>
        public BeforeDoChequeActionResult BeforeDoChequeAction(
          ChequeTask chequeTask,
          ICashRegisterInfo device,
          CashRegisterChequeExtensions chequeExtensions,
          IViewManager viewManager)
        {
            // The key embeds the task id: a task whose Id is 42 gives the key "PastOrderId_42",
            // and the value is the string form of PastOrderId. Different task ids therefore give
            // separate entries. chequeExtensions must not be null, because PastOrderId is read
            // from it before the call is made.
            PluginContext
              .Operations
              .AddOrUpdateCustomData($"PastOrderId_{chequeTask.Id}", chequeExtensions.PastOrderId.ToString());

            // No BeforeDoChequeActionResult is built, so this hook only records data and leaves
            // the cheque action itself as it was.
            return null;
        }

        /// <inheritdoc cref="IChequeTaskProcessor.IsPrimary"/>
        public bool IsPrimary => false;

        /// <inheritdoc cref="AfterDoChequeAction"/>
        public void AfterDoChequeAction(
          ChequeTask chequeTask,
          PostResult result,
          ICashRegisterInfo device,
          IOperationService operationService,
          IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="AfterOpenSession"/> 
        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="AfterPayIn"/>    
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="AfterPayOut"/>
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="AfterXReport"/>    
        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="AfterZReport"/> 
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="BeforeOpenSession"/>  
        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="BeforePayIn"/>   
        public void BeforePayIn(
          ICashRegisterInfo device,
          decimal sumToPayIn,
          bool isCloseSession,
          IUser cashier,
          IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="BeforePayOut"/>
        public void BeforePayOut(
          ICashRegisterInfo device,
          decimal availableSum,
          ref decimal sumToPayOut,
          bool isCloseSession,
          IUser cashier,
          IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="BeforeXReport"/>    
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="BeforeZReport"/> 
        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="BeforeDoFfd11CorrectionOnPaymentOrderAction"/>
        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(
          Ffd11CorrectionTask correctionTask,
          ICashRegisterInfo device,
          IViewManager viewManager)
        {
            // Like BeforeDoChequeAction, this returns null, but it records nothing, so correction
            // tasks leave no custom data behind.
            return null;
        }

        /// <inheritdoc cref="AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask,PostResult,ICashRegisterInfo,IViewManager)"/>
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(
          Ffd11CorrectionTask correctionTask,
          PostResult result,
          ICashRegisterInfo device,
          IViewManager viewManager)
        {
        }

        /// <inheritdoc cref="AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask,PostResult,ICashRegisterInfo,IOperationService,IViewManager)"/>
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(
          Ffd11CorrectionTask correctionTask,
          PostResult result,
          ICashRegisterInfo device,
          IOperationService operationService,
          IViewManager viewManager)
        {
        }
    }
}
