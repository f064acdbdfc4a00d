/*
 * Starts the plugin. The state is Starting while the logo elements are refreshed and the POS
 * details are logged. Then a started audit is registered and the state becomes Working, which
 * CheckState requires for fiscal operations. If gathering the POS details fails, the plugin is
 * stopped and the exception is rethrown. GetPosInfoStr builds a framed block of company, address,
 * terminal and register details for the log.
 */
using System;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.Exceptions;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public void Start()
        {
            PluginLog.StartMethod(PluginContext.Log);

            state = State.Starting;

            DocumentLogoManager.UpdateCheckElements();

            try
            {
                PluginLog.DebugInfo(PluginContext.Log, "PosInfo:" + GetPosInfoStr(DeviceId));

                Unsubscribe();
            }
            catch (Exception)
            {
                // Stop registers a stopped audit and sets the state to Stopped before the original
                // exception is rethrown.
                Stop();
                throw;
            }

            // Reached only when the POS info step completed without an exception.
            CachedAPIRequestService.RegisterAudit(AuditEvent.CashRegisterStarted);
            state = State.Working;
        }


        /// <summary>
        /// Retrieves POS info.
        /// </summary>
        private string GetPosInfoStr(Guid deviceId)
        {
            // Missing detailed-address parts and missing register info print as empty values
            // through the null-conditional reads. The current terminal and restaurant must exist,
            // because they are dereferenced directly.
            var terminal = RestaurantInfoManager.CurrentTerminal;
            var registerInfo = PluginContext.Operations.TryGetCashRegisterInfoById(deviceId);

            // Each label is padded to the same width so the values line up in the log. The block
            // starts on a new line and is framed by rows of asterisks.
            return Environment.NewLine +
                    "************************************************************" + Environment.NewLine +
                    "CompanyName          " + RestaurantInfoManager.GetCompanyName() + Environment.NewLine +
                    "Country              " + RestaurantInfoManager.CurrentRestaurant
                        .LegalAddressDetailed?.Country + Environment.NewLine +
                    "TaxId                " + RestaurantInfoManager.CurrentRestaurant.TaxId + Environment.NewLine +
                    "Code_NAF/APE         " +
                    RestaurantInfoManager.CurrentRestaurant.AccountingReasonCode + Environment.NewLine +
                    "TL                   " + RestaurantInfoManager.TransactionLocation + Environment.NewLine +
                    "Address              " + RestaurantInfoManager.CurrentRestaurant.LegalAddress + Environment.NewLine +
                    "Postcode             " +
                    RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.ZipCode + Environment.NewLine +
                    "City                 " +
                    RestaurantInfoManager.CurrentRestaurant.LegalAddressDetailed?.City + Environment.NewLine +
                    "Number_SIRET         " + RestaurantInfoManager.CurrentRestaurant.RegistrationNumber +
                    Environment.NewLine +
                    "TT                   " + RestaurantInfoManager.TransactionTerminal + Environment.NewLine +
                    "Version              " + ConfigService.Config.LastAppVersion +
                    Environment.NewLine +
                    "CashRegisterId       " + deviceId + Environment.NewLine +
                    "CashRegisterName     " + registerInfo?.Name + Environment.NewLine +
                    "CashRegisterNumber   " + registerInfo?.Number + Environment.NewLine +
                    "TerminalId           " + terminal.Id + Environment.NewLine +
                    "DepartmentCode       " +
                    RestaurantInfoManager.CurrentRestaurant.DepartmentCode + Environment.NewLine +
                    "TerminalName         " + terminal.Name + Environment.NewLine +
                    "************************************************************";
        }
    }
}
