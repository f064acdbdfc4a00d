/*
 * Lazily builds one process-wide generic host, registers the plugin's singletons and background
 * hosted services in it, and starts it at once, so those background services begin running the
 * first time the container is touched. Callers reach everything through Instance. GetService
 * resolves a registered type, GetHostedService finds a running hosted service, and CreateService
 * builds an unregistered type from container dependencies. Disposing the container disposes the
 * host's service provider and the singletons it created.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

using Brarovo.Front.Api.EfstaEs.Services;
using Brarovo.Front.Api.EfstaEs.Services.TransactionFactory;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaEs.Services.FormatDocument;
using Brarovo.Front.Api.EfstaEs.Services.LogoManager;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.EfstaEs.Services.CashState;

using System;
using System.Linq;

namespace Brarovo.Front.Api.EfstaEs
{
    internal class DIContainer : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    ServiceHost.Dispose();
                }
                disposedValue = true;
            }
        }

        private static DIContainer _instance;

        private DIContainer()
        {
            IHostBuilder host = Host.CreateDefaultBuilder();

            host.ConfigureServices(RegisterServices);

            ServiceHost = host.Build();

            ServiceHost.Start();
        }
        /// <summary>
        /// The first access builds and starts the host, so that caller bears the whole startup
        /// cost.
        /// </summary>
        internal static DIContainer Instance => _instance ?? (_instance = new DIContainer());

        internal IHost ServiceHost { get; private set; }

        private static void RegisterServices(HostBuilderContext context, IServiceCollection services)
        {
            services.AddSingleton<SettingsService>();
            services.AddSingleton<IStorage, Storage>();
            services.AddSingleton<IEfstaFactory, EfstaEsFactory>();
            services.AddSingleton<IFormatDocumentService, FormatDocumentService>();
            // Hosted services are started in registration order when ServiceHost.Start runs.
            services.AddHostedService<BeforeFormatDocumentHandler>();
            services.AddSingleton<IPositionLineFactory, PositionLineFactory>();
            services.AddSingleton<ITransactionFactory, TransactionFactory>();
            services.AddSingleton<IChequeTaskProcessor, EfstaEsChequeTaskProcessor>();
            services.AddSingleton<IDocumentLogoManager, DocumentLogoManager>();
            services.AddSingleton<ICacheService, CacheService>();
            services.AddSingleton<IEfstaAPIService, EfstaAPIService>();
            services.AddSingleton<ICachedAPIRequestService, CachedAPIRequestService>();

            services.AddSingleton<IPrintDocumentGenerator, PrintDocumentGenerator>();
            services.AddSingleton<ICashStateManager, CashStateManager>();
            services.AddSingleton<IConfigService, ConfigService>();

            services.AddHostedService<Services.SAFTReportService>();
            services.AddHostedService<Services.ButtonManager>();
            services.AddHostedService<Services.OrderManager>();
            services.AddHostedService<Services.PrintFiscalChequeButton>();
            services.AddHostedService<Services.EFRServices.SynchronizationService>();
        }

        public T GetService<T>()
        {
            // Throws InvalidOperationException when T was never registered.
            return ServiceHost.Services.GetRequiredService<T>();
        }

        public T GetHostedService<T>()
        {
            // Hosted services are registered only under IHostedService, so GetService cannot find
            // them by their concrete type. This scans the running instances instead. It yields
            // null for a reference-type T when none matches.
            return (T)(object)ServiceHost.Services.GetServices<IHostedService>().FirstOrDefault(s => s is T);
        }

        public T CreateService<T>()
        {
            // Returns a new instance on every call. Constructor parameters are resolved from the
            // container, so T itself need not be registered.
            return ActivatorUtilities.CreateInstance<T>(Instance.ServiceHost.Services);
        }
    }
}
