/*
 * Implements the host's cash register interface on top of the fiscal service. The constructor
 * resolves storage, the transaction factory, the API client and other services, and points the EFR
 * service at the configured host and port. Each operation then goes through TransactionFactory,
 * APIService and DbStorage. The state field is shared by Start, Stop and CheckState, and
 * SessionNumber reads the open cafe session on every access. The helpers here turn a cheque into
 * cash and total deltas for the stored register state, and turn a fiscal response into the numbers
 * reported to the host.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.Services;
using Brarovo.Front.Api.EfstaEs.Services.CashState;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.EfstaEs.Services.FormatDocument;
using Brarovo.Front.Api.EfstaEs.Services.LogoManager;
using Brarovo.Front.Api.EfstaEs.Services.TransactionFactory;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    /// <summary>
    /// Implements API for Efsta Es cash register.
    /// </summary>
    public sealed partial class EfstaEsCashRegister : ICashRegister
    {
        internal const string PluginPin = "12344321";

        /// <summary>EFR register device ID.</summary>
        public Guid DeviceId { get; }

        public string DeviceName => Resources.EfstaEsResources.CashRegisterName;

        /// <summary>Device settings.</summary>
        private CashRegisterSettings settings;
        public CashRegisterSettings Settings => settings;

        /// <summary>RMS cash register session number.</summary>
        private int? SessionNumber
        {
            // Each read asks the host again for the register and its cafe session; null means no
            // session is open. settings.DeviceId must have a value.
            get
            {
                var registerInfo = PluginContext.Operations.GetCashRegisterInfoById(settings.DeviceId.Value);
                return PluginContext.Operations.TryGetCafeSessionByCashRegister(registerInfo)?.Number;
            }
        }

        private IStorage DbStorage { get; }
        private IFormatDocumentService FormatDocumentService { get; }
        private ITransactionFactory TransactionFactory { get; }
        private IDocumentLogoManager DocumentLogoManager { get; }
        private IEfstaAPIService APIService { get; }
        private ICachedAPIRequestService CachedAPIRequestService { get; }
        private IPrintDocumentGenerator PrintDocumentGenerator { get; }
        private ICashStateManager CashStateManager { get; }
        private IConfigService ConfigService { get; }
        private PrintFiscalChequeButton PrintFiscalChequeButton { get; }
        /// <summary>
        /// Starts as Stopped; only Start sets Working, which CheckState requires.
        /// </summary>
        private State state = State.Stopped;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="settings">Device settings.</param>
        internal EfstaEsCashRegister(Guid deviceId, CashRegisterSettings settings, 
            IServiceProvider serviceProvider)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            DeviceId = deviceId;

            DbStorage = serviceProvider.GetRequiredService<IStorage>();
            FormatDocumentService = serviceProvider.GetRequiredService<IFormatDocumentService>();
            TransactionFactory = serviceProvider.GetRequiredService<ITransactionFactory>();
            DocumentLogoManager = serviceProvider.GetRequiredService<IDocumentLogoManager>();
            APIService = serviceProvider.GetRequiredService<IEfstaAPIService>();
            PrintDocumentGenerator = serviceProvider.GetRequiredService<IPrintDocumentGenerator>();
            // This is the only service resolved with GetService, so it is null when not
            // registered. The other services are resolved with GetRequiredService and throw if
            // missing.
            CachedAPIRequestService = serviceProvider.GetService<ICachedAPIRequestService>(); 
            CashStateManager = serviceProvider.GetRequiredService<ICashStateManager>();
            // Taken from the global container's hosted services rather than from the provider
            // passed in.
            PrintFiscalChequeButton = DIContainer.Instance.GetHostedService<PrintFiscalChequeButton>();
            ConfigService = serviceProvider.GetRequiredService<IConfigService>();
            // Also done in Setup, so the EFR address follows the current settings after
            // construction and after each Setup.
            ConfigService.UpdateEfrAddress(
                SettingsHelpers.GetHost(settings),
                SettingsHelpers.GetPort(settings),
                "cash register settings"
            );

            this.settings = settings;
            PluginLog.DebugInfo(PluginContext.Log, "Current settings:" + SettingsHelpers.DumpToString(settings));
        }


        private void Unsubscribe()
        {
            
        }


        /// <summary>
        /// Updates DB state after operation.
        /// </summary>
        /// <param name="chequeTask">Bill/cheque task.</param>
        private CashRegisterState UpdateDBRegisterData(ChequeTask chequeTask)
        {
            // Returns subtract from the stored balances and sales add to them.
            int signum = chequeTask.IsRefund ? -1 : 1;
            string tipsInfo = string.Empty;
            if (!chequeTask.IsRefund)
            {
                // Export tips details to the log only.
                var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
                // The donations are split into payment-kind tips and the rest. Example: donations
                // of 5 and 3, with the 5 of payment kind, log "Tips: 8 (5, 3".
                var donationSum = order.Donations.Sum(d => d.Sum);
                var tipPaymentSum = order.Donations.Where(d => d.Type.Kind == PaymentTypeKind.Payment).Sum(d => d.Sum);
                var tipDonationSum = donationSum - tipPaymentSum;
                tipsInfo = $"Tips: {donationSum} ({tipPaymentSum}, {tipDonationSum}";
            }
            
            decimal cash = chequeTask.CashPayment;
            decimal card = chequeTask.CardPayments.Sum(p => p.Sum);
            // diff is the cash above what was left to pay after card payments, that is, the change
            // given. Example: result sum 30, card 10, cash 25 gives diff = 25 - 20 = 5.
            decimal diff = cash - (chequeTask.ResultSum - card);
            // This is the cash actually kept, 25 - 5 = 20 in that example, clamped at zero. With
            // result sum 30, card 40 and no cash, diff is 10 and the delta is 0.
            decimal cashDelta = Math.Max(0, 
                chequeTask.CashPayment - diff
            );
            PluginLog.DebugInfo(PluginContext.Log, $"DB update:\nResult sum : {chequeTask.ResultSum}\nCash: {cash}\n" +
                                                           $"Card: {card}\nDiff: {diff}\n" +
                                                           $"{tipsInfo})");
            // Example: a return with a cash delta of 20 and a result sum of 30 passes -20 and -30.
            return UpdateDBRegisterData(signum * cashDelta, signum * (chequeTask?.ResultSum ?? 0));
        }


        /// <summary>
        /// Updates DB state after operation.
        /// </summary>
        /// <param name="deltaCash">Cash sum.</param>
        /// <param name="deltaTotal">Total sum.</param>
        private CashRegisterState UpdateDBRegisterData(decimal deltaCash, decimal deltaTotal)
        {
            // With no open session, nothing is stored and an empty state is returned.
            if (!this.SessionNumber.HasValue)
                return new CashRegisterState();

            return DbStorage.CreateOrUpdateCashRegisterState(
                this.SessionNumber.Value, 
                deltaCash,
                deltaTotal
            );
        }


        /// <summary>
        /// Converts cash register result to INFO result.
        /// </summary>
        /// <param name="transactionCompletion">The transaction completion.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns>INFO result.</returns>
        private CashRegisterResult GetCashRegisterData(EfstaEsProtocol.DTO.TransactionCompletion transactionCompletion, EfstaEsProtocol.DTO.Transaction transaction)
        {
            // Starts from the session totals and overrides only the document, sale and bill
            // numbers and the signature.
            var result = GetCashRegisterData();

            // The fiscal number is the last dash-separated part of the value tagged "ATCUD:"; for
            // example, "X-42" gives "42". With no such tag it is null.
            var fiscalNumber = transactionCompletion?.FiscalData?.FiscalTag?
                .Where(x => x.Label.Equals("ATCUD:"))?.FirstOrDefault()?.Value?.Split('-')?.LastOrDefault();

            // The bill number is the last slash-separated part of the reference fiscal number,
            // parsed as an integer. For example, "B/17" gives 17; a missing or non-numeric value
            // leaves 0.
            int.TryParse(transaction?.SimpleReceipt?.RefFiscalNumber?.Split('/')?.LastOrDefault(), out int billNumber);
            
            result.DocumentNumber = fiscalNumber;
            // These reads have no null checks, so transactionCompletion and its FiscalData must be
            // present.
            result.SaleNumber = transactionCompletion.SequenceNumber;
            result.BillNumber = billNumber;
            result.DocumentSign = transactionCompletion.FiscalData.Signature;
            PluginLog.DebugInfo(PluginContext.Log, Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented));
            return result;
        }
    }
}
