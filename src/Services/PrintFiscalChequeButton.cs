/*
 * The "Print fiscal cheque" switch on the payment screen, on by default. The cashier turns it off
 * to keep the next fiscal cheque from being printed; DoCheque turns it on again after every
 * cheque.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.EfstaEs.Resources;

namespace Brarovo.Front.Api.EfstaEs.Services
{
    internal sealed class PrintFiscalChequeButton : IHostedService, IDisposable
    {
        private IButton _button;

        public bool PrintFiscalCheque { get; private set; } = true;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _button = PluginContext.Operations.AddButton(ButtonPlace.PaymentScreen,
                EfstaEsResources.PrintFiscalChequeButton, PrintFiscalCheque, _ => SetButtonState(!PrintFiscalCheque));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public void SetButtonState(bool state)
        {
            PrintFiscalCheque = state;
            if (_button != null)
                _button.IsChecked = state;
        }

        public void Dispose()
        {
            _button?.Dispose();
        }
    }
}
