/*
 * Runs as a hosted service that registers a callback for every document about to be formatted for
 * printing. The subscription is kept in a CompositeDisposable and is released by Dispose, not by
 * StopAsync. For each document, the callback first replaces closed-session cash sections with a
 * cash-at-start line. Then, only for documents containing the configured receipt-template section,
 * it adds the header and footer logos. It then reads the order ID from the "bill" section, lets
 * FormatDocumentService wait for and insert the registered bill data, and clears that service's
 * per-order state. That state is keyed by the lowercase order ID.
 */
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.Resources;
using Brarovo.Front.Api.EfstaEs.Services.LogoManager;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Brarovo.Front.Api.EfstaEs.Services.FormatDocument
{
    internal class BeforeFormatDocumentHandler : IHostedService, IDisposable
    {
        private readonly IStorage _dbStorage;
        private readonly IFormatDocumentService _formatDocumentService;
        private readonly IEfstaFactory _efstaFactory;
        private readonly IDocumentLogoManager _documentLogoManager;
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public BeforeFormatDocumentHandler(
            IStorage dbStorage,
            IFormatDocumentService formatDocumentService,
            IEfstaFactory efstaFactory,
            IDocumentLogoManager documentLogoManager)
        {
            _dbStorage = dbStorage;
            _formatDocumentService = formatDocumentService;
            _efstaFactory = efstaFactory;
            _documentLogoManager = documentLogoManager;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The registration handle is added to _subscriptions so that Dispose unregisters it.
            // StopAsync leaves the callback in place.
            _subscriptions.Add(PluginContext.Operations.RegisterBeforeFormatDocumentHandler(BeforeFormatDocument));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _subscriptions?.Dispose();
        }

        private Document BeforeFormatDocument((Guid, Document) arg)
        {
            // This runs before the early return, so the X-report rewrite applies to every
            // document, including "pulse" documents and documents without a receipt section.
            UpdateXReport(arg.Item2.Markup.Elements());

            if (IsFooterAndHeaderNotRequired(arg))
            {
                return arg.Item2;
            }

            // Logos are added before bill data is inserted, so the header image stays first and
            // the footer image stays last.
            AddHeaderAndFooterLogo(arg);

            if (TryExtractOrderIdFromBillSection(arg.Item2.Markup, out var orderIdStr))
            {
                // This call can block the formatting callback for up to the configured guest bill
                // print timeout.
                _formatDocumentService.TryAddBillData(arg, orderIdStr);
            }
            
            // The cleanup runs even when no order ID was found. In that case the ID is empty.
            _formatDocumentService.CleanBillRegisteredEventsAndXElement(orderIdStr);
            return arg.Item2;
        }

        private static bool TryExtractOrderIdFromBillSection(XElement documentMarkup, out string orderIdStr)
        {
            // The empty default is what reaches the caller when no usable bill section exists, and
            // the cleanup call then runs with an empty key.
            orderIdStr = string.Empty;
            foreach (var el in documentMarkup.Elements("section"))
            {
                if (el.Attribute("name")?.Value == "bill")
                {
                    // The ID is lowercased to match the keys that
                    // FormatDocumentService.SaveDocumentToBillRegisteredEvent stores, which are
                    // also lowercased.
                    orderIdStr = el.Attribute("data")?.Value.ToLower() ?? string.Empty;
                    if (string.IsNullOrEmpty(orderIdStr))
                    {
                        PluginContext.Log.Error(
                            "TryExtractOrderIdFromBillSection: string.IsNullOrEmpty(orderIdStr) " +
                            JsonConvert.SerializeObject(documentMarkup));
                        // The loop continues so that a later "bill" section that does carry data
                        // can still supply the order ID.
                        continue;
                    }

                    PluginContext.Log.Info("Found the order ID " + orderIdStr + " in the bill section");
                    return true;
                }
            }

            PluginContext.Log.Warn("Bill section not found or order ID is empty");
            return false;
        }

        /// <summary>
        /// Only direct children are scanned. Each "closed_session_cash_sum" section is replaced by
        /// an f0 line showing the Cache value of the last stored register state to two decimals, so
        /// 150 prints as "150.00" with the current culture's separator.
        /// </summary>
        private void UpdateXReport(System.Collections.Generic.IEnumerable<XElement> elements)
        {
            foreach (var element in elements)
            {
                if (element.Name.LocalName == "section")
                {
                    if (element.Attribute("name")?.Value == "closed_session_cash_sum")
                    {
                        // The database is read once for each matching section, not once per
                        // document.
                        CashRegisterState registerState = _dbStorage.GetLastCashRegisterState();
                        element.AddAfterSelf(
                            new XElement("f0", $"{EfstaEsResources.CashAtStart} : {registerState.Cache:f2}"));
                        element.Remove();
                    }
                }
            }
        }

        /// <summary>
        /// Header, footer and bill data are skipped when the root element is named "pulse". They
        /// are also skipped when no top-level section's name equals the receipt template setting,
        /// compared ignoring case, so a setting of "Bill" matches a section named "bill".
        /// </summary>
        private bool IsFooterAndHeaderNotRequired((Guid, Document) arg)
        {
            return arg.Item2.Markup.Name == "pulse" || !arg.Item2.Markup.Elements("section").Any(x => 
                string.Equals(
                    x.Attribute("name")?.Value, 
                    SettingsHelpers.GetPrintReceiptTemplateSettings(_efstaFactory.Register.Settings), 
                    StringComparison.OrdinalIgnoreCase)
                );
        }

        private void AddHeaderAndFooterLogo((Guid, Document) arg)
        {
            if (_documentLogoManager.HeaderLogo != null)
            {
                // The header image becomes the first child and the footer image the last, each
                // carried as base64 text in an "image" element.
                arg.Item2.Markup.AddFirst(new XElement("image",
                    Convert.ToBase64String(_documentLogoManager.HeaderLogo)));
            }

            if (_documentLogoManager.FooterLogo != null)
            {
                arg.Item2.Markup.Add(new XElement("image", Convert.ToBase64String(_documentLogoManager.FooterLogo)));
            }
        }
    }
}
