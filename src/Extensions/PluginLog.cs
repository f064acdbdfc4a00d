/*
 * Writes structured log lines that begin with the calling file name, line number and member.
 * Start/Finish, info, warning and error variants all share one layout, with optional data attached
 * as indented JSON.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.EfstaEs.Extensions
{
    internal static class PluginLog
    {
        /// <summary>
        /// Reference loops are skipped instead of throwing, and enums are written by name.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.Indented,
            Converters = new[] { new StringEnumConverter() }
        };

        private const string StartFunction = "Start";

        private const string FinishFunction = "Finish";

        /// <summary>
        /// The caller attributes are filled in at each call site, so callers pass only text and
        /// data.
        /// </summary>
        public static void StartMethod(this ILog log, string text = "", object data = null,
            [CallerMemberName] string functionName = "",
            [CallerLineNumber] long lineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), Message(StartFunction, text, data), log.Info);
        }
        public static void FinishMethod(this ILog log, string text = "", object data = null,
            [CallerMemberName] string functionName = "",
            [CallerLineNumber] long lineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), Message(FinishFunction, text, data), log.Info);
        }

        public static void DebugInfo(this ILog log, string text = "", object data = null,
            [CallerMemberName] string functionName = "",
            [CallerLineNumber] long lineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            // Produces "text:" followed by the JSON, or only "text:" when data is null.
            LogMessage(BaseMessage(functionName, lineNumber, filename), text + ":" + Serialize(data), log.Info);
        }
        public static void DebugWarn(this ILog log, string text = "", object data = null,
            [CallerMemberName] string functionName = "",
            [CallerLineNumber] long lineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), text + ":" + Serialize(data), log.Warn);
        }
        public static void DebugError(this ILog log, string text,
            Exception ex,
            [CallerMemberName] string functionName = "",
            [CallerLineNumber] long lineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            // The inner exception message is added when there is one. Otherwise an empty line
            // stands in its place.
            LogMessage(BaseMessage(functionName, lineNumber, filename),
                string.Concat(text, ": ERROR: ", ex.Message, Environment.NewLine, ex.InnerException?.Message,
                    Environment.NewLine, " StackTrace: ", ex?.StackTrace), log.Error);
        }
        public static void DebugError(this ILog log, string errorText = "", object data = null,
            [CallerMemberName] string functionName = "",
            [CallerLineNumber] long lineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            LogMessage(BaseMessage(functionName, lineNumber, filename), string.Concat(errorText, ": ERROR: ", errorText, ":", Serialize(data)), log.Error);
        }

        private static string Serialize(object data)
        {
            if (data == null)
                return string.Empty;

            // The leading newline starts the JSON on its own line. Null data adds nothing.
            return "\n" + JsonConvert.SerializeObject(data, _jsonSerializerSettings);
        }

        private static void LogMessage(string baseMessage, string content, Action<string> logMethod)
        {
            logMethod?.Invoke(baseMessage + " :: " + content);
        }

        private static string BaseMessage(string functionName, long lineNumber, string filename)
        {
            return $"(File: {Path.GetFileName(filename)}, line {lineNumber}), Function:: {functionName}";
        }

        private static string Message(string function, string text, object data)
        {
            string dataText = string.Empty;
            if (data != null)
            {
                // Prefixes the JSON with the runtime type name, for example "System.String is:"
                // followed by the JSON.
                dataText = string.Format("{0} is:{1}", data.GetType(), Serialize(data));
            }
            return function + ":: " + text + ": " + dataText;
        }
    }
}
