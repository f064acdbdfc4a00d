/*
 * Stops the plugin. The state passes through Stopping, a stopped audit is registered, and the
 * state ends as Stopped, so CheckState rejects fiscal operations afterwards.
 */
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.Services.EFRServices;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public void Stop()
        {
            PluginLog.StartMethod(PluginContext.Log);
            state = State.Stopping;

            Unsubscribe();

            CachedAPIRequestService.RegisterAudit(AuditEvent.CashRegisterStopped);
            
            state = State.Stopped;
        }
    }
}
