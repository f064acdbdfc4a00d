/*
 * The SAF-T export in the plug-ins menu: asks for the period, gets the EFR's SAF-T export of it
 * and saves it to a file in the plug-in's data folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.EfstaEs.Resources;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.Services
{
    internal sealed class SAFTReportService : IHostedService, IDisposable
    {
        /// <summary>
        /// The same pattern is shown in the prompts, used for parsing with the invariant culture,
        /// and shown again in the error message.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd";
        private readonly IEfstaAPIService _apiService;
        private IButton _exportButton;

        public SAFTReportService(IEfstaAPIService apiService)
        {
            _apiService = apiService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _exportButton = PluginContext.Operations.AddButton(ButtonPlace.PluginsMenu,
                EfstaEsResources.SAFTExportButton, false, args => ExportSAFT(args.ViewManager));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private void ExportSAFT(IViewManager viewManager)
        {
            // Because of the short-circuit, cancelling the first date or typing an invalid one
            // skips the second prompt entirely.
            if (!TryAskDate(viewManager, EfstaEsResources.SAFTDateFromTitleFormat, out var dateFrom) ||
                !TryAskDate(viewManager, EfstaEsResources.SAFTDateTillTitleFormat, out var dateTill))
                return;

            // Equal dates pass; only a till date earlier than the from date is refused, and in
            // that case nothing is requested from the EFR.
            if (dateTill < dateFrom)
            {
                viewManager.ShowOkPopup(EfstaEsResources.WarningTitle, EfstaEsResources.SAFTPeriodInvalid);
                return;
            }

            // No rn is passed, so the default null goes to the EFR call.
            var report = _apiService.GetSAFTReport(dateFrom, dateTill);
            // The name holds both dates without separators, so exporting the same period again
            // writes to the same path and File.WriteAllBytes replaces the earlier file.
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
                $"SAFT_{dateFrom:yyyyMMdd}_{dateTill:yyyyMMdd}.xml");
            File.WriteAllBytes(path, report);
            viewManager.ShowOkPopup(EfstaEsResources.SAFTExportButton, string.Format(EfstaEsResources.SAFTSavedFormat, path));
        }

        /// <summary>
        /// False when the user cancels or types no date of the expected form.
        /// </summary>
        private static bool TryAskDate(IViewManager viewManager, string titleFormat, out DateTime date)
        {
            date = default;
            // A null result means the user cancelled, which ends the export without a message; the
            // out date is then left at its default.
            var text = viewManager.ShowKeyboard(string.Format(titleFormat, DateFormat));
            if (text == null)
                return false;

            // Leading and trailing spaces are trimmed, but the rest of the text must match the
            // pattern exactly, so a month or day typed without its leading zero fails.
            if (DateTime.TryParseExact(text.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return true;

            // The warning shows the text as typed, before trimming, together with the expected
            // pattern.
            viewManager.ShowOkPopup(EfstaEsResources.WarningTitle, string.Format(EfstaEsResources.SAFTDateInvalidFormat, text, DateFormat));
            return false;
        }

        public void Dispose()
        {
            // The null check covers a Dispose that runs without StartAsync ever having added the
            // button.
            _exportButton?.Dispose();
        }
    }
}
