/*
 * Holds the header and footer logo bytes loaded from file paths in the register settings.
 * UpdateCheckElements reloads both logos, and the properties expose the last loaded bytes.
 */
using System.IO;
using Brarovo.Front.Api.EfstaEs.CashRegister.RegisterFactory;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.Services.LogoManager
{
    internal sealed class DocumentLogoManager : IDocumentLogoManager
    {
        private byte[] _headerLogo;
        private byte[] _footerLogo;
        private readonly IEfstaFactory _efstaFactory;
        
        public byte[] HeaderLogo => _headerLogo;
        public byte[] FooterLogo => _footerLogo;

        public DocumentLogoManager(IEfstaFactory efstaFactory)
        {
            _efstaFactory = efstaFactory;
        }

        public void UpdateCheckElements()
        {
            UpdateLogo(
                ref _headerLogo,
                SettingsHelpers.GetHeaderLogoPath(_efstaFactory.Register.Settings),
                "HeaderLogoPath"
            );
            UpdateLogo(
                ref _footerLogo,
                SettingsHelpers.GetFooterLogoPath(_efstaFactory.Register.Settings),
                "FooterLogoPath"
            );
        }

        /// <summary>
        /// The ref parameter lets one method update either backing field.
        /// </summary>
        private static void UpdateLogo(ref byte[] logo, string setting, string settingName)
        {
            // Clearing the logo first means that a missing file or a read error leaves it null, so
            // no image is added for that logo.
            logo = null;
            // The configured path is trimmed, so surrounding whitespace is ignored.
            var path = setting.Trim();

            if (File.Exists(path))
            {
                try
                {
                    logo = File.ReadAllBytes(path);
                }
                catch (System.Exception e)
                {
                    // Read errors are logged and not rethrown.
                    PluginContext.Log.DebugError(settingName + " printing error. " + e.Message, e);
                }
            }
        }
    }
}
