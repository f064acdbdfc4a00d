/*
 * Deserializes JSON, logging any parse failure before passing it on.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class StringExtension
    {
        internal static TResponse TryDeserialize<TResponse>(this string jsonString) where TResponse : class
        {
            try
            {
                return JsonConvert.DeserializeObject<TResponse>(jsonString);
            }
            catch (Exception ex)
            {
                // The error is logged here, then rethrown unchanged with its stack intact, so the
                // caller still has to handle it.
                PluginContext.Log.DebugError("TryDeserialize :: " + ex.Message, ex);
                throw;
            }
        }
    }
}
