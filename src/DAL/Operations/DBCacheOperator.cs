/*
 * Queues Audit and Configuration objects as JSON rows in the cached operations table. Callers can
 * check whether any rows exist, read them oldest-first by Index and remove them one Index at a
 * time. Each change is saved immediately.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.DAL.Operations.Interfaces;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Helpers;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations
{
  internal class DBCacheOperator : StorageOperator, IDBCacheOperator
  {
    public void CacheOperation<T>(T operation) where T : class
    {
      var json = JsonWrapper.SerializeToJson(operation, false);

      CachedOperationType cachedOperationType;

      // The runtime type of the argument is tested, not T, so an Audit passed as object is still
      // accepted. Any other type throws before anything is added or saved.
      if (operation is Audit)
      {
        cachedOperationType = CachedOperationType.Audit;
      }
      else if (operation is Configuration)
      {
        cachedOperationType = CachedOperationType.Configuration;
      }
      else
      {
        throw new NotSupportedException($"Type {typeof(T)} is not supported.");
      }

      // Index is left unset here for the database to assign when the row is saved.
      var entityItem = new CachedOperationEntityItem(cachedOperationType, json);
      Context.CachedOperations.Add(entityItem);
      Context.SaveChanges();
    }

    public bool ContainsCachedOperations()
    {
      return Context.CachedOperations.Any();
    }

    public CachedOperationEntityItem GetFirstCachedOperation()
    {
      // Returns the row with the lowest Index, or null when the table is empty.
      return Context.CachedOperations.OrderBy(item => item.Index).FirstOrDefault();
    }

    public void RemoveCachedOperation(int index)
    {
      var operation = Context.CachedOperations.FirstOrDefault(item => item.Index == index);
      // Removing an Index that is not stored does nothing.
      if (operation == null)
        return;
      Context.CachedOperations.Remove(operation);
      Context.SaveChanges();
    }
  }
}
