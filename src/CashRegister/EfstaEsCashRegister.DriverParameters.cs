/*
 * Declares the fixed capabilities the host may use with this register. Barcodes and logos can be
 * printed, but not plain text or QR codes. All three font widths are 48 characters. Bill tasks and
 * custom duplicate checks are supported, while cancellation is not.
 */
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            PluginLog.StartMethod(PluginContext.Log);

            return new CashRegisterDriverParameters
            {
                CanPrintText = false,
                CanPrintBarcode = true,
                CanPrintLogo = true,
                CanPrintQRCode = false,
                CanUseFontSizes = false,
                Font0Width = 48,
                Font1Width = 48,
                Font2Width = 48,
                IsCancellationSupported = false,
                ZeroCashOnClose = false,
                IsBillTaskSupported = true,
                PrintNonFiscalPrepayCheque = true,
                IsCustomDuplicateCheckSupported = true
            };
        }
    }
}
