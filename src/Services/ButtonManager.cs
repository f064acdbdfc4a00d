/*
 * The receipt copy button on the order screen. For a paid order it prints the receipt that
 * DoCheque stored again on the receipt printer, marked as a copy with its copy number, counts the
 * copy and audits it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.Resources;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.EfstaEs.Services.FormatDocument;

namespace Brarovo.Front.Api.EfstaEs.Services
{
    /// <summary>
    /// StartAsync adds the button and Dispose removes it; StopAsync leaves the button in place.
    /// </summary>
    internal sealed class ButtonManager : IHostedService, IDisposable
    {
        private readonly IStorage _storage;
        private readonly IPrintDocumentGenerator _printDocumentGenerator;
        private readonly ICachedAPIRequestService _cachedAPIRequestService;
        private IButton _receiptCopyButton;

        public ButtonManager(IStorage storage, IPrintDocumentGenerator printDocumentGenerator,
            ICachedAPIRequestService cachedAPIRequestService)
        {
            _storage = storage;
            _printDocumentGenerator = printDocumentGenerator;
            _cachedAPIRequestService = cachedAPIRequestService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Every press runs PrintReceiptCopy with the order that is open at that moment.
            _receiptCopyButton = PluginContext.Operations.AddButton(ButtonPlace.OrderScreen,
                EfstaEsResources.ReceiptCopyButton, false, PrintReceiptCopy);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private void PrintReceiptCopy(ButtonClickArgs args)
        {
            // Both an order with no stored transaction and a transaction whose Receipt is empty
            // get the same warning, and nothing is printed.
            var paymentTransaction = args.Order == null ? null : _storage.GetPaymentTransaction(args.Order.Id);
            if (string.IsNullOrEmpty(paymentTransaction?.Receipt))
            {
                args.ViewManager.ShowOkPopup(EfstaEsResources.WarningTitle, EfstaEsResources.ReceiptNotFound);
                return;
            }

            // Without a printer the press ends silently: no copy is printed, counted or audited.
            var printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);
            if (printer == null)
                return;

            // Receipt holds the printed Document as JSON, which is read fresh here, so the stored
            // receipt itself is never changed by the copy marking.
            var document = JsonConvert.DeserializeObject<Document>(paymentTransaction.Receipt);
            // The copy is marked with the counter as read before it is increased; a stored counter
            // of 2 prints copy 2, stores 3 and audits 2, so the print and the audit agree.
            _printDocumentGenerator.UpdateBodyContent(paymentTransaction.CopyCounter, document);
            PluginContext.Operations.Print(printer, document);

            // The count and the audit come only after Print returns, so if printing throws,
            // neither happens.
            _storage.IncreasePaymentTransactionCopyCounter(args.Order.Id);
            _cachedAPIRequestService.RegisterAudit(AuditEvent.BillChequeDuplicate, PluginContext.Operations.GetCurrentUser(),
                paymentTransaction.CopyCounter, args.Order.Number);
        }

        public void Dispose()
        {
            // The null check covers a Dispose that runs without StartAsync ever having added the
            // button.
            _receiptCopyButton?.Dispose();
        }
    }
}
