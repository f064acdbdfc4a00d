/*
 * Stands in for the restaurant front program: the services it gives a plug-in through
 * PluginContext (operations, notifications, integration, log) and the dialogs of its screens,
 * all in memory. Dialogs ask on the output and read the answer from the next input line;
 * printed documents are written out as text after the plug-in's before-format-document handlers
 * have run on them. Terminals exchange external operations over loopback HTTP.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    internal sealed partial class FrontProgram : IOperationService, INotificationService, IIntegrationService, ILog, IViewManager, IDisposable
    {
        private readonly Seed seed;
        private readonly Terminal terminal;
        private readonly string dataDirectory;
        private readonly TextWriter output;
        private readonly TextWriter logFile;
        private TextReader input = TextReader.Null;
        /// <summary>The terminal's own cultures, those it started with.</summary>
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;
        private readonly CultureInfo uiCulture = CultureInfo.CurrentUICulture;
        private HttpListener externalOperationsListener;

        private readonly List<ICashRegisterFactory> cashRegisterFactories = new List<ICashRegisterFactory>();
        private readonly List<IChequeTaskProcessor> chequeTaskProcessors = new List<IChequeTaskProcessor>();
        private readonly List<Func<(Guid, Document), Document>> formatDocumentHandlers = new List<Func<(Guid, Document), Document>>();
        private readonly List<Button> buttons = new List<Button>();
        private readonly ConcurrentDictionary<string, Func<JObject, JToken>> externalOperations = new ConcurrentDictionary<string, Func<JObject, JToken>>();
        private readonly ConcurrentDictionary<string, string> customData = new ConcurrentDictionary<string, string>();
        private readonly List<Func<IOrder, IPointOfSale>> billChequePosResolvers = new List<Func<IOrder, IPointOfSale>>();

        private readonly Subject<(CultureInfo, CultureInfo)> currentCultureChanged = new Subject<(CultureInfo, CultureInfo)>();
        private readonly Subject<IUser> currentUserChanged = new Subject<IUser>();
        private readonly Subject<IRestaurant> restaurantChanged = new Subject<IRestaurant>();
        private readonly Subject<EntityChangedEventArgs<ITerminal>> terminalChanged = new Subject<EntityChangedEventArgs<ITerminal>>();
        private readonly Subject<(IOrder, IUser)> orderBillCancelled = new Subject<(IOrder, IUser)>();
        private readonly Subject<(IOrder, IUser, IViewManager)> beforeDeleteOrder = new Subject<(IOrder, IUser, IViewManager)>();
        private readonly Subject<(IOrder, Guid[], IUser)> orderSplittedByCashRegisters = new Subject<(IOrder, Guid[], IUser)>();
        private readonly Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager)> beforeDeletePrintedItems =
            new Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager)>();
        private readonly Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager)> beforeDeleteNonPrintedItems =
            new Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager)>();

        public FrontProgram(Seed seed, string terminalName, string dataDirectory, TextWriter output)
        {
            this.seed = seed;
            terminal = terminalName == null
                ? seed.Terminals.Single(t => t.IsMain)
                : seed.Terminals.Single(t => t.Name == terminalName);
            this.dataDirectory = dataDirectory;
            Directory.CreateDirectory(dataDirectory);
            this.output = TextWriter.Synchronized(output);
            logFile = TextWriter.Synchronized(new StreamWriter(Path.Combine(dataDirectory, "front.log"), true) { AutoFlush = true });
        }

        private void Write(string text)
        {
            output.WriteLine(text);
        }

        private static IDisposable Registration<T>(List<T> list, T item)
        {
            lock (list)
                list.Add(item);
            return Disposable.Create(() =>
            {
                lock (list)
                    list.Remove(item);
            });
        }

        #region IIntegrationService, ILog

        public string GetDataStorageDirectoryPath() => dataDirectory;

        public Version GetHostVersion() => typeof(FrontProgram).Assembly.GetName().Version;

        public void Info(string message) => Log("INFO", message);
        public void Warn(string message) => Log("WARN", message);
        public void Error(string message) => Log("ERROR", message);
        public void InfoFormat(string format, params object[] args) => Log("INFO", args.Length == 0 ? format : string.Format(format, args));
        public void ErrorFormat(string format, params object[] args) => Log("ERROR", format + " " + string.Join(" ", args));

        /// <summary>
        /// Everything goes to the log file; warnings and errors are shown on the output as well.
        /// </summary>
        private void Log(string level, string message)
        {
            logFile.WriteLine($"{DateTime.Now:O} {level} {message}");
            if (level != "INFO")
                Write($"[log {level}] {message.Split('\n')[0]}");
        }

        #endregion

        #region IViewManager

        public void ShowOkPopup(string title, string message) => Write($"[popup] {title}: {message}");

        public bool ShowYesNoPopup(string title, string message)
        {
            Write($"[question] {title}: {message} (yes/no)");
            var answer = input.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes";
        }

        public string ShowKeyboard(string title)
        {
            Write($"[keyboard] {title}:");
            return input.ReadLine();
        }

        #endregion

        #region IOperationService: organization, users, custom data, messages

        public ITerminal CurrentTerminal => terminal;
        public ITerminal GetHostTerminalFromDatabase() => terminal;
        public IHostTerminalSettings GetHostTerminalSettings() =>
            new HostTerminalSettings { IsMainTerminal = terminal.IsMain, Culture = culture, UICulture = uiCulture };
        /// <summary>
        /// The group argument is ignored in this stub: every seeded terminal is returned whichever
        /// group is asked for, unlike the front program, which gives only the terminals of that
        /// group.
        /// </summary>
        public IEnumerable<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group) => seed.Terminals;
        /// <summary>
        /// The group argument is ignored here too: all seeded sections come back, not only those of
        /// the given group as in the front program.
        /// </summary>
        public IEnumerable<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group) => seed.Sections;
        public IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale() =>
            new[] { new PointOfSale { Name = terminal.Name, CashRegister = terminal.CashRegister } };

        public IUser GetCurrentUser() => currentUser;
        public IUser GetUserById(Guid userId) => seed.Users.SingleOrDefault(u => u.Id == userId);
        public IAuthCredentials GetDefaultCredentials() => currentUser;

        public string TryGetCustomData(string key) => customData.TryGetValue(key, out var value) ? value : null;
        public void AddOrUpdateCustomData(string key, string value) => customData[key] = value;

        public void AddErrorMessage(string message, string source) => Write($"[error message] {source}: {message}");
        public void AddWarningMessage(string message, string source) => Write($"[warning message] {source}: {message}");

        public IButton AddButton(ButtonPlace place, string caption, bool isChecked, Action<ButtonClickArgs> onClick)
        {
            var button = new Button(place, caption, isChecked, onClick, Write);
            button.Registration = Registration(buttons, button);
            return button;
        }

        private sealed class HostTerminalSettings : IHostTerminalSettings
        {
            public bool IsMainTerminal { get; set; }
            public CultureInfo Culture { get; set; }
            public CultureInfo UICulture { get; set; }
        }

        private sealed class Button : IButton
        {
            private readonly Action<string> write;
            private bool isChecked;

            public Button(ButtonPlace place, string caption, bool isChecked, Action<ButtonClickArgs> onClick, Action<string> write)
            {
                Place = place;
                Caption = caption;
                this.isChecked = isChecked;
                OnClick = onClick;
                this.write = write;
            }

            public ButtonPlace Place { get; }
            public string Caption { get; }
            public Action<ButtonClickArgs> OnClick { get; }
            public IDisposable Registration { get; set; }

            public bool IsChecked
            {
                get => isChecked;
                set
                {
                    isChecked = value;
                    write($"[button] {Caption}: {(value ? "on" : "off")}");
                }
            }

            public void Dispose() => Registration.Dispose();
        }

        #endregion

        #region IOperationService: orders and devices

        public IOrder GetOrderById(Guid orderId) =>
            orders.SingleOrDefault(o => o.Id == orderId) ?? throw new ArgumentException($"No order {orderId}.");

        /// <summary>
        /// Only orders of the open shift are found; those of closed shifts are archived.
        /// </summary>
        public IOrder TryGetOrderById(Guid orderId) =>
            orders.SingleOrDefault(o => o.Id == orderId && o.ShiftNumber == session?.Number);

        public void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, IAuthCredentials credentials)
        {
            ((Order)order).ExternalData[key] = data.Value;
        }

        public ICashRegisterInfo GetCashRegisterInfoById(Guid deviceId) =>
            TryGetCashRegisterInfoById(deviceId) ?? throw new ArgumentException($"No cash register {deviceId}.");
        public ICashRegisterInfo TryGetCashRegisterInfoById(Guid deviceId) =>
            seed.Terminals.Select(t => t.CashRegister).SingleOrDefault(r => r.Id == deviceId);
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) =>
            cashRegister?.Id == terminal.CashRegister.Id ? session : null;

        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory) => Registration(cashRegisterFactories, factory);
        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Registration(chequeTaskProcessors, processor);

        #endregion

        #region IOperationService: printing

        private static readonly Printer ReceiptPrinter = new Printer { Name = "Receipt printer" };

        public IPrinterQueueRef TryGetBillPrinter(IRestaurantSection section, bool checkAvailability) =>
            ((Section)section)?.BillPrinter == null ? null : new Printer { Name = ((Section)section).BillPrinter };
        public IPrinterQueueRef TryGetReceiptChequePrinter(bool checkAvailability) => ReceiptPrinter;
        public IPrinterQueueRef GetReportPrinter() => ReceiptPrinter;

        public IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid, Document), Document> handler) =>
            Registration(formatDocumentHandlers, handler);

        /// <summary>
        /// Runs the registered before-format-document handlers on the document, then prints it.
        /// </summary>
        public bool Print(IPrinterQueueRef printer, Document document)
        {
            List<Func<(Guid, Document), Document>> handlers;
            lock (formatDocumentHandlers)
                handlers = formatDocumentHandlers.ToList();
            foreach (var handler in handlers)
                document = handler((Guid.NewGuid(), document));
            Write($"----- printed on {printer.Name} -----{Environment.NewLine}{document.ToText()}-----");
            return true;
        }

        public Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister)
        {
            var shiftOrders = orders.Where(o => o.ShiftNumber == session?.Number && o.IsPaid).ToList();
            return new Document
            {
                Markup = new XElement("doc",
                    new XElement("f1", reportId == "X_REPORT" ? "X REPORT" : "Z REPORT"),
                    new XElement("left", $"{cashRegister.Name}, shift #{session?.Number} opened {session?.OpenTime:g}"),
                    new XElement("section", new XAttribute("name", "closed_session_cash_sum")),
                    new XElement("left", $"Paid orders: {shiftOrders.Count}, sales {shiftOrders.Sum(o => o.ResultSum):0.00}"))
            };
        }

        private sealed class Printer : IPrinterQueueRef
        {
            public string Name { get; set; }
        }

        #endregion

        #region IOperationService: external operations

        public IDisposable RegisterExternalOperation<TArg, TResult>(string serviceName, string methodName,
            Func<(TArg, string, int, Guid), TResult> implementation)
        {
            var key = $"{serviceName}/{methodName}";
            externalOperations[key] = call => JToken.FromObject(implementation((
                call["Arg"].ToObject<TArg>(), (string)call["Terminal"], (int)call["ModuleId"], (Guid)call["TerminalId"])));
            return Disposable.Create(() => externalOperations.TryRemove(key, out _));
        }

        public TResult CallExternalOperation<TArg, TResult>(int moduleId, string serviceName, string methodName, TArg arg,
            ITerminal terminal)
        {
            var call = new JObject
            {
                ["Arg"] = JToken.FromObject(arg),
                ["Terminal"] = this.terminal.Name,
                ["ModuleId"] = moduleId,
                ["TerminalId"] = this.terminal.Id
            };
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    var answer = client.UploadString($"http://127.0.0.1:{((Terminal)terminal).Port}/{serviceName}/{methodName}", call.ToString());
                    return JToken.Parse(answer).ToObject<TResult>();
                }
            }
            catch (WebException ex)
            {
                throw new ExternalOperationFailedException($"{terminal.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the external operation calls of the other terminals on this terminal's port.
        /// </summary>
        private void StartExternalOperationsListener()
        {
            externalOperationsListener = new HttpListener();
            externalOperationsListener.Prefixes.Add($"http://127.0.0.1:{terminal.Port}/");
            externalOperationsListener.Start();
            new Thread(() =>
            {
                while (externalOperationsListener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = externalOperationsListener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (var response = context.Response)
                    {
                        try
                        {
                            var call = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                            if (!externalOperations.TryGetValue(context.Request.Url.AbsolutePath.Trim('/'), out var operation))
                            {
                                response.StatusCode = 404;
                                continue;
                            }
                            Write($"[external operation] {context.Request.Url.AbsolutePath} from {call["Terminal"]}");
                            var bytes = Encoding.UTF8.GetBytes(operation(call).ToString(Formatting.None));
                            response.OutputStream.Write(bytes, 0, bytes.Length);
                        }
                        catch (Exception ex)
                        {
                            Error("External operation failed: " + ex);
                            response.StatusCode = 500;
                        }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        #endregion

        #region INotificationService

        public IObservable<(CultureInfo, CultureInfo)> CurrentCultureChanged => currentCultureChanged;
        public IObservable<IUser> CurrentUserChanged => currentUserChanged;
        public IObservable<IRestaurant> RestaurantChanged => restaurantChanged;
        public IObservable<EntityChangedEventArgs<ITerminal>> TerminalChanged => terminalChanged;
        public IObservable<(IOrder, IUser)> OrderBillCancelled => orderBillCancelled;
        public IObservable<(IOrder, IUser, IViewManager)> BeforeDeleteOrder => beforeDeleteOrder;
        public IObservable<(IOrder, Guid[], IUser)> OrderSplittedByCashRegisters => orderSplittedByCashRegisters;
        public IObservable<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager)> BeforeDeletePrintedItems => beforeDeletePrintedItems;
        public IObservable<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager)> BeforeDeleteNonPrintedItems => beforeDeleteNonPrintedItems;
        public IResolvingEvent<IOrder, IPointOfSale> BillChequePosResolving => new ResolvingEvent(billChequePosResolvers);

        private sealed class ResolvingEvent : IResolvingEvent<IOrder, IPointOfSale>
        {
            private readonly List<Func<IOrder, IPointOfSale>> resolvers;

            public ResolvingEvent(List<Func<IOrder, IPointOfSale>> resolvers) => this.resolvers = resolvers;

            public IDisposable Subscribe(Func<IOrder, IPointOfSale> resolver) => Registration(resolvers, resolver);
        }

        #endregion

        public void Dispose()
        {
            externalOperationsListener?.Close();
            logFile.Dispose();
        }
    }
}
