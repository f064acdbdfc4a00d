namespace Brarovo.Front.Api.EfstaEs.Services
{
#pragma warning disable SA1516 // Элементы, оставленные для справки, и гетеры/сеттеры никогда не разделяются пустой строкой.
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Hosting;

    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
    using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
    using Brarovo.Front.Api.EfstaEs.Extensions;
    using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
    using Brarovo.Front.Api.UI;

    /// <summary>
    /// <para>
    /// This class servises events in the order processing.
    /// It may contain such events as the cancellation of the check, 
    /// the deletion of the order, the division of the order, 
    /// the deletion of dishes on the order before and after printing.
    /// </para>
    /// </summary>
    /// <param name="cachedAPIRequestService">Sends the audits to the EFR, caching them while it cannot be reached</param>
    /// <param name="efstaFactory">Cash register interaction class</param>
    internal class OrderManager(ICachedAPIRequestService cachedAPIRequestService, IEfstaFactory efstaFactory) : IHostedService, IDisposable
    {
        /// <summary>
        /// The NIF check counts digits only, so letters and separators do not count toward these
        /// bounds.
        /// </summary>
        private const int minNifNumberLength = 2;
        private const int maxNifNumberLength = 12;

        /// <summary>
        /// Holds every notification subscription made in StartAsync so that Dispose can release
        /// them together.
        /// </summary>
        private System.Reactive.Disposables.CompositeDisposable _subscriptions;
        private ICachedAPIRequestService _cachedAPIRequestService = cachedAPIRequestService;
        private IEfstaFactory _efstaFactory = efstaFactory;

        /// <param name="cancellationToken">Stop token</param>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Subscriptions are collected in a local first and assigned to the field only after
            // all of them succeed.
            System.Reactive.Disposables.CompositeDisposable subscriptions = new System.Reactive.Disposables.CompositeDisposable();
            subscriptions.Add(PluginContext.Notifications.OrderBillCancelled.Subscribe(OrderBillCancelled));
            subscriptions.Add(PluginContext.Notifications.BeforeDeleteOrder.Subscribe(BeforeDeleteOrder));
            subscriptions.Add(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplittedByCashRegisters));
            subscriptions.Add(PluginContext.Notifications.BeforeDeletePrintedItems.Subscribe(BeforeDeletePrintedItem));
            subscriptions.Add(PluginContext.Notifications.BeforeDeleteNonPrintedItems.Subscribe(BeforeDeleteNonPrintedItem));
            // The POS for bill cheques is always the single point of sale whose cash register
            // matches the fiscal device. Single throws if none or several match, so exactly one
            // terminal POS must be bound to that device.
            subscriptions.Add(PluginContext.Notifications.BillChequePosResolving.Subscribe(_ =>
            PluginContext.Operations.GetHostTerminalPointsOfSale().Single(pos => pos.CashRegister.Id == _efstaFactory.DeviceId)));
            this._subscriptions = subscriptions;
            return Task.CompletedTask;
        }

        /// <param name="cancellationToken">Stop token</param>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Nothing is released here; the subscriptions stay active until Dispose is called.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Callers pass a descriptive string as methodName, which replaces the caller name in the
        /// log line.
        /// </summary>
        private static void LogMethodInfo([CallerMemberName] string methodName = null)
        {
            PluginLog.DebugInfo(PluginContext.Log, $"OrderManager.{methodName}");
        }

        /// <summary>
        /// Event handler to record the cancellation of check of the order. The event is launched after the cancellation is completed.
        /// </summary>
        /// <param name="x"> а ценность это:
        /// <para>
        /// <paramref name="x.Item1"/> is the order for which cancellation is canceled 
        /// </para>
        /// <para>
        /// <paramref name="x.Item2"/> is the the waiter who canceled the cheque
        /// </para>
        /// </param>
        private void OrderBillCancelled((IOrder, IUser) x)
        {
            // The order number and open time identify the cancelled bill in the audit record.
            LogMethodInfo($"{nameof(OrderBillCancelled)}. Order #{x.Item1.Number} ({x.Item1.Id}).");
            _cachedAPIRequestService.RegisterAudit(AuditEvent.BillChequeCanceled, x.Item2, [x.Item1.Number, x.Item1.OpenTime.ToCustomString()]);
        }

        /// <summary>
        /// Event handler to record the deletion of the order. The event is launched before the deletion of the order.
        /// </summary>
        /// 
        /// <param name="x"> а ценность это:
        /// <para>
        /// <paramref name="x.Item1"/> is the order to be removed
        /// </para>
        /// <para>
        /// <paramref name="x.Item2"/> is the waiter deleting the order
        /// </para>
        /// </param>
        private void BeforeDeleteOrder((IOrder, IUser, IViewManager) x)
        {
            // The audit runs before deletion, while the order's number and open time can still be
            // read.
            LogMethodInfo($"{nameof(BeforeDeleteOrder)}. Order #{x.Item1.Number} ({x.Item1.Id}).");
            _cachedAPIRequestService.RegisterAudit(AuditEvent.OrderDeleted, x.Item2, [x.Item1.Number, x.Item1.OpenTime.ToCustomString()]);
        }

        /// <summary>
        /// Event handler to record the division of the order. 
        /// The event is started after the division, but before sending to the customer display
        /// </summary>
        /// 
        /// <param name="x"> is a value that describes:
        /// <para>
        /// <paramref name="x.Item1"/> is the splitted order 
        /// </para>
        /// <para>
        /// <paramref name="x.Item2"/> is the list of cash register ids the order is split by
        /// </para>
        /// <para>
        /// <paramref name="x.Item3"/> is the user splitting the order
        /// </para>
        /// </param>
        private void OrderSplittedByCashRegisters((IOrder, Guid[], IUser) x)
        {
            LogMethodInfo($"{nameof(OrderSplittedByCashRegisters)}. Order #{x.Item1.Number} ({x.Item1.Id}).");
            // A split is recorded under the same OrderDeleted event as a deletion, with the
            // splitting user (Item3) as the actor.
            _cachedAPIRequestService.RegisterAudit(AuditEvent.OrderDeleted, x.Item3, [x.Item1.Number, x.Item1.OpenTime.ToCustomString()]);
        }

        /// <summary>
        /// Event handler to record the deletion of positions on unprinted order.
        /// The event is launched after the selection of positions to remove and the reason for their remval, 
        ///  but before the actual removal
        /// </summary>
        /// 
        /// <param name="x"> a value that describes the following data:
        /// <para>
        /// <paramref name="x.Item1"/> is the order from which position is deleted
        /// </para>
        /// <para>
        /// <paramref name="x.Item2"/> is the list of root positions that need to be removed from the checl
        /// </para>
        /// <para>
        /// <paramref name="x.Item3"/> is the list of modifier positions to remove from the check
        /// </para>
        /// <para>
        /// <paramref name="x.Item4"/> is the waiter deleting the order
        /// </para>
        /// </param>
        private void BeforeDeleteNonPrintedItem((IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager) x)
        {
            LogMethodInfo($"{nameof(BeforeDeleteNonPrintedItem)}. Order #{x.Item1.Number} ({x.Item1.Id}).");
            // Only root items are audited; modifier items in Item3 produce no audit record. Each
            // root item gets its own record, and an empty selection records nothing.
            foreach (var item in x.Item2)
            {
                var product = item.GetProduct();
                // Each record holds the product number, product name and order number, so one
                // entry identifies both the item and its order.
                _cachedAPIRequestService.RegisterAudit(AuditEvent.OrderItemDeleted, x.Item4, [product.Number, product.Name, x.Item1.Number]);
            }
        }

        /// <summary>
        /// Event handler to record the deletion of positions on the printed order.
        /// The event is launched after the deletion of the position has been allowed and the reason for deleting the position has been selected.
        /// </summary>
        /// 
        /// <param name="x"> это ценность, которая описывает следующие данные:
        /// <para>
        /// <paramref name="x.Item1"/> is the order from which position is deleted
        /// </para>
        /// <para>
        /// <paramref name="x.Item2"/> is the list of root positions that need to be removed from the checl
        /// </para>
        /// <para>
        /// <paramref name="x.Item3"/> is the list of modifier positions to remove from the check
        /// </para>
        /// <para>
        /// <paramref name="x.Item4"/> is the method of removal
        /// </para>
        /// <para>
        /// <paramref name="x.Item5"/> is the waiter deleting the order
        /// </para>
        /// </param>
        private void BeforeDeletePrintedItem((IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager) x)
        {
            LogMethodInfo($"{nameof(BeforeDeletePrintedItem)}. Order #{x.Item1.Number} ({x.Item1.Id}).");
            // This does the same as the non-printed case, but the user is Item5 because Item4 is
            // the deletion method.
            foreach (var item in x.Item2)
            {
                var product = item.GetProduct();
                _cachedAPIRequestService.RegisterAudit(AuditEvent.OrderItemDeleted, x.Item5, [product.Number, product.Name, x.Item1.Number]);
            }
        }

        /// <summary>
        /// Validates that recived tax payer number contains minimal digits for parsing as tax payer number
        /// </summary>
        /// <param name="nifNumber">Target tax payer number that should be checked</param>
        internal static bool CheckTaxPayerNum(string nifNumber)
        {
            // The start and finish log calls bracket the check so that its inputs and result show
            // up in the plugin log.
            PluginLog.StartMethod(PluginContext.Log);

            // Non-digit characters are dropped before measuring, so "B-12.345" counts as 5 digits.
            // A null input throws here, because Where is called on nifNumber.
            string nifOnlyDigits = new string(nifNumber.Where(char.IsDigit).ToArray());
            // The bounds are inclusive. 2 to 12 digits pass, so "12" is valid, while a single
            // digit or 13 digits fails, and so does a string with no digits at all.
            var result = nifOnlyDigits.Length >= minNifNumberLength && nifOnlyDigits.Length <= maxNifNumberLength;

            PluginLog.FinishMethod(
              PluginContext.Log,
              $@"{nifOnlyDigits.Length} >= {minNifNumberLength} && {nifOnlyDigits.Length} <={maxNifNumberLength} result is",
              result);

            return result;
        }

        public void Dispose()
        {
            // The null check covers Dispose being called before StartAsync, when no subscriptions
            // exist yet.
            _subscriptions?.Dispose();
        }
    }
}
