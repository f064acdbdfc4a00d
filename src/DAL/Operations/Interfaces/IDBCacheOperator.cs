/*
 * Queue-like access to cached operations: add one, read the first, check whether any exist, and
 * remove one by int index.
 */
using Brarovo.Front.Api.EfstaEs.DAL.Entities;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations.Interfaces
{
    internal interface IDBCacheOperator
    {
        void CacheOperation<T>(T operation) where T : class;

        CachedOperationEntityItem GetFirstCachedOperation();

        bool ContainsCachedOperations();

        void RemoveCachedOperation(int index);
    }
}
