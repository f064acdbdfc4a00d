/*
 * The EFR service's HTTP calls: registering transactions, voids and audits, rendering the last
 * document, the last transactions, the configuration, the state and the SAF-T export.
 */
using System;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices
{
    internal interface IEfstaAPIService
    {
        RootTransactionCompletion Register(Transaction tra);
        RootTransactionCompletion RegisterVoid(TransactionCompletion tra);
        RootAuditCompletion SendAudit(Audit audit);
        string Render();
        string LastTransactions();
        byte[] GetSAFTReport(DateTime dateFrom, DateTime dateTill, string rn = null);
        Configuration GetCurrentConfiguration();
        ConfigurationCompletion Reconfigure(Configuration cfg);
        EfrState GetEfrState(bool logFullInfo = true);
        /// <exception cref="Brarovo.Front.Api.Exceptions.DeviceException">The result is not a success.</exception>
        void CheckError(Result result);
    }
}
