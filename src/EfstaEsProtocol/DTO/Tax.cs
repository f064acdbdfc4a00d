namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    using Newtonsoft.Json;

    /// <summary>
    /// Tax summary entry in TaxA with the fixed "_" discriminator "Tax".
    /// </summary>
    internal sealed class Tax
    {
        public Tax() => TypeName = "Tax";

        // [?] [String] Имя налоговой группы
        [JsonProperty("TaxG", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TaxGroup { get; set; }
        // [!] [String] Налоговая ставка в соответствии с TaxGroup
        [JsonProperty("Prc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Percent { get; set; }

        /// <summary>
        /// Общая сумма, подлежащая налогообложению, для конкретной TaxGroup (без налога)
        /// </summary>
        [JsonProperty("Net", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string ExcludingTaxAmount { get; set; }
        /// <summary>
        /// Общая сумма, подлежащая налогообложению, для конкретной TaxGroup
        /// </summary>
        [JsonProperty("TAmt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TaxAmount { get; set; }

        /// <summary>
        /// Gross amount for the tax group, kept next to Net and TAmt.
        /// </summary>
        [JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string IncludingTaxAmount { get; set; }

        [JsonProperty("_")]
        internal string TypeName { get; set; }
    }
}
