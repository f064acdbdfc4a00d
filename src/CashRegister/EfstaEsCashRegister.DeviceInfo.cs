/*
 * Reports the plugin's current state to the host together with the active settings and a status
 * text chosen for that state. Starting, Working and Stopped each have their own text. Any other
 * state, such as Stopping while Stop runs, gets an empty comment.
 */
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.CashRegister
{
    partial class EfstaEsCashRegister
    {
        public DeviceInfo GetDeviceInfo()
        {
            PluginLog.StartMethod(PluginContext.Log);

            switch (state)
            {
                case State.Starting:
                    return new DeviceInfo { State = state, Comment = Resources.EfstaEsResources.StatusStarting, Settings = this.settings };
                case State.Working:
                    return new DeviceInfo { State = state, Comment = Resources.EfstaEsResources.StatusRunning, Settings = this.settings };
                case State.Stopped:
                    return new DeviceInfo { State = state, Comment = Resources.EfstaEsResources.StatusStopped, Settings = this.settings };
                default:
                    return new DeviceInfo { State = state, Comment = string.Empty, Settings = this.settings };
            }
        }
    }
}
