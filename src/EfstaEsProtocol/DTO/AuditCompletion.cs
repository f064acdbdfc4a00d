/*
 * Models the EFR reply to an audit request: the AuditC wrapper holds the sequence number, result
 * and fiscal data under short JSON keys.
 */
namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    using Newtonsoft.Json;

    internal sealed class RootAuditCompletion
    {
        [JsonProperty("AuditC")] internal AuditCompletion AuditC { get; set; }
    }

    internal sealed class AuditCompletion
    {
        [JsonProperty("SQ")] internal int SequenceNumber { get; set; }

        [JsonProperty("Result")] internal Result Result { get; set; }

        [JsonProperty("Fis")] internal FiscalData FiscalData { get; set; }
    }
}
