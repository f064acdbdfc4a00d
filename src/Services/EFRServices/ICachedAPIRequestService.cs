/*
 * Audits and configurations sent to the EFR, or cached while it can't be reached.
 */
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices
{
    internal interface ICachedAPIRequestService
    {
        void RegisterAudit(AuditEvent auditEvent, IUser user = null, params object[] descriptionParams);
        void Configure();
    }
}
