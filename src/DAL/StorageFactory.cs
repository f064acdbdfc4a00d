/*
 * Configures Entity Framework to use SQL Server Compact and exposes the plugin's storage calls
 * through Storage. Each Storage method creates a fresh operator, and with it a new
 * PluginDbContext. It runs one operator call inside ExecuteDatabaseOperation and disposes the
 * operator when the using block ends. ExecuteDatabaseOperation logs any exception through the
 * plugin log and rethrows it, so callers still see the failure. Calls share nothing but the
 * database file itself.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServerCompact;
using System.Data.SqlServerCe;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.DAL.Operations;

namespace Brarovo.Front.Api.EfstaEs.DAL
{
  /// <summary>
  /// Registers the SQL Server Compact 4.0 provider services, its provider factory and a connection
  /// factory for it, so Entity Framework opens the context's .sdf connection string with that
  /// provider without any provider entries in app config.
  /// </summary>
  internal class DBContextConfig : System.Data.Entity.DbConfiguration
  {
    public DBContextConfig()
      : base()
    {
      // All three registrations use the same provider invariant name, so the provider services,
      // the factory and the default connection factory all refer to one provider.
      SetProviderServices("System.Data.SqlServerCe.4.0", SqlCeProviderServices.Instance);
      SetProviderFactory("System.Data.SqlServerCe.4.0", SqlCeProviderFactory.Instance);
      SetDefaultConnectionFactory(new SqlCeConnectionFactory("System.Data.SqlServerCe.4.0"));
    }
  }

  internal sealed class Storage : IStorage
  {
    #region Constructors

    public Storage()
    { }
    #endregion

    #region Private Methods

    /// <summary>
    /// Logs the full exception text, then rethrows with throw; so the original stack trace is kept
    /// and the exception reaches the caller.
    /// </summary>
    private static T ExecuteDatabaseOperation<T>(Func<T> func)
    {
      try
      {
        return func();
      }
      catch (Exception exception)
      {
        PluginContext.Log.ErrorFormat("Database operation failed. {0}", exception);
        throw;
      }
    }

    /// <summary>
    /// Overload for operations that return nothing, with the same log-and-rethrow behaviour.
    /// </summary>
    private static void ExecuteDatabaseOperation(Action action)
    {
      try
      {
        action();
      }
      catch (Exception exception)
      {
        PluginContext.Log.ErrorFormat("Database operation failed. {0}", exception);
        throw;
      }
    }
    #endregion

    /// <summary>
    /// The context that loaded the returned row is disposed before the caller gets it, so later
    /// changes to that object are not saved.
    /// </summary>
    public CashRegisterState CreateOrUpdateCashRegisterState(int sessionNumber, decimal deltaCash,
        decimal deltaTotalIncome)
    {
      using (var dbOperator = new CashRegisterStateOperator())
      {
        return ExecuteDatabaseOperation(() =>
        {
          // Creating a missing session row and applying the deltas happen in two separate
          // SaveChanges calls inside the operator.
          return dbOperator.CreateOrUpdateCashRegisterState(sessionNumber, deltaCash, deltaTotalIncome);
        });
      }
    }

    public CashRegisterState GetCashRegisterState(int sessionNumber)
    {
      using (var dbOperator = new CashRegisterStateOperator())
      {
        return ExecuteDatabaseOperation(() => dbOperator.GetCashRegisterState(sessionNumber));
      }
    }

    public CashRegisterState GetLastCashRegisterState()
    {
      using (var dbOperator = new CashRegisterStateOperator())
      {
        // With no stored rows this returns an unsaved zero state rather than null.
        return ExecuteDatabaseOperation(dbOperator.GetLastCashRegisterState);
      }
    }


    public void CreateOrUpdateBillTransaction(Guid orderId, string data)
    {
      using (var dbOperator = new BillTransactionsOperator())
      {
        ExecuteDatabaseOperation(() => { dbOperator.CreateOrUpdateBillTransaction(orderId, data); });
      }
    }

    public BillTransactionEntitiyItem GetBillTransaction(Guid orderId)
    {
      using (var dbOperator = new BillTransactionsOperator())
      {
        // Returns null when the order has no bill row.
        return ExecuteDatabaseOperation(() => dbOperator.GetBillTransaction(orderId));
      }
    }

    public void DeleteBillTransaction(Guid orderId)
    {
      using (var dbOperator = new BillTransactionsOperator())
      {
        ExecuteDatabaseOperation(() =>
            {
              dbOperator.DeleteBillTransaction(orderId);
            });
      }
    }

    public PaymentTransactionEntityItem GetPaymentTransaction(Guid orderId)
    {
      using (var dbOperator = new PaymentTransactionsOperator())
      {
        // The returned entity reads TransactionInfo and Receipt from plugin custom data on each
        // property access, so those properties still work after the context is disposed.
        return ExecuteDatabaseOperation(() => dbOperator.GetPaymentTransaction(orderId));
      }
    }

    public void CreatePaymentTransaction(Guid orderId, string transactionInfo, string documentJson)
    {
      using (var dbOperator = new PaymentTransactionsOperator())
      {
        ExecuteDatabaseOperation(() => { dbOperator.CreatePaymentTransaction(orderId, transactionInfo, documentJson); });
      }
    }

    public void RemovePaymentTransaction(Guid orderId)
    {
      using (var dbOperator = new PaymentTransactionsOperator())
      {
        // Does nothing when the order has no payment row.
        ExecuteDatabaseOperation(() => { dbOperator.RemovePaymentTransaction(orderId); });
      }
    }

    public void IncreasePaymentTransactionCopyCounter(Guid orderId)
    {
      using (var dbOperator = new PaymentTransactionsOperator())
      {
        ExecuteDatabaseOperation(() => { dbOperator.IncreasePaymentTransactionCopyCounter(orderId); });
      }
    }

    public void UpdatePaymentTransaction(Guid orderId, string jsonReceipt)
    {
      using (var dbOperator = new PaymentTransactionsOperator())
      {
        // Has no effect when the order has no row or already has a non-empty receipt.
        ExecuteDatabaseOperation(() => { dbOperator.UpdatePaymentTransaction(orderId, jsonReceipt); });
      }
    }

    public void CacheOperation<T>(T operation) where T : class
    {
      using (var dbOperator = new DBCacheOperator())
      {
        // Only Audit and Configuration instances are accepted. Any other type raises a
        // NotSupportedException, which is logged and rethrown.
        ExecuteDatabaseOperation(() => { dbOperator.CacheOperation(operation); });
      }
    }

    public bool ContainsCachedOperations()
    {
      using (var dbOperator = new DBCacheOperator())
      {
        return ExecuteDatabaseOperation(dbOperator.ContainsCachedOperations);
      }
    }

    public CachedOperationEntityItem GetFirstCachedOperation()
    {
      using (var dbOperator = new DBCacheOperator())
      {
        // To drain the queue, callers read the lowest-Index entry and then pass that Index to
        // RemoveCachedOperation. Each of these calls uses its own context.
        return ExecuteDatabaseOperation(dbOperator.GetFirstCachedOperation);
      }
    }

    public void RemoveCachedOperation(int index)
    {
      using (var dbOperator = new DBCacheOperator())
      {
        ExecuteDatabaseOperation(() => { dbOperator.RemoveCachedOperation(index); });
      }
    }


  }
}
