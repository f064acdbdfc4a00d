/*
 * Turns the plug-in's protocol messages and stored data into JSON and back. The DTOs declare their
 * members internal, so internal properties with a setter are written and read as well. Every text
 * is logged, whole or by its length only, as logFullInfo says.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.EfstaEs.Helpers
{
    internal static class JsonWrapper
    {
        /// <summary>
        /// The same settings are used for writing and for reading, so any text SerializeToJson
        /// produces can be read back by DeserializeFromJson with the same set of members.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new InternalMembersContractResolver()
        };

        internal static string SerializeToJson(object obj, bool logFullInfo)
        {
            var json = JsonConvert.SerializeObject(obj, SerializerSettings);
            Log(json, logFullInfo);
            return json;
        }

        /// <summary>
        /// The text is logged before it is parsed, so text that fails to deserialize still shows in
        /// the log; callers that pass nothing get the whole text logged.
        /// </summary>
        internal static T DeserializeFromJson<T>(this string json, bool logFullInfo = true)
        {
            Log(json, logFullInfo);
            return JsonConvert.DeserializeObject<T>(json, SerializerSettings);
        }

        private static void Log(string json, bool logFullInfo)
        {
            // A null text interpolates as empty, so with logFullInfo false it logs an empty count
            // rather than failing.
            PluginContext.Log.Info(logFullInfo
                ? $"{nameof(JsonWrapper)}: {json}"
                : $"{nameof(JsonWrapper)}: {json?.Length} characters");
        }

        private sealed class InternalMembersContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = base.GetSerializableMembers(objectType);
                // The base list holds the public members; this adds non-public instance properties
                // that have both accessors and are not indexers, skipping any name already listed,
                // so a listed member wins over a non-public property of the same name.
                members.AddRange(objectType.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(p => p.GetMethod != null && p.SetMethod != null && p.GetIndexParameters().Length == 0)
                    .Where(p => members.All(m => m.Name != p.Name)));
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // Readable and Writable follow from whether each accessor exists at all, whatever
                // its visibility, so properties with internal accessors are written and read like
                // public ones.
                if (member is PropertyInfo info)
                {
                    property.Readable = info.GetMethod != null;
                    property.Writable = info.SetMethod != null;
                }
                return property;
            }
        }
    }
}
