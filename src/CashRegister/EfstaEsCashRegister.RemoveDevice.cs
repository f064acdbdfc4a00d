/*
 * Removing the device only stops the plugin; nothing else is released here.
 */
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public void RemoveDevice()
        {
            PluginLog.StartMethod(PluginContext.Log);

            Stop();
        }
    }
}
