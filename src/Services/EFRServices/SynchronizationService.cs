using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.Resources;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices
{
    /// <summary>
    /// Represents service responsible for synchronizing the EFR connection.
    /// </summary>
    internal class SynchronizationService : IHostedService
    {
        // The service provides operations that a slave can use to request an EFR address from a master 
        // and a master can use to set it on a slave. When an EFR address changes on the master, it sends
        // notifications to all the slaves. This is just a mechanism to synchronize EFR sessions.

        private const string ServiceName = "EfstaEsService";
        /// <summary>
        /// These method names must match on the main terminal and the other tills, since they are
        /// used as keys for the remote calls.
        /// </summary>
        private const string GetEfrAddressMethodName = "GetEfrAddress";
        private const string SetEfrAddressMethodName = "SetEfrAddress";

        private readonly IConfigService _configService;

        public SynchronizationService(IConfigService configService)
        {
            _configService = configService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Exactly one role is chosen at start-up. The main terminal serves the address, and
            // every other terminal receives it.
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                // The returned subscription is not kept, so it is never disposed. StopAsync has
                // nothing to tear down.
                SubscribeAsServer();
            }
            else
            {
                SubscribeAsClient();
            }
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
            

        /// <summary>
        /// Called when the plugin runs on the main terminal
        /// </summary>
        private IDisposable SubscribeAsServer()
        {
            var subscription = new CompositeDisposable();

            // This lets other terminals pull the current address on demand.
            subscription.Add(
                PluginContext.Operations.RegisterExternalOperation<System.Reactive.Unit, (string Host, int Port)>(
                    serviceName: ServiceName,
                    methodName: GetEfrAddressMethodName,
                    implementation: (_) => GetEfrAddress()));

            // StartWith pushes the current address to every other terminal at start-up, before any
            // change event. Events are handled on the task pool, off the raising thread.
            subscription.Add(
                Observable
                    .FromEventPattern<(string, int)>(
                        handler => _configService.EfrAddressChanged += handler,
                        handler => _configService.EfrAddressChanged -= handler,
                        TaskPoolScheduler.Default)
                    .Select(e => e.EventArgs)
                    .StartWith(GetEfrAddress())
                    .Subscribe(efrAddress => SendEfrAddressToAll(efrAddress)));

            // A terminal that changes is sent the current address. The main terminal itself is
            // skipped, since it owns the address.
            subscription.Add(
                PluginContext.Notifications.TerminalChanged
                    .Select(e => e.Entity)
                    .Where(terminal => !object.Equals(terminal, RestaurantInfoManager.CurrentGroup.MainTerminal))
                    .Subscribe(terminal => SendEfrAddressTo(terminal, GetEfrAddress())));

            return subscription;
        }

        /// <summary>
        /// Called by the main terminal to notify all the slaves
        /// </summary>
        private static void SendEfrAddressToAll((string Host, int Port) efrAddress)
        {
            var terminals = PluginContext.Operations.GetTerminalsGroupTerminals(RestaurantInfoManager.CurrentGroup);
            var slaveTerminals = terminals.Where(terminal => !object.Equals(terminal, RestaurantInfoManager.CurrentGroup.MainTerminal));
            foreach (var slave in slaveTerminals)
            {
                SendEfrAddressTo(slave, efrAddress);
            }
        }

        /// <summary>
        /// Called by the main terminal to notify the given slave
        /// </summary>
        private static void SendEfrAddressTo(ITerminal terminal, (string Host, int Port) efrAddress)
        {
            // Send failures are only logged. One unreachable terminal must not stop the others
            // from being notified.
            if (terminal is null) throw new ArgumentNullException(nameof(terminal));
            try
            {
                PluginContext.Operations.CallExternalOperation<(string Host, int Port), System.Reactive.Unit>(
                    21100301,
                    serviceName: ServiceName,
                    methodName: SetEfrAddressMethodName,
                    arg: efrAddress,
                    terminal: terminal);
            }
            catch (ExternalOperationFailedException ex)
            {
                PluginContext.Log.Warn($"Couldn't send EFR address to the terminal {terminal.Name} ({terminal.Id}): {ex.Message}");
            }
        }

        private (string Host, int Port) GetEfrAddress()
        {
            return (_configService.Config.Host, _configService.Config.Port);
        }

        /// <summary>
        /// Called when the plugin runs on a slave terminal
        /// </summary>
        internal IDisposable SubscribeAsClient()
        {
            // The address is pulled once at start. After that the main terminal pushes it through
            // the operation registered below.
            TryUpdateEfrAddressFromMainTerminal();

            var subscription = new CompositeDisposable();

            subscription.Add(
                PluginContext.Operations.RegisterExternalOperation(
                    serviceName: ServiceName,
                    methodName: SetEfrAddressMethodName,
                    implementation: (((string Host, int Port) efrAddress, string, int, Guid) x) =>
                    {
                        // The extra tuple fields are ignored. Only host and port are applied, and
                        // the source is tagged for logging.
                        _configService.UpdateEfrAddress(x.efrAddress.Host, x.efrAddress.Port, "main terminal (set)");
                        return System.Reactive.Unit.Default;
                    }));

            return subscription;
        }

        /// <summary>
        /// Tries to update the EFR address by requesting it from the main terminal.
        /// </summary>
        private void TryUpdateEfrAddressFromMainTerminal()
        {
            var mainTerminal = RestaurantInfoManager.CurrentGroup.MainTerminal;
            // ReSharper disable once HeuristicUnreachableCode
            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
            if (mainTerminal is null)
            {
                // With no main terminal there is nobody to ask, so the locally configured address
                // stays in place.
                return;
            }

            try
            {
                var (host, port) = PluginContext.Operations.CallExternalOperation<System.Reactive.Unit, (string Host, int Port)>(
                    21100301,
                    serviceName: ServiceName,
                    methodName: GetEfrAddressMethodName,
                    arg: System.Reactive.Unit.Default,
                    terminal: mainTerminal);
                _configService.UpdateEfrAddress(host, port, "main terminal (get)");
            }
            catch (ExternalOperationFailedException ex)
            {
                PluginContext.Log.Warn($"Couldn't get EFR address from the terminal {mainTerminal.Name} ({mainTerminal.Id}): {ex.Message}");
            }
        }
    }
}
