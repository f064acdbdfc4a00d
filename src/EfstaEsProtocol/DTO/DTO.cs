/*
 * Enums exchanged with the fiscal service as JSON strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    /// <summary>
    /// StringEnumConverter writes the EnumMember value, so renaming a member still leaves its JSON
    /// text as "OK", "NO" or "BAD".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum ResultCode
    {
        [EnumMember(Value = "OK")]
        OK,
        [EnumMember(Value = "NO")]
        NO,
        [EnumMember(Value = "BAD")]
        BAD
    }

    [JsonConverter(typeof(StringEnumConverter))]
    internal enum PositionType
    {
        [EnumMember(Value = "Pos")]
        Pos,
        [EnumMember(Value = "Mod")]
        Mod,
        [EnumMember(Value = "Lin")]
        Lin,
        [EnumMember(Value = "Tip")]
        Tip
    }
}
