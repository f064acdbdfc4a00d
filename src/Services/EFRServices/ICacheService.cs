/*
 * Caching service interface; both methods accept any reference type, the same constraint as
 * IDBCacheOperator.CacheOperation.
 */
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.EfstaEs.DAL.Operations;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices

{
    interface ICacheService
    {
        void CacheAndDelayIfEmpty<T>(T operation) where T : class;
        bool CacheIfNotEmpty<T>(T operation) where T : class;
    }
}
