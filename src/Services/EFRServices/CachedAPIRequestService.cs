/*
 * Sends audit and configuration transactions to the fiscal API, with the cache service as a
 * fallback. Each public method builds its transaction through the transaction factory and first
 * offers it to CacheIfNotEmpty. When that returns true, the method returns without sending.
 * Otherwise it sends the transaction and checks the result. Any exception from the send or the
 * check is logged, and the transaction is handed to CacheAndDelayIfEmpty instead.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.CashRegister;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Services.TransactionFactory;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices
{
    internal class CachedAPIRequestService : ICachedAPIRequestService
    {
        private readonly ICacheService _cacheService;
        private readonly ITransactionFactory _transactionFactory;
        private readonly IEfstaAPIService _apiService;

        public CachedAPIRequestService(
            ICacheService cacheService, 
            ITransactionFactory transactionFactory,
            IEfstaAPIService apiService)
        {
            _cacheService = cacheService;
            _transactionFactory = transactionFactory;
            _apiService = apiService;
        }
        
        public void RegisterAudit(AuditEvent auditEvent, IUser user, params object[] descriptionParams)
        {
            var audit = _transactionFactory.CreateAudit(auditEvent, user, descriptionParams);
            // A true result means the audit is left to the cache service and is not sent directly
            // here.
            if (_cacheService.CacheIfNotEmpty(audit))
            {
                return;
            }

            try
            {
                RootAuditCompletion auditCompletion = _apiService.SendAudit(audit);
                // CheckError runs inside the try, so if it throws, the audit takes the same cache
                // fallback as a failed send.
                _apiService.CheckError(auditCompletion.AuditC.Result);
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError("Couldn't send audit. " + e.GetType().FullName + ": " + e.Message);
                
                // The exception is logged and absorbed here, so callers of RegisterAudit never see
                // a send failure.
                _cacheService.CacheAndDelayIfEmpty(audit);
            }
        }

        public void Configure()
        {
            // Fetching the current configuration is outside the try, so a failure here reaches the
            // caller and nothing is cached.
            var lastConfig = _apiService.GetCurrentConfiguration();
            var newConfig = _transactionFactory.CreateConfiguration(lastConfig);
            
            if (_cacheService.CacheIfNotEmpty(newConfig))
            {
                return;
            }

            try
            {
                ConfigurationCompletion cfgCompletion = _apiService.Reconfigure(newConfig);
                _apiService.CheckError(cfgCompletion.Result);
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError("Couldn't send cfg. " + e.GetType().FullName + ": " + e.Message);
                
                // As with audits, the failure is absorbed and the new configuration goes to the
                // cache fallback.
                _cacheService.CacheAndDelayIfEmpty(newConfig);
            }
        }
    }
}
