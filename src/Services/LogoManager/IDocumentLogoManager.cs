/*
 * The header and footer logos printed on receipts, read from the files the settings name.
 */
namespace Brarovo.Front.Api.EfstaEs.Services.LogoManager
{
    internal interface IDocumentLogoManager
    {
        byte[] HeaderLogo { get; }
        byte[] FooterLogo { get; }
        void UpdateCheckElements();
    }
}
