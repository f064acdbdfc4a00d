/*
 * The plug-in's EFR configuration: the EFR address and the front program's version.
 */
using System;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices
{
    internal interface IConfigService
    {
        EfrConfig Config { get; }

        /// <summary>
        /// Raised with the new host and port when the EFR address changes.
        /// </summary>
        event EventHandler<(string, int)> EfrAddressChanged;

        /// <param name="source">Where the address comes from, for the log.</param>
        void UpdateEfrAddress(string host, int port, string source);
    }
}
