/*
 * Buffers fiscal operations in storage while the register link fails and replays them once the
 * link answers again. The first failure caches a ConnectionLost audit ahead of the operation and
 * starts a ten-second retry loop. While anything is cached, later operations join the queue behind
 * it so their order is kept. Each retry checks the register state and sends ConnectionRestored,
 * then replays the queue between SyncStarted and SyncEnded audits. A shared lock serializes
 * caching and replay, and disposing cancels the pending delay.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.EfstaEs.DAL;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;
using Brarovo.Front.Api.EfstaEs.Extensions;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Brarovo.Front.Api.EfstaEs.Services.TransactionFactory;

namespace Brarovo.Front.Api.EfstaEs.Services.EFRServices
{
  internal sealed class CacheService : ICacheService, IDisposable
  {
    private readonly IStorage _storage;
    private readonly ITransactionFactory _transactionFactory;

    private readonly IEfstaAPIService _efstaAPIService;

    /// <summary>
    /// Wait between a failed attempt and the next connection check.
    /// </summary>
    private readonly TimeSpan checkPeriod = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Cancelled only by Dispose; it stops a pending delay from continuing and makes a running
    /// check return early.
    /// </summary>
    private readonly CancellationTokenSource cts = new CancellationTokenSource();
    /// <summary>
    /// Makes the empty-check and the caching atomic with replay, so no operation can be cached
    /// between a check and a replay that is emptying the queue.
    /// </summary>
    private readonly object syncObj = new object();

    public CacheService(IStorage storage, ITransactionFactory transactionFactory, IEfstaAPIService efstaAPIService)
    {
      _storage = storage;
      _transactionFactory = transactionFactory;
      _efstaAPIService = efstaAPIService;

      lock (syncObj)
      {
        // Entries left in storage from an earlier run are retried at once rather than after the
        // usual delay.
        if (_storage.ContainsCachedOperations())
        {
          PluginContext.Log.DebugWarn("CacheService. Cached operations list is not empty. Calling CheckConnectionAndResendCache...");
          Task.Run(CheckConnectionAndResendCache, cts.Token).RethrowExceptionToMainThread();
        }
      }
    }

    /// <returns>True if there's at least one operation in the cache before putting the given one; false otherwise.</returns>
    public bool CacheIfNotEmpty<T>(T operation)
      where T : class
    {
      // Returning false leaves the operation uncached; true means it now sits behind the existing
      // entries.
      lock (syncObj)
      {
        if (_storage.ContainsCachedOperations())
        {
          PluginContext.Log.DebugInfo($"CacheService.CacheIfNotEmpty. Cache {operation.GetType().Name} operation.");
          _storage.CacheOperation(operation);
          return true;
        }
      }

      return false;
    }

    public void CacheAndDelayIfEmpty<T>(T operation)
      where T : class
    {
      lock (syncObj)
      {
        // Only the transition from empty to non-empty adds a ConnectionLost audit and schedules a
        // retry; a non-empty cache just gets the operation appended.
        var cacheEmpty = !_storage.ContainsCachedOperations();
        // ConnectionLost is cached before the operation, so a replay always starts with it.
        if (cacheEmpty)
          CacheConnectionLost();

        PluginContext.Log.DebugInfo($"CacheService.CacheAndDelayIfEmpty. Cache {operation.GetType().Name} operation.");
        _storage.CacheOperation(operation);

        if (cacheEmpty)
          ScheduleResend();
      }
    }

    /// <summary>
    /// Every failure path ends in ScheduleResend, which calls back here, so a single chain polls
    /// every ten seconds until a replay finishes or the service is disposed.
    /// </summary>
    private void CheckConnectionAndResendCache()
    {
      if (cts.IsCancellationRequested)
        return;

      PluginContext.Log.DebugInfo("CacheService.CheckConnectionAndResendCache. Try to connect to EFR.");
      try
      {
        // An exception here counts as the link still being down.
        _efstaAPIService.GetEfrState();

        var connectionRestored = _transactionFactory.CreateAudit(AuditEvent.ConnectionRestored);
        try
        {
          // ConnectionRestored is never cached; if it fails, the whole check is simply retried
          // later.
          var connectionRestoredResult = _efstaAPIService.SendAudit(connectionRestored);
          _efstaAPIService.CheckError(connectionRestoredResult.AuditC.Result);
        }
        catch (Exception ex)
        {
          PluginContext.Log.DebugError($"CacheService.CheckConnectionAndResendCache. Send Audit (ConnectionRestored) failed. {ex.GetType().FullName}: {ex.Message}");
          ScheduleResend();
          return;
        }
      }
      catch (Exception ex)
      {
        PluginContext.Log.DebugError($"CacheService.CheckConnectionAndResendCache. Couldn't connect to EFR. {ex.GetType().FullName}: {ex.Message}");
        ScheduleResend();
        return;
      }

      ResendCache();
    }

    private void ResendCache()
    {
      PluginContext.Log.StartMethod();

      // Held for the whole replay, so the caching methods block until it ends and then see the
      // queue in its new state.
      lock (syncObj)
      {
        var syncStarted = _transactionFactory.CreateAudit(AuditEvent.SyncStarted);
        try
        {
          var syncStartedResult = _efstaAPIService.SendAudit(syncStarted);
          _efstaAPIService.CheckError(syncStartedResult.AuditC.Result);
        }
        catch (Exception ex)
        {
          PluginContext.Log.DebugError($"CacheService.ResendCache. Send Audit (SyncStarted) failed. {ex.GetType().FullName}: {ex.Message}");
          // ConnectionLost is appended after the remaining entries. For example, a queue of
          // ConnectionLost, A, B becomes ConnectionLost, A, B, ConnectionLost.
          CacheConnectionLost();
          ScheduleResend();
          return;
        }

        // SyncStarted has already been sent when an empty queue throws here.
        var operation = _storage.GetFirstCachedOperation() ?? throw new InvalidOperationException("The very first cached operation to resend must be not null.");
        // The head is re-read on each pass, and an entry is removed only after the register
        // accepts it. A failure therefore leaves the failed entry first in line for the next
        // replay.
        do
        {
          switch (operation.OperationType)
          {
            case CachedOperationType.Audit:
              {
                PluginContext.Log.DebugInfo($"{nameof(CacheService)}.{nameof(ResendCache)}. Trying to resend {CachedOperationType.Audit} ({operation.Index}).");
                var data = operation.OperationData.DeserializeFromJson<Audit>();

                try
                {
                  var result = _efstaAPIService.SendAudit(data);
                  _efstaAPIService.CheckError(result.AuditC.Result);
                }
                catch (Exception ex)
                {
                  PluginContext.Log.DebugError($"{nameof(CacheService)}.{nameof(ResendCache)}. Resend {CachedOperationType.Audit} ({operation.Index}) failed. {ex.GetType().FullName}: {ex.Message}");
                  CacheConnectionLost();
                  ScheduleResend();
                  return;
                }

                // Removal after the send means a crash between send and removal resends this
                // entry.
                _storage.RemoveCachedOperation(operation.Index);
                PluginContext.Log.DebugInfo($"{nameof(CacheService)}.{nameof(ResendCache)}. Resend {CachedOperationType.Audit} ({operation.Index}) completed.");
                break;
              }
            case CachedOperationType.Configuration:
              {
                PluginContext.Log.DebugInfo($"{nameof(CacheService)}.{nameof(ResendCache)}. Trying to resend {CachedOperationType.Configuration} ({operation.Index}).");
                var data = operation.OperationData.DeserializeFromJson<Configuration>();

                try
                {
                  var result = _efstaAPIService.Reconfigure(data);
                  _efstaAPIService.CheckError(result.Result);
                }
                catch (Exception ex)
                {
                  PluginContext.Log.DebugError($"{nameof(CacheService)}.{nameof(ResendCache)}. Resend {CachedOperationType.Configuration} ({operation.Index}) failed. {ex.GetType().FullName}: {ex.Message}");
                  CacheConnectionLost();
                  ScheduleResend();
                  return;
                }

                _storage.RemoveCachedOperation(operation.Index);
                PluginContext.Log.DebugInfo($"{nameof(CacheService)}.{nameof(ResendCache)}. Resend {CachedOperationType.Configuration} ({operation.Index}) completed.");
                break;
              }
            default:
              // An unknown type throws out of the loop without SyncEnded, and the entry stays
              // stored.
              throw new InvalidEnumArgumentException(nameof(operation.OperationType), (int)operation.OperationType, typeof(CachedOperationType));
          }
        } while ((operation = _storage.GetFirstCachedOperation()) != null);

        var syncEnded = _transactionFactory.CreateAudit(AuditEvent.SyncEnded);
        try
        {
          var syncEndedResult = _efstaAPIService.SendAudit(syncEnded);
          _efstaAPIService.CheckError(syncEndedResult.AuditC.Result);
        }
        catch (Exception ex)
        {
          PluginContext.Log.DebugError($"CacheService.ResendCache. Send Audit (SyncEnded) failed. {ex.GetType().FullName}: {ex.Message}");
          CacheConnectionLost();
          PluginContext.Log.DebugInfo("CacheService.ResendCache. Cache Audit (SyncEnded).");
          // ConnectionLost is cached first, then SyncEnded, so the next replay sends both inside a
          // fresh SyncStarted/SyncEnded pair.
          _storage.CacheOperation(syncEnded);
          ScheduleResend();
        }
      }
    }

    /// <summary>
    /// CallerMemberName puts the calling method's name into the log line.
    /// </summary>
    private void CacheConnectionLost([CallerMemberName] string methodName = null)
    {
      PluginContext.Log.DebugInfo($"CacheService.{methodName}. Cache Audit (ConnectionLost).");
      var connectionLost = _transactionFactory.CreateAudit(AuditEvent.ConnectionLost);
      _storage.CacheOperation(connectionLost);
    }

    private void ScheduleResend([CallerMemberName] string methodName = null)
    {
      PluginContext.Log.DebugInfo($"CacheService.{methodName}. Schedule CheckConnectionAndResendCache...");
      // The continuation runs only if the delay completes. A delay cancelled by Dispose ends the
      // chain without a further check.
      Task.Delay(checkPeriod, cts.Token)
          .ContinueWith(x => CheckConnectionAndResendCache(), TaskContinuationOptions.OnlyOnRanToCompletion)
          .RethrowExceptionToMainThread();
    }

    public void Dispose() => cts.Cancel();
  }
}
