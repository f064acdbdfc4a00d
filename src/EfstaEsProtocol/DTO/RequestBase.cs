/*
 * Base class for requests sent to EFR. Each derived request captures the restaurant's location and
 * terminal identifiers when it is constructed.
 */
using Brarovo.Front.Api.EfstaEs.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    internal abstract class RequestBase
    {
        /// <summary>
        /// The identifiers are read from RestaurantInfoManager once, when the object is built, and
        /// the setters are private. If those values change later, objects already built keep the
        /// old ones.
        /// </summary>
        protected RequestBase()
        {
            TransactionLocation = RestaurantInfoManager.TransactionLocation;
            TransactionTerminal = RestaurantInfoManager.TransactionTerminal;
        }

        /// <summary>
        /// Ignore handling means a null identifier drops the TL key from the JSON instead of
        /// writing null.
        /// </summary>
        [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionLocation { get; private set; }

        [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionTerminal { get; private set; }

        // [!] [String] Уникальное имя сотрудника штата в TL/TT
        [JsonProperty("Opr", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string OperatorId { get; set; }

        // [$ - optional] [String] Полное имя сотрудника штата
        [JsonProperty("OprN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string OperatorName { get; set; }
    }
}
