/*
 * Applies new device settings. The running plugin is stopped, the new settings replace the current
 * ones, and the EFR service address is updated from their host and port. The plugin starts again
 * only when Autorun is set.
 */
using System;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
	partial class EfstaEsCashRegister
    {
        public void Setup(DeviceSettings newSettings)
        {
            if (newSettings == null)
                throw new ArgumentNullException(nameof(newSettings));

            PluginLog.StartMethod(PluginContext.Log);

            Stop();

            // Throws InvalidCastException if the settings are not CashRegisterSettings, and by
            // then the plugin has already been stopped.
            settings = (CashRegisterSettings)newSettings;
			
            ConfigService.UpdateEfrAddress(
                SettingsHelpers.GetHost(settings),
                SettingsHelpers.GetPort(settings),
                "cash register settings"
            );
            
			PluginLog.DebugInfo(PluginContext.Log, "New settings:" + SettingsHelpers.DumpToString(settings));

            if (newSettings.Autorun)
            {
                Start();
            }
        }
    }
}
