using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    /// <summary>
    /// One receipt line in PosA. Amounts and quantities are strings, so the number format is set by
    /// whoever fills them.
    /// </summary>
    internal sealed class PositionLine
    {
        // Формат - по полю позиции в виде английских слов
        [JsonProperty("_")] internal PositionType Type { get; set; }

        // [!] [String] Порядковый номер строки - по сути ParentPosition и Position
        [JsonProperty("PN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string PositionNumber { get; set; }

        // [$] [String] Название фискальной позиции
        [JsonProperty("Dsc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Description { get; set; }

        // [$] [String] Цена на каждой строке, при поздних рассчётах цена считается до применения скидок/наценок, но после транзакционных специальных предложений
        [JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Amount { get; set; }

        // [?] [String] Количество
        [JsonProperty("Qty", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Quantity { get; set; }

        // [?] [String] Единица измерения количества
        [JsonProperty("QtyU", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string QuantityUnit { get; set; }

        // [?] [String] Цена за единицу
        [JsonProperty("Pri", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Price { get; set; }

        // [-] [String] Скидка/надбавка в процентах
        [JsonProperty("Prc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Percent { get; set; }

        // [?] [String] Налоговая ставка
        [JsonProperty("TaxG", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TaxGroup { get; set; }

        // [!] [String] Ссылочный номер - в случае отмены
        [JsonProperty("RFN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefFiscalNumber { get; set; }

        // [!] [String] Причина сторно
        [JsonProperty("Rsn", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Reason { get; set; }

        // [Invoice(DE only)] [$ - optional] [String] Code der USt-Befreiungsvorschrift
        [JsonProperty("PT_TaxExemptionCode", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string ExemptionCode { get; set; }

        // [Invoice(DE only)] [$ - optional] [String] Grund der USt-Befreiung
        [JsonProperty("PT_TaxExemptionReason", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string ExemptionReason { get; set; }

        /// <summary>
        /// Сумма позиции для проверки на braratroCard
        /// </summary>
        [JsonIgnore] public decimal ResultSum { get; set; }

        /// <summary>
        /// Id Блюда в braratro
        /// </summary>
        [JsonIgnore] public System.Guid ItemId { get; set; }
    }
}
