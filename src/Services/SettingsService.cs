/*
 * The plug-in's fixed settings. TrialPeriod is how long a build runs after its build date.
 */
using System;

namespace Brarovo.Front.Api.EfstaEs.Services
{
    internal sealed class SettingsService
    {
        internal static readonly TimeSpan TrialPeriod = TimeSpan.FromDays(30);
    }
}
