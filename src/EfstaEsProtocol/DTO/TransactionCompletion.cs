namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Wrapper matching the response JSON, in which the completion sits under "TraC".
    /// </summary>
    internal sealed class RootTransactionCompletion
    {
        [JsonProperty("TraC")] internal TransactionCompletion TraC { get; set; }
    }

    /// <summary>
    /// Transaction response. Z is filled only for shift closures and is null otherwise.
    /// </summary>
    internal class TransactionCompletion
    {
        [JsonProperty("SQ")] internal int SequenceNumber { get; set; }

        [JsonProperty("Result")] internal Result Result { get; set; }

        [JsonProperty("ESR")] internal SimpleReceipt SimpleReceipt { get; set; }

        [JsonProperty("Fis")] internal FiscalData FiscalData { get; set; }

        [JsonProperty("Z")] internal ZInfo ZInfo { get; set; }
    }

    /// <summary>
    /// Copies the references from a completion. Nested objects are shared with the source, not
    /// cloned, and the "_" tag "Tra" is added for re-sending.
    /// </summary>
    internal class VoidingTransaction : TransactionCompletion
    {
        public VoidingTransaction(TransactionCompletion source)
        {
            SequenceNumber = source.SequenceNumber;
            Result = source.Result;
            SimpleReceipt = source.SimpleReceipt;
            FiscalData = source.FiscalData;
            ZInfo = source.ZInfo;
        }

        [JsonProperty("_")] internal string TypeName { get; set; } = "Tra";
    }

    internal sealed class FiscalData
    {
        [JsonProperty("Payload")] internal string Payload { get; set; }

        [JsonProperty("Signature")] internal string Signature { get; set; }

        /// <summary>
        /// Parsed as a DateTime, unlike the string D fields in the requests.
        /// </summary>
        [JsonProperty("D")] internal System.DateTime DateTime { get; set; }

        [JsonProperty("DN")] internal int DocumentNumber { get; set; }

        // [$ - optional] [String] Número fiscal (CAIV) - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ
        [JsonProperty("FN")] internal string FiscalNumber { get; set; }

        // [$ - optional] [String] ОКП (CAIV) - не указано что optional, но мы не заполняем - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ
        [JsonProperty("OKP")] internal string VerificationCode { get; set; }

        // [$ - optional] [String] Строка для генерации QR-кода в чеке. - не указано что optional, но мы не заполняем - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ
        [JsonProperty("Code")] internal string QrCode { get; set; }

        // [$ - optional] [Int] ID записи в журнале ККТ - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ
        [JsonProperty("ID")] internal int ID { get; set; }

        // [$ - optional] [Array] Лог взаимодействия с ККТ - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ - только дебаг?
        [JsonProperty("Tag")] internal List<FiscalTag> FiscalTag { get; set; }
    }

    internal sealed class FiscalTag
    {
        [JsonProperty] internal string Name { get; set; }
        [JsonProperty] internal string Value { get; set; }
        [JsonProperty] internal string Label { get; set; }
    }

    // Формат печати z-ведомости
    internal sealed class ZInfo
    {
        // [$] [String] Момент обслуженного периода
        [JsonProperty("Per")]
        internal string ClosurePeriod { get; set; }
        // [$] [String] Индекс Z-отчета
        [JsonProperty("ZI")]
        internal string ZReportIndex { get; set; }
        // [$] [String] Сумма (общая) с начала периода
        [JsonProperty("T")]
        internal string Total { get; set; }
        // [$] [String] Информация о последней статистике закрытия (любым типом), которая 
        [JsonProperty("LastD")]
        internal string LastClosureDateTime { get; set; }
        // [$] [String] Последний номер последовательности
        [JsonProperty("LastSQ")]
        internal int LastSequenceNumber { get; set; }
        // [$] [Array] Массив фискальных налогов
        [JsonProperty("ZTaxA")]
        internal List<ZTax> ZTaxArray { get; set; }
    }

    internal sealed class ZTax
    {
        // [$] [String] Налоговая ставка в соответствии с TaxGroup
        [JsonProperty("Pri")]
        internal string Price { get; set; }
        // [$] [String] Кумулятивная сумма с началом обслуживаемого периода с момента открытия кассы
        [JsonProperty("Amt")]
        internal string Amount { get; set; }
    }

    internal sealed class InfoText
    {
        [JsonProperty("Txt")] internal string Text { get; set; }
    }

    internal sealed class CustomerData
    {
        [JsonProperty("Nam")] internal string Name { get; set; }
        [JsonProperty("Nam2")] internal string Name2 { get; set; }
        [JsonProperty("Adr")] internal string Address { get; set; }
        [JsonProperty("Adr2")] internal string Address2 { get; set; }
        [JsonProperty("Zip")] internal string Postal { get; set; }
        [JsonProperty("City")] internal string City { get; set; }
        [JsonProperty("Ctry")] internal string Country { get; set; }
        [JsonProperty("TaxId")] internal string VAT { get; set; }
        [JsonProperty("CN")] internal string CustomerNumber { get; set; }
        [JsonProperty("Cat")] internal string Category { get; set; }
    }
}
