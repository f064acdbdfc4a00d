/*
 * Wires the plug-in into the host at start-up. It keeps the culture in sync, starts restaurant and
 * terminal tracking, audits user log-ons and log-offs and property changes, and registers the cash
 * register factory and cheque processor. Every registration goes into one CompositeDisposable, so
 * disposing it tears everything down.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class SubscriptionExtension
    {
        /// <summary>
        /// These are read once, when the class is first used.
        /// </summary>
        private static readonly IOperationService operationService = PluginContext.Operations;
        private static readonly INotificationService notificationService = PluginContext.Notifications;

        internal static void Subscribe(this CompositeDisposable subscriptions)
        {
            var serviceProvider = DIContainer.Instance.ServiceHost.Services;

            // The container is disposed together with the subscriptions.
            subscriptions.Add(DIContainer.Instance);

            subscriptions.Add(
                PluginContext.Notifications.CurrentCultureChanged.Subscribe(cultures =>
                {
                    ReinitializeCultureSubscribe(cultures.Item1, cultures.Item2);
                })
            );

            subscriptions.Add(
                Helpers.RestaurantInfoManager.SubscribeRestaurantChanges()
            );

            subscriptions.Add(
                Helpers.RestaurantInfoManager.SubscribeTerminalChanges()
            );

            subscriptions.Add(
                PluginContext.Notifications.CurrentUserChanged.Scan((default(Data.Security.IUser),
                        default(Data.Security.IUser)), (x, currentUser) => (x.Item2, currentUser))
                    .Subscribe(x =>
                    {
                        // The service is looked up on each event, not once up front.
                        var apiService = serviceProvider.GetService<Services.EFRServices.ICachedAPIRequestService>();
                        if (x.Item1 != null)
                            apiService.RegisterAudit(EfstaEsProtocol.AuditEvent.UserLogout, x.Item1, x.Item1.Name);
                        if (x.Item2 != null)
                            apiService.RegisterAudit(EfstaEsProtocol.AuditEvent.UserLogon, x.Item2, x.Item2.Name);
                    }));

            subscriptions.Add(
                Helpers.RestaurantInfoManager.RestaurantPropertiesChanged.Select(_ => System.Reactive.Unit.Default)
                    .Merge(Helpers.RestaurantInfoManager.TerminalPropertiesChanged.Select(_ => System.Reactive.Unit.Default))

                    .Subscribe(_ =>
                    {
                        var apiService = serviceProvider.GetService<Services.EFRServices.ICachedAPIRequestService>();
                        apiService.Configure();
                        apiService.RegisterAudit(EfstaEsProtocol.AuditEvent.RestaurantPropertiesChanged);
                    })
            );

            subscriptions.Add(
                operationService.RegisterCashRegisterFactory(serviceProvider.GetService<CashRegister.RegisterFactory.IEfstaFactory>())
            );

            subscriptions.Add(
                operationService.RegisterChequeTaskProcessor(serviceProvider.GetService<Devices.IChequeTaskProcessor>())
            );

        }

        private static void ReinitializeCultureSubscribe(System.Globalization.CultureInfo culture = null, System.Globalization.CultureInfo uiCulture = null)
        {
           
            // A culture that is null is supplied by the host terminal's settings.
            if (culture == null || uiCulture == null)
            {
                Data.Organization.IHostTerminalSettings hostTerminalSettings = operationService.GetHostTerminalSettings();
                culture = culture ?? hostTerminalSettings.Culture;
                uiCulture = uiCulture ?? hostTerminalSettings.UICulture;
            }

            // Sets both the current thread and the default for threads created later.
            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = uiCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }
        internal static void Unsubscribe(this CompositeDisposable subscriptions)
        {
            // Disposes every subscription, registration and the container. The collection cannot
            // be reused after this.
            subscriptions.Dispose();
        }


    }
}
