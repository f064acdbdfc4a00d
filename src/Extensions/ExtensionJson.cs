/*
 * Parses JSON without throwing and reports failure through the return value.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class ExtensionJson
    {
        internal static bool TryParseJson<T>(this string json, out T result, out string error)
        {
            // On success the error text is the placeholder "NO_ERROR", never null.
            error = "NO_ERROR";
            try
            {
                result = JsonConvert.DeserializeObject<T>(json);
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("ERROR TryParseJson :: ex." + ex.Message);
                // On failure the error text contains the raw input, and result is default(T).
                error = "TryParseJson:: UnableToSerialize json is:" + json;
                result = default(T);
                return false;
            }
        }
    }
}
