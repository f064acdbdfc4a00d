/*
 * Starts the plug-in's UI dispatcher on a thread of its own. Mono runs only one dispatcher loop
 * in a process (a second one crashes it), so it is started once per process and kept for every
 * later load of the plug-in.
 */
using System.Threading;
using System.Windows.Threading;

namespace Brarovo.Front.Api.EfstaEs.Helpers
{
    internal static class EfstaEsPluginHelpers
    {
        private static readonly object SyncObj = new object();
        private static Dispatcher uiDispatcher;

        internal static void InitializeUiDispatcher()
        {
            lock (SyncObj)
            {
                if (uiDispatcher != null)
                    return;

                using (var started = new ManualResetEventSlim())
                {
                    var thread = new Thread(() =>
                    {
                        uiDispatcher = Dispatcher.CurrentDispatcher;
                        started.Set();
                        Dispatcher.Run();
                    })
                    {
                        IsBackground = true,
                        Name = "EfstaEs UI dispatcher"
                    };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    started.Wait();
                }
            }
        }
    }
}
