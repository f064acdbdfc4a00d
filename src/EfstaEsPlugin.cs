/*
 * Decides at construction whether the plugin may run, by comparing the current local time with the
 * assembly's build timestamp plus the configured trial period. If the trial has expired it shows
 * an error and shuts the plugin context down. Otherwise it shows a warning with the expiry time
 * and starts subscriptions and the UI dispatcher. Dispose releases the subscriptions.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.EfstaEs.Attributes;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Reflection;
using System.Threading;

namespace Brarovo.Front.Api.EfstaEs
{
    [PluginLicenseModuleId(21100301)]
    public class EfstaEsPlugin : IFrontPlugin
    {
        internal static readonly SynchronizationContext MainSynchronizationContext = new SynchronizationContext();

        readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public EfstaEsPlugin()
        {
            // Installed before the trial check, so everything later in this constructor runs under
            // the shared context.
            SynchronizationContext.SetSynchronizationContext(MainSynchronizationContext);
            if (IsTrialVersionExpired())
            {
                // Returning skips the subscriptions, so a later Dispose finds nothing to release.
                PluginContext.Shutdown(null);
                return;
            }

            try
            {
                subscriptions.Subscribe();
                EfstaEsPluginHelpers.InitializeUiDispatcher();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        static bool IsTrialVersionExpired()
        {
            PluginLog.DebugInfo(PluginContext.Log, "Trial version is running");

            var assembly = Assembly.GetExecutingAssembly();
            var buildDateTime = assembly.GetCustomAttribute<BuildDateTimeAttribute>().BuildDateTime;
            var trialVersionExpiryDateTime = buildDateTime.Add(Services.SettingsService.TrialPeriod);
            // Strictly greater: at exactly the expiry instant the trial still counts as active.
            var isTrialVersionExpired = DateTime.Now > trialVersionExpiryDateTime;

            if (isTrialVersionExpired)
            {
                PluginContext.Operations.AddErrorMessage("TrialVersionHasExpired", assembly.GetName().Name);
            }
            else
            {
                PluginContext.Operations.AddWarningMessage(
                    $"Trial version is active untill {trialVersionExpiryDateTime}", assembly.GetName().Name);
            }

            return isTrialVersionExpired;
        }

        public void Dispose()
        {
            subscriptions.Unsubscribe();
        }
    }
}
