/*
 * Stands in for the front program's API: the static entry point through which a plug-in reaches
 * the front program. The front program fills it in before it constructs the plug-in.
 */
using System;

namespace Brarovo.Front.Api
{
    public static class PluginContext
    {
        private static Action<string> shutdown;

        public static ILog Log { get; private set; }
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static IIntegrationService Integration { get; private set; }

        /// <summary>
        /// Called by the front program before it loads a plug-in.
        /// </summary>
        public static void Initialize(ILog log, IOperationService operations, INotificationService notifications,
            IIntegrationService integration, Action<string> onShutdown)
        {
            Log = log;
            Operations = operations;
            Notifications = notifications;
            Integration = integration;
            shutdown = onShutdown;
        }

        /// <summary>
        /// Asks the front program to unload the calling plug-in.
        /// </summary>
        public static void Shutdown(string reason)
        {
            shutdown?.Invoke(reason);
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void InfoFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    /// <summary>
    /// A plug-in's main class; the front program constructs it and disposes it on unload.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
        Version GetHostVersion();
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }

    /// <summary>
    /// An event whose subscriber answers it: the front program takes the answer of the latest
    /// subscriber.
    /// </summary>
    public interface IResolvingEvent<TArgs, TResult>
    {
        IDisposable Subscribe(Func<TArgs, TResult> resolver);
    }
}
