/*
 * Stands in for the restaurant front program: loads the plug-in from its assembly as the front
 * program does, creates its cash register, and turns typed commands (one a line) into what a
 * cashier does on the front program's screens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Payment;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Newtonsoft.Json;

namespace FrontHost
{
    internal sealed partial class FrontProgram
    {
        internal const string HelpText = @"Commands (one a line; quote words with spaces, ""like this""):
  help                                    this list
  logon <user> | logoff                   log a user on / off
  shift open                              open the cash shift
  order new <table> | order <number>      new order on a table / select an order
  orders | show                           list the orders / show the selected one
  add <product> [qty] [+<modifier> ...]   product item with modifiers (one per unit)
  compound <product> [<product>] [qty] [+<modifier> ...]   compound item of one or two halves
  service <product> [qty]                 service item
  tips <sum>                              tips left with the order
  send                                    send the order to the kitchen (its items are printed)
  delete item <n>                         delete the n-th item of the order
  delete order | split                    delete / split the order by cash registers
  bill | bill cancel                      print / cancel the guest bill
  pay [cash=<sum>] [card=<sum>] [name=<text>] [nif=<text>] [address=..] [city=..] [zip=..] [country=..] [prepayment]
                                          pay the order (no sums: in cash, exactly)
  retry                                   send the last cheque again, as after a lost answer
  refund <order number>                   refund a paid order, also one of a closed shift
  payin <sum> | payout <sum>              put cash in / take cash out
  xreport | zreport                       X report / Z report (closes the shift)
  drawer                                  open the cash drawer
  restaurant <property> <value>           change a restaurant property (LegalName, LegalAddress, TaxId, City,
                                          ZipCode, Country, DepartmentCode, RegistrationNumber, AccountingReasonCode)
  terminal name <value>                   rename this terminal
  culture [<culture> [<ui culture>]]      change the culture (none: the terminal's)
  device info|status|data|query|params|stop|start|remove
  device set <setting> <value>            change a device setting (Host, Port, MaxCachePaymentSum, HeaderLogoPath,
                                          FooterLogoPath, PrintReceiptTemplate, GuestBillPrintTimeout)
  buttons | press <n>                     the plug-in's buttons / press one
  wait <seconds>                          let time pass
  quit                                    unload the plug-in and leave";

        internal readonly List<Order> orders = new List<Order>();
        private Order currentOrder;
        private CafeSession session;
        private int lastShiftNumber;
        private int lastOrderNumber;
        private User currentUser;
        private IFrontPlugin plugin;
        private bool shutdownRequested;
        private ICashRegister device;
        private CashRegisterSettings deviceSettings;
        private (ChequeTask Task, OperationDataContext Context) lastCheque;

        public bool Echo { get; set; }
        public bool Quit { get; private set; }

        /// <summary>
        /// Loads the plug-in as the front program does: constructs its IFrontPlugin class, then
        /// creates the cash register through the factory it registered and sets it up to work with
        /// the given EFR address.
        /// </summary>
        public void Load(string pluginPath, string efrHost, int? efrPort)
        {
            PluginContext.Initialize(this, this, this, this, reason =>
            {
                Write($"[front] the plug-in asks to be shut down {reason}");
                shutdownRequested = true;
            });
            StartExternalOperationsListener();

            var assembly = Assembly.LoadFrom(pluginPath);
            plugin = (IFrontPlugin)Activator.CreateInstance(assembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t)));
            if (shutdownRequested)
            {
                Unload();
                return;
            }
            Write($"[front] plug-in {assembly.GetName().Name} loaded on terminal {terminal.Name}");

            var factory = cashRegisterFactories.Single();
            var defaults = (CashRegisterSettings)factory.DefaultDeviceSettings;
            device = factory.Create(terminal.CashRegister.Id, Copy(defaults));
            Write($"[front] device {factory.FactoryCode} created: {device.DeviceName}");

            var settings = Copy(defaults);
            settings.DeviceId = terminal.CashRegister.Id;
            settings.FriendlyName = terminal.CashRegister.Name;
            settings.Autorun = true;
            if (efrHost != null)
                SetSetting(settings, "Host", efrHost);
            if (efrPort != null)
                SetSetting(settings, "Port", efrPort.Value.ToString(CultureInfo.InvariantCulture));
            Setup(settings);
        }

        public void Unload()
        {
            plugin?.Dispose();
            plugin = null;
            device = null;
            Write($"[front] plug-in unloaded; left registered: {cashRegisterFactories.Count} factories, {chequeTaskProcessors.Count} " +
                  $"processors, {formatDocumentHandlers.Count} document handlers, {buttons.Count} buttons, {billChequePosResolvers.Count} resolvers");
        }

        /// <summary>
        /// Runs the commands read from the input; dialogs take their answers from the same input.
        /// </summary>
        public void Run(TextReader commands)
        {
            input = commands;
            string line;
            while (!Quit && (line = input.ReadLine()) != null)
            {
                if (Echo)
                    Write("> " + line);
                Execute(line);
            }
        }

        private void Execute(string line)
        {
            var args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (args.Count == 0)
                return;
            try
            {
                if (plugin == null && args[0] != "help" && args[0] != "quit")
                    throw new InvalidOperationException("The plug-in is not loaded.");
                Execute(args[0].ToLowerInvariant(), args.Skip(1).ToList());
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                Write($"[error] {ex.GetType().Name}: {ex.Message}");
                logFile.WriteLine(ex);
            }
        }

        private void Execute(string command, List<string> args)
        {
            switch (command)
            {
                case "help":
                    Write(HelpText);
                    break;
                case "logon":
                    currentUser = seed.Users.Single(u => u.Name.Equals(Arg(args, 0), StringComparison.OrdinalIgnoreCase));
                    currentUserChanged.OnNext(currentUser);
                    Write($"[front] {currentUser.Name} logged on");
                    break;
                case "logoff":
                    currentUser = null;
                    currentUserChanged.OnNext(null);
                    Write("[front] logged off");
                    break;
                case "shift":
                    if (session != null)
                        throw new InvalidOperationException($"Shift #{session.Number} is open.");
                    WriteResult(CashRegister.DoOpenSession(new OpenSessionTask(), Cashier(), this));
                    session = new CafeSession { Number = ++lastShiftNumber, OpenTime = DateTime.Now, CashRegister = terminal.CashRegister };
                    // Orders still open move on to the new shift.
                    orders.Where(o => !o.IsPaid && !o.IsRefunded).ToList().ForEach(o => o.ShiftNumber = session.Number);
                    Write($"[front] shift #{session.Number} opened");
                    break;
                case "order":
                    SelectOrder(args);
                    break;
                case "orders":
                    foreach (var order in orders)
                        Write($"  order #{order.Number}, table {order.Tables[0].Number}, shift #{order.ShiftNumber}, {order.ResultSum:0.00}, {State(order)}");
                    break;
                case "show":
                    Show(CurrentOrder());
                    break;
                case "add":
                    AddItem(args, a => new ProductItem { Product = seed.FindProduct(a[0]), Amount = Quantity(a, 1) });
                    break;
                case "compound":
                    AddItem(args, a =>
                    {
                        var secondary = a.Count > 1 && !decimal.TryParse(a[1], NumberStyles.Number, CultureInfo.InvariantCulture, out _);
                        var amount = Quantity(a, secondary ? 2 : 1);
                        return new CompoundItem
                        {
                            Amount = amount,
                            Primary = Component(a[0], amount, secondary ? 2 : 1),
                            Secondary = secondary ? Component(a[1], amount, 2) : null
                        };
                    });
                    break;
                case "service":
                    AddItem(args, a => new ServiceItem { Service = seed.FindProduct(a[0]), Amount = Quantity(a, 1) });
                    break;
                case "tips":
                    CurrentOrder().DonationList.Add(new PaymentItem { Type = seed.PaymentTypes.First(), Sum = Number(Arg(args, 0)) });
                    Show(CurrentOrder());
                    break;
                case "send":
                    CurrentOrder().ItemList.ForEach(i => i.Printed = true);
                    Write($"[front] order #{CurrentOrder().Number} sent to the kitchen");
                    break;
                case "delete":
                    Delete(args);
                    break;
                case "split":
                    orderSplittedByCashRegisters.OnNext((CurrentOrder(), new[] { terminal.CashRegister.Id }, currentUser));
                    Write($"[front] order #{CurrentOrder().Number} split by cash registers");
                    break;
                case "bill":
                    Bill(args.FirstOrDefault() == "cancel");
                    break;
                case "pay":
                    Pay(args);
                    break;
                case "retry":
                    WriteResult(CashRegister.DoCheque(lastCheque.Task ?? throw new InvalidOperationException("No cheque yet."), this, lastCheque.Context, this));
                    break;
                case "refund":
                    Refund(int.Parse(Arg(args, 0)));
                    break;
                case "payin":
                    RequireShift();
                    WriteResult(CashRegister.DoPayIn(new PayInTask { Sum = Number(Arg(args, 0)) }, Cashier(), this));
                    break;
                case "payout":
                    RequireShift();
                    WriteResult(CashRegister.DoPayOut(new PayOutTask { Sum = Number(Arg(args, 0)) }, Cashier(), this));
                    break;
                case "xreport":
                    RequireShift();
                    WriteResult(CashRegister.DoXReport(new XReportTask(), Cashier(), this));
                    break;
                case "zreport":
                    RequireShift();
                    WriteResult(CashRegister.DoZReport(session, new ZReportTask(), Cashier(), this));
                    Write($"[front] shift #{session.Number} closed");
                    session = null;
                    break;
                case "drawer":
                    CashRegister.OpenDrawer(Cashier(), this);
                    break;
                case "restaurant":
                    var property = typeof(Restaurant).GetProperties()
                        .Single(p => p.Name.Equals(Arg(args, 0), StringComparison.OrdinalIgnoreCase) && p.PropertyType == typeof(string));
                    property.SetValue(seed.Restaurant, Arg(args, 1));
                    restaurantChanged.OnNext(seed.Restaurant);
                    Write($"[front] restaurant {property.Name}: {Arg(args, 1)}");
                    break;
                case "terminal":
                    terminal.Name = Arg(args, 1);
                    terminalChanged.OnNext(new EntityChangedEventArgs<ITerminal>(terminal));
                    Write($"[front] terminal renamed {terminal.Name}");
                    break;
                case "culture":
                    currentCultureChanged.OnNext(args.Count == 0
                        ? ((CultureInfo)null, (CultureInfo)null)
                        : (new CultureInfo(args[0]), new CultureInfo(args.Count > 1 ? args[1] : args[0])));
                    Write($"[front] culture {CultureInfo.CurrentCulture.Name}, UI culture {CultureInfo.CurrentUICulture.Name}");
                    break;
                case "device":
                    DeviceCommand(args);
                    break;
                case "buttons":
                    for (var i = 0; i < buttons.Count; i++)
                        Write($"  {i + 1}. [{buttons[i].Place}] {buttons[i].Caption}" + (buttons[i].Place == ButtonPlace.PaymentScreen ? (buttons[i].IsChecked ? " (on)" : " (off)") : ""));
                    break;
                case "press":
                    var button = buttons[int.Parse(Arg(args, 0)) - 1];
                    button.OnClick(new ButtonClickArgs(button.Place == ButtonPlace.PluginsMenu ? null : currentOrder, this));
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds((double)Number(Arg(args, 0))));
                    break;
                case "quit":
                    if (plugin != null)
                        Unload();
                    Quit = true;
                    break;
                default:
                    throw new ArgumentException($"Unknown command \"{command}\"; type help.");
            }
        }

        #region Orders

        private void SelectOrder(List<string> args)
        {
            if (Arg(args, 0) == "new")
            {
                var table = int.Parse(Arg(args, 1));
                if (!seed.Sections.Any(s => s.TableNumbers.Contains(table)))
                    throw new ArgumentException($"No table {table}.");
                currentOrder = new Order
                {
                    Number = ++lastOrderNumber,
                    Tables = new[] { new Table(table) },
                    ShiftNumber = session?.Number ?? 0
                };
                orders.Add(currentOrder);
            }
            else
            {
                currentOrder = orders.Single(o => o.Number == int.Parse(args[0]));
            }
            Show(currentOrder);
        }

        private void AddItem(List<string> args, Func<List<string>, OrderItem> create)
        {
            var order = CurrentOrder();
            if (order.IsPaid)
                throw new InvalidOperationException($"Order #{order.Number} is paid.");
            var item = create(args.Where(a => !a.StartsWith("+")).ToList());
            var modifiers = item is CompoundItem compound ? compound.CommonModifierList : ((item as ProductItem)?.Modifiers ?? new List<ModifierItem>());
            var amount = (item as ProductItem)?.Amount ?? (item as CompoundItem)?.Amount ?? 1;
            modifiers.AddRange(args.Where(a => a.StartsWith("+")).Select(a => new ModifierItem { Product = seed.FindProduct(a.Substring(1)), Amount = amount }));
            order.ItemList.Add(item);
            Show(order);
        }

        /// <summary>
        /// A half of a compound item of two halves costs half its product's price.
        /// </summary>
        private CompoundComponent Component(string productName, decimal amount, int parts)
        {
            var product = seed.FindProduct(productName);
            return new CompoundComponent { Product = product, Price = product.Price / parts, ResultSum = product.Price / parts * amount };
        }

        private void Delete(List<string> args)
        {
            var order = CurrentOrder();
            if (Arg(args, 0) == "order")
            {
                beforeDeleteOrder.OnNext((order, currentUser, this));
                orders.Remove(order);
                currentOrder = null;
                Write($"[front] order #{order.Number} deleted");
                return;
            }
            var item = order.ItemList[int.Parse(Arg(args, 1)) - 1];
            IReadOnlyCollection<Brarovo.Front.Api.Data.Orders.IOrderRootItem> deleted = new[] { item };
            var noModifiers = new Brarovo.Front.Api.Data.Orders.IOrderModifierItem[0];
            if (item.Printed)
                beforeDeletePrintedItems.OnNext((order, deleted, noModifiers, new DeletionMethod(), currentUser, this));
            else
                beforeDeleteNonPrintedItems.OnNext((order, deleted, noModifiers, currentUser, this));
            order.ItemList.Remove(item);
            Show(order);
        }

        private void Show(Order order)
        {
            Write($"  order #{order.Number}, table {order.Tables[0].Number}, {State(order)}");
            for (var i = 0; i < order.ItemList.Count; i++)
            {
                var item = order.ItemList[i];
                Write($"  {i + 1}. {item.Title}{(item.Printed ? " (printed)" : "")}  {item.ResultSum:0.00}");
                foreach (var modifier in item.AllModifiers)
                    Write($"       + {modifier.Amount} x {modifier.Product.Name}  {modifier.ResultSum:0.00}");
            }
            if (order.DonationList.Count > 0)
                Write($"  tips {order.DonationList.Sum(d => d.Sum):0.00}");
            Write($"  total {order.ResultSum:0.00}");
            foreach (var payment in order.PaymentList)
                Write($"  paid {payment.Type.Name} {payment.Sum:0.00}");
            foreach (var data in order.ExternalData)
                Write($"  {data.Key}: {data.Value}");
        }

        private static string State(Order order) =>
            order.IsRefunded ? "refunded" : order.IsPaid ? "paid" : order.IsBilled ? "billed" : "open";

        #endregion

        #region Cash register tasks

        private void Bill(bool cancel)
        {
            var order = CurrentOrder();
            var billTask = new BillTask
            {
                OrderId = order.Id,
                CashierId = Cashier().Id,
                CashierTaxpayerId = Cashier().TaxpayerId,
                IsRefund = cancel,
                Sales = Sales(order)
            };
            if (cancel)
            {
                WriteResult(CashRegister.DoBillCheque(billTask, this));
                order.IsBilled = false;
                orderBillCancelled.OnNext((order, currentUser));
                Write($"[front] guest bill of order #{order.Number} cancelled");
                return;
            }

            var pointOfSale = billChequePosResolvers.LastOrDefault()?.Invoke(order);
            Write($"[front] bill cheque point of sale: {pointOfSale?.Name} ({pointOfSale?.CashRegister.Name})");
            // The front program prints its guest bill while the device registers it; the plug-in's
            // document handler puts the registered fiscal data into it.
            var section = seed.Sections.Single(s => s.TableNumbers.Contains(order.Tables[0].Number));
            var printing = Task.Run(() => Print(TryGetBillPrinter(section, true) ?? TryGetReceiptChequePrinter(true), GuestBill(order)));
            try
            {
                WriteResult(CashRegister.DoBillCheque(billTask, this));
                order.IsBilled = true;
            }
            finally
            {
                printing.Wait();
            }
        }

        private Document GuestBill(Order order)
        {
            var template = ((DeviceStringSetting)deviceSettings.Settings.Single(s => s.Name == "PrintReceiptTemplate")).Value;
            return new Document
            {
                Markup = new XElement("doc",
                    new XElement("section", new XAttribute("name", template),
                        new XElement("f1", seed.Restaurant.LegalName),
                        new XElement("left", seed.Restaurant.LegalAddress)),
                    new XElement("section", new XAttribute("name", "bill"), new XAttribute("data", order.Id),
                        new XElement("left", $"Guest bill, order #{order.Number}, table {order.Tables[0].Number}"),
                        order.ItemList.Select(i => new XElement("left", $"{i.Title}  {i.TotalSum:0.00}")),
                        new XElement("f1", $"Total {order.DueSum:0.00}")),
                    new XElement("section", new XAttribute("name", "efsta_data")))
            };
        }

        private void Pay(List<string> args)
        {
            RequireShift();
            var order = CurrentOrder();
            if (order.IsPaid)
                throw new InvalidOperationException($"Order #{order.Number} is paid.");
            var options = args.Where(a => a.Contains("=")).ToDictionary(a => a.Split('=')[0].ToLowerInvariant(), a => a.Substring(a.IndexOf('=') + 1));
            var due = order.DueSum;
            var card = options.TryGetValue("card", out var cardText) ? Number(cardText) : 0;
            var cash = options.TryGetValue("cash", out var cashText) ? Number(cashText) : card == 0 ? due : 0;
            if (cash + card < due)
                throw new InvalidOperationException($"{due:0.00} is due.");

            var cashType = seed.PaymentTypes.First(p => p.Kind == PaymentTypeKind.Cash);
            var cardType = seed.PaymentTypes.First(p => p.Kind == PaymentTypeKind.Card);
            var task = new ChequeTask
            {
                Id = Guid.NewGuid(),
                OrderId = order.Id,
                OrderNumber = order.Number,
                CashierId = Cashier().Id,
                CashierTaxpayerId = Cashier().TaxpayerId,
                ResultSum = order.ResultSum,
                CashPayment = Math.Max(0, order.ResultSum - card),
                CashPayments = cash > 0 ? new List<ChequePayment> { new ChequePayment { Name = cashType.Name, Sum = cash, PaymentRegisterId = cashType.FiscalId } } : new List<ChequePayment>(),
                CardPayments = card > 0 ? new List<ChequePayment> { new ChequePayment { Name = cardType.Name, Sum = card, PaymentRegisterId = cardType.FiscalId } } : new List<ChequePayment>(),
                Sales = Sales(order),
                PrepaymentIds = args.Contains("prepayment") ? new List<Guid> { Guid.NewGuid() } : new List<Guid>(),
                CustomerDetailsInfo = options.Keys.Intersect(new[] { "name", "nif", "address", "city", "zip", "country" }).Any()
                    ? new OrganizationDetailsInfo
                    {
                        Name = options.TryGetValue("name", out var name) ? name : null,
                        Code = options.TryGetValue("nif", out var nif) ? nif : null,
                        Address = options.TryGetValue("address", out var address) ? address : null,
                        FullAddressCity = options.TryGetValue("city", out var city) ? city : null,
                        FullAddressIndex = options.TryGetValue("zip", out var zip) ? zip : null,
                        FullAddressCountry = options.TryGetValue("country", out var country) ? country : null
                    }
                    : null
            };

            order.PaymentList.Clear();
            if (cash > 0)
                order.PaymentList.Add(new PaymentItem { Type = cashType, Sum = cash });
            if (card > 0)
                order.PaymentList.Add(new PaymentItem { Type = cardType, Sum = card });
            try
            {
                DoCheque(task, new CashRegisterChequeExtensions());
            }
            catch
            {
                order.PaymentList.Clear();
                throw;
            }
            if (task.PrepaymentIds.Count == 0)
            {
                order.IsPaid = true;
                order.PaidCheque = task;
                Write($"[front] order #{order.Number} paid");
            }
        }

        private void Refund(int orderNumber)
        {
            RequireShift();
            var order = orders.Single(o => o.Number == orderNumber);
            if (!order.IsPaid)
                throw new InvalidOperationException($"Order #{order.Number} is not paid.");
            var task = new ChequeTask
            {
                Id = Guid.NewGuid(),
                IsRefund = true,
                OrderId = order.Id,
                OrderNumber = order.Number,
                CashierId = Cashier().Id,
                CashierTaxpayerId = Cashier().TaxpayerId,
                ResultSum = order.ResultSum,
                CashPayment = order.PaidCheque.CashPayment,
                CashPayments = order.PaidCheque.CashPayments,
                CardPayments = order.PaidCheque.CardPayments,
                Sales = Sales(order)
            };
            // An order of a closed shift is refunded with the front program's reference to it.
            DoCheque(task, new CashRegisterChequeExtensions { PastOrderId = order.ShiftNumber == session.Number ? (Guid?)null : order.Id });
            order.IsPaid = false;
            order.IsRefunded = true;
            Write($"[front] order #{order.Number} refunded");
        }

        private void DoCheque(ChequeTask task, CashRegisterChequeExtensions extensions)
        {
            foreach (var processor in chequeTaskProcessors.ToList())
                processor.BeforeDoChequeAction(task, terminal.CashRegister, extensions, this);
            lastCheque = (task, new OperationDataContext());
            WriteResult(CashRegister.DoCheque(task, this, lastCheque.Context, this));
        }

        /// <summary>
        /// The cheque's sales, one for each line of the order.
        /// </summary>
        private static List<ChequeSale> Sales(Order order)
        {
            var sales = new List<ChequeSale>();
            foreach (var item in order.ItemList)
            {
                switch (item)
                {
                    case ProductItem product:
                        sales.Add(new ChequeSale { Name = product.Product.Name, Amount = product.Amount, Sum = product.ResultSum });
                        break;
                    case CompoundItem compound:
                        foreach (var component in new[] { compound.Primary, compound.Secondary }.Where(c => c != null))
                            sales.Add(new ChequeSale { Name = component.Product.Name, Amount = compound.Amount, Sum = component.ResultSum });
                        break;
                    case ServiceItem service:
                        sales.Add(new ChequeSale { Name = service.Service.Name, Amount = service.Amount, Sum = service.ResultSum });
                        break;
                }
                sales.AddRange(item.AllModifiers.Where(m => !m.Deleted)
                    .Select(m => new ChequeSale { Name = m.Product.Name, Amount = m.Amount, Sum = m.ResultSum }));
            }
            return sales;
        }

        private void DeviceCommand(List<string> args)
        {
            switch (Arg(args, 0))
            {
                case "info":
                    var info = CashRegister.GetDeviceInfo();
                    Write($"[device] {CashRegister.DeviceName} {info.State}: {info.Comment}");
                    foreach (var setting in ((CashRegisterSettings)info.Settings).Settings)
                        Write($"  {setting.Name} = {(setting as DeviceStringSetting)?.Value ?? (setting as DeviceNumberSetting)?.Value?.ToString(CultureInfo.InvariantCulture)}");
                    break;
                case "status":
                    Write("[device] status " + JsonConvert.SerializeObject(CashRegister.GetCashRegisterStatus(new GetCashRegisterStatusTask())));
                    break;
                case "data":
                    WriteResult(CashRegister.GetCashRegisterData());
                    break;
                case "query":
                    Write("[device] query info " + JsonConvert.SerializeObject(CashRegister.GetQueryInfo()));
                    break;
                case "params":
                    Write("[device] driver parameters " + JsonConvert.SerializeObject(CashRegister.GetCashRegisterDriverParameters()));
                    break;
                case "stop":
                    CashRegister.Stop();
                    Write($"[device] {CashRegister.GetDeviceInfo().State}");
                    break;
                case "start":
                    CashRegister.Start();
                    Write($"[device] {CashRegister.GetDeviceInfo().State}");
                    break;
                case "remove":
                    CashRegister.RemoveDevice();
                    Write($"[device] removed: {CashRegister.GetDeviceInfo().State}");
                    device = null;
                    break;
                case "set":
                    var settings = Copy(deviceSettings);
                    SetSetting(settings, Arg(args, 1), Arg(args, 2));
                    settings.Autorun = true;
                    Setup(settings);
                    break;
                default:
                    throw new ArgumentException("device info|status|data|query|params|stop|start|remove|set");
            }
        }

        private void Setup(CashRegisterSettings settings)
        {
            CashRegister.Setup(settings);
            deviceSettings = settings;
            Write($"[device] set up: {CashRegister.GetDeviceInfo().State}");
        }

        private static void SetSetting(CashRegisterSettings settings, string name, string value)
        {
            var setting = settings.Settings.SingleOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                          ?? throw new ArgumentException($"No device setting {name}.");
            if (setting is DeviceNumberSetting number)
                number.Value = Number(value);
            else
                ((DeviceStringSetting)setting).Value = value;
        }

        private static readonly JsonSerializerSettings CopySettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        private static CashRegisterSettings Copy(CashRegisterSettings settings) =>
            JsonConvert.DeserializeObject<CashRegisterSettings>(JsonConvert.SerializeObject(settings, CopySettings), CopySettings);

        private void WriteResult(CashRegisterResult result)
        {
            Write(result == null
                ? "[result] none"
                : $"[result] cash {result.CashBalance:0.00}, cashless {result.CashlessBalance:0.00}, shift {result.FiscalDayNumber}, " +
                  $"document {result.DocumentNumber}, bill {result.BillNumber}, sale {result.SaleNumber}, sign {result.DocumentSign}");
        }

        #endregion

        private ICashRegister CashRegister => device ?? throw new InvalidOperationException("The device is removed.");

        private Order CurrentOrder() => currentOrder ?? throw new InvalidOperationException("Select an order first.");

        private User Cashier() => currentUser ?? throw new InvalidOperationException("Log on first.");

        private void RequireShift()
        {
            if (session == null)
                throw new InvalidOperationException("Open the shift first.");
        }

        private static string Arg(List<string> args, int index) =>
            args.Count > index ? args[index] : throw new ArgumentException("Missing argument; type help.");

        private static decimal Number(string text) => decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);

        private static decimal Quantity(List<string> args, int index) => args.Count > index ? Number(args[index]) : 1;

        private sealed class OperationDataContext : IOperationDataContext
        {
            private string data;
            public string GetCustomData() => data;
            public void SetCustomData(string data) => this.data = data;
        }
    }
}
