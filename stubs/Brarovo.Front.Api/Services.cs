/*
 * Stands in for the front program's API: the operations and notifications the front program
 * offers its plug-ins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IOperationService
    {
        ITerminal CurrentTerminal { get; }
        ITerminal GetHostTerminalFromDatabase();
        IHostTerminalSettings GetHostTerminalSettings();
        IEnumerable<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group);
        IEnumerable<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group);
        IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale();

        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, IAuthCredentials credentials);

        IUser GetCurrentUser();
        IUser GetUserById(Guid userId);
        IAuthCredentials GetDefaultCredentials();

        ICashRegisterInfo GetCashRegisterInfoById(Guid deviceId);
        ICashRegisterInfo TryGetCashRegisterInfoById(Guid deviceId);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);

        IPrinterQueueRef TryGetBillPrinter(IRestaurantSection section, bool checkAvailability);
        IPrinterQueueRef TryGetReceiptChequePrinter(bool checkAvailability);
        IPrinterQueueRef GetReportPrinter();
        bool Print(IPrinterQueueRef printer, Document document);
        Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister);
        IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid, Document), Document> handler);

        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source);

        string TryGetCustomData(string key);
        void AddOrUpdateCustomData(string key, string value);

        /// <summary>
        /// The implementation gets the argument with the calling plug-in's terminal name, module
        /// id and terminal id.
        /// </summary>
        IDisposable RegisterExternalOperation<TArg, TResult>(string serviceName, string methodName,
            Func<(TArg, string, int, Guid), TResult> implementation);
        /// <exception cref="Exceptions.ExternalOperationFailedException">The terminal can't be reached or
        /// has no such operation.</exception>
        TResult CallExternalOperation<TArg, TResult>(int moduleId, string serviceName, string methodName, TArg arg,
            ITerminal terminal);

        IButton AddButton(ButtonPlace place, string caption, bool isChecked, Action<ButtonClickArgs> onClick);
    }

    public interface INotificationService
    {
        IObservable<(CultureInfo, CultureInfo)> CurrentCultureChanged { get; }
        IObservable<IUser> CurrentUserChanged { get; }
        IObservable<IRestaurant> RestaurantChanged { get; }
        IObservable<EntityChangedEventArgs<ITerminal>> TerminalChanged { get; }
        IObservable<(IOrder, IUser)> OrderBillCancelled { get; }
        IObservable<(IOrder, IUser, IViewManager)> BeforeDeleteOrder { get; }
        IObservable<(IOrder, Guid[], IUser)> OrderSplittedByCashRegisters { get; }
        IObservable<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager)> BeforeDeletePrintedItems { get; }
        IObservable<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager)> BeforeDeleteNonPrintedItems { get; }
        IResolvingEvent<IOrder, IPointOfSale> BillChequePosResolving { get; }
    }
}
