/*
 * Sends a faulted task's exception back to the plug-in's main synchronization context, so it is
 * not lost on a worker thread.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class ExceptionExtension
    {
        private static void RethrowExceptionToMainThread(AggregateException aggregateException)
        {
            if (aggregateException == null)
                return;

            // The innermost exception is captured so that Throw keeps its original stack trace.
            var capturedException = ExceptionDispatchInfo.Capture(aggregateException.GetBaseException());
            EfstaEsPlugin.MainSynchronizationContext.Post(ex => ((ExceptionDispatchInfo)ex).Throw(), capturedException);
        }

        internal static void RethrowExceptionToMainThread(this Task task)
        {
            // Runs only when the task faults. It does nothing on success or cancellation.
            task.ContinueWith((failedTask) => RethrowExceptionToMainThread(failedTask.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
