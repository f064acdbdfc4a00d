/*
 * Wraps a CashRegisterSettings to read its BaseUrl and APIKey entries by name, and offers static
 * default definitions of those two settings.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Device.Settings;

namespace Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory
{
    internal sealed class EfstaSettings
    {
        private readonly CashRegisterSettings _deviceSettings;

        public EfstaSettings(CashRegisterSettings settings)
        {
            _deviceSettings = settings;
        }

        public static readonly DeviceStringSetting DefaultBaseUrl = new DeviceStringSetting()
        {
            Label = "Base Url",
            Name = "BaseUrl",
            Value = "http://127.0.0.1:4566"
        };

        public static DeviceStringSetting DefaultAPIKey = new DeviceStringSetting()
        {
            Label = "API key",
            Name = "APIKey"
        };

        /// <summary>
        /// Both properties return null, not the static defaults, when the wrapped list has no entry
        /// with that name.
        /// </summary>
        public DeviceStringSetting BaseUrl => GetSetting<DeviceStringSetting>("BaseUrl");
        public DeviceStringSetting APIKey => GetSetting<DeviceStringSetting>("APIKey");



        /// <summary>
        /// Returns the first setting whose Name matches exactly (case-sensitive), or null when none
        /// does; a match of another setting type makes the cast throw InvalidCastException.
        /// </summary>
        private T GetSetting<T>(string name)
            where T : DeviceSetting
        {
            return (T)_deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }
    }
}
