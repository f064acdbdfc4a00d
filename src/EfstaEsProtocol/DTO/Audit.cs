/*
 * Carries one audit entry to the EFR service. The location and terminal come from RequestBase, and
 * the timestamp is serialized under the short key D.
 */
using Brarovo.Front.Api.EfstaEs.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    internal sealed class Audit : RequestBase
    {
        internal int Code { get; set; }
        internal string Title { get; set; }
        internal string Dsc { get; set; }
        [JsonProperty("D")] internal string DateTime { get; set; }
    }
}
