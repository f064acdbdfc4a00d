using System.Collections.Generic;
using Brarovo.Front.Api.EfstaEs.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO
{
    /// <summary>
    /// Receipt body serialised under "ESR". TL, TT and operator come from RequestBase.
    /// </summary>
    internal sealed class SimpleReceipt : RequestBase
    {
        // [$] [String] Momento de registro que corresponde a la operación declarada
        [JsonProperty("D", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string DateTime { get; set; }

        // Если положить CustomerData - то DocumentType = "INVOICE"
        [JsonProperty("DT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string DocumentType => CustomerData == null ? null : "INVOICE";

        // [$] [String] Número de transacción de la línea de terminal
        [JsonProperty("TN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionNumber { get; set; }

        // [$ - optional] [Boolean] default false Anulación de transacción
        [JsonProperty("Void", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal bool VoidTransaction { get; set; }

        // [!] [String] Timestamp de la transacción revertida
        [JsonProperty("RD", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefDateTime { get; set; }
        // [!] [String] Location de la transacción invertida
        [JsonProperty("RTL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefTransactionLocation { get; set; }
        // [!] [String] Terminal de la transacción revertida
        [JsonProperty("RTT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefTransactionTerminal { get; set; }
        // [!] [String] Número de la transacción invertida
        [JsonProperty("RTN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefTransactionNumber { get; set; }
        // [!] [String] Por ejemplo (CUP DE) Número fiscal interno de una transacción revertida
        [JsonProperty("RFN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string RefFiscalNumber { get; set; }

        // [$ - optional] [String] Por ejemplo (CUP DE) o (HR B2C, ES B2C) Número secuencial dentro del documento (combinación unívoca de TransactionPoint y DocumentNumber)
        [JsonProperty("DN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string DocumentNumber { get; set; }
        // [$ - optional] [String] Por ej. (HR) Marca no fiscal, (HR ESIR) Código de verificación, (IT Ric.Fis.) Número fiscal asignado manualmente, (IT DocNoFis) Número no fiscal
        [JsonProperty("NFS", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string NonFiscalSigned { get; set; }
        // [$ - optional] [String] Por ej. (IT Doc Comm.) Número comercial no fiscal efectivo
        [JsonProperty("NF", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string NonFiscal { get; set; }
        // [!] [String] Por ejemplo (CUP DE) o (HR B2C, ES B2C) Personal de la caja registradora o sistema fiscal (máquina)
        [JsonProperty("FN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string FiscalNumber { get; set; }
        // [$ - optional] [String] Por ejemplo (B2C) Punto de registro (col. B2C TransactionEvidence.cs)
        [JsonProperty("TP", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string TransactionPoint { get; set; }

        // [$] [String] Monto total ЯВЛЯЕТСЯ ОБЯЗАТЕЛЬНЫМ
        [JsonProperty("T", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Total { get; set; }

        [JsonProperty("PosA", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal List<PositionLine> Positions { get; set; }

        /// <summary>
        /// An int under Ignore, so a count of 0 is not sent.
        /// </summary>
        [JsonProperty("PosC", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal int PositionsCount { get; set; }

        [JsonProperty("PayA", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal List<Payment> Payments { get; set; }

        [JsonProperty("TaxA", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal List<Tax> TaxArray { get; set; }

        // [!] [String] Emisión de razones
        [JsonProperty("Rsn", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string Reason { get; set; }

        [JsonProperty("Ctm", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal CustomerData CustomerData { get; set; }

        /// <summary>
        /// Omitted when false.
        /// </summary>
        [JsonProperty("Test", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal bool Test { get; set; }

        // [$ - optional] [String] Способ получения документа клиентом - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ
        [JsonProperty("DD", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string DocumentDelivery { get; set; }

        // [$ - optional] [String] Identidad del operador (necesario para Charge Point Operator (CPO)) - НЕ ДОКУМЕНТИРОВАНО В DEV МАНУАЛЕ
        [JsonProperty("ES_NIFoper", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal string OperatorNIF { get; set; }

        /// <summary>
        /// Header and footer have no Ignore setting and are written as null when unset.
        /// </summary>
        [JsonProperty("Head")]
        internal InfoText Header { get; set; }

        [JsonProperty("Foot")]
        internal InfoText Footer { get; set; }
    }
}
