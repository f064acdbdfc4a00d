/*
 * Keeps the address of the EFR the plug-in talks to and the front program's version. The address
 * starts from the register settings' defaults; each change, from the settings or from the main
 * terminal, is logged with its source and raised as EfrAddressChanged.
 */
using System;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices
{
    internal sealed class EfrConfig
    {
        public string Host { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// The front program's version, sent in the configuration's SW field.
        /// </summary>
        public string LastAppVersion { get; set; }
    }

    internal sealed class ConfigService : IConfigService
    {
        public ConfigService()
        {
            var defaults = SettingsHelpers.CreateDefault();
            Config = new EfrConfig
            {
                Host = defaults.GetHost(),
                Port = defaults.GetPort(),
                LastAppVersion = PluginContext.Integration.GetHostVersion()?.ToString()
            };
        }

        public EfrConfig Config { get; }

        public event EventHandler<(string, int)> EfrAddressChanged;

        public void UpdateEfrAddress(string host, int port, string source)
        {
            PluginContext.Log.Info($"EFR address {host}:{port} from {source}.");
            if (host == Config.Host && port == Config.Port)
                return;

            Config.Host = host;
            Config.Port = port;
            EfrAddressChanged?.Invoke(this, (host, port));
        }
    }
}
