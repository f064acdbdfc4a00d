/*
 * Describes one payment line of a receipt. Null text fields are left out of the JSON.
 */
namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    using Newtonsoft.Json;

    internal sealed class Payment
    {
        /// <summary>
        /// Every instance starts with the "Pay" discriminator. Because TypeName has no Ignore
        /// handling, it is written even if it is later set to null.
        /// </summary>
        public Payment() => TypeName = "Pay";

        // [!] [String] Замечания
        [JsonProperty("Dsc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Description { get; set; }
        // [$] [String] Сумма платежа
        [JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Amount { get; set; }

        // [!] [String] Имя группы платежей
        [JsonProperty("PayG", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string PaymentGroup { get; set; }

        /// <summary>
        /// Kept out of the JSON entirely, so this flag never reaches EFR.
        /// </summary>
        [JsonIgnore]
        internal bool IsCash { get; set; }

        [JsonProperty("_")]
        internal string TypeName { get; set; }
    }
}
