/*
 * Snapshot of a fiscal transaction, built from the request and its completion response and
 * serialized with short JSON property names. The constructor copies date, location and terminal
 * from the request's SimpleReceipt. It takes the transaction number, fiscal number, document
 * number and result from the completion. It also keeps both whole objects, so the header fields
 * appear both flattened and nested.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol;
using Brarovo.Front.Api.EfstaEs.EfstaEsProtocol.DTO;

namespace Brarovo.Front.Api.EfstaEs.DAL.Entities
{
  internal sealed class TransactionInfo
  {
    /// <summary>
    /// DefaultValueHandling.Ignore leaves these properties out of the JSON while they hold their
    /// default value, which is null for these strings.
    /// </summary>
    [JsonProperty("D", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string DateTime { get; set; }
    
    [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string TransactionLocation { get; set; }

    [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string TransactionTerminal { get; set; }

    [JsonProperty("TN", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string TransactionNumber { get; set; }

    [JsonProperty("FN", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string FiscalNumber { get; set; }
    
    [JsonProperty("DT", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string DocumentType { get; set; }

    [JsonProperty("DN", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string DocumentNumber { get; set; }

    [JsonProperty("Ctm", DefaultValueHandling = DefaultValueHandling.Ignore)]
    internal CustomerData CustomerData { get; set; }

    /// <summary>
    /// Result, Transaction and TransactionResponse have no Ignore setting, so they are written to
    /// JSON even when null.
    /// </summary>
    [JsonProperty("Result")]
    public Result Result { get; set; }

    [JsonProperty("Transaction")]
    public Transaction TransactionData { get; set; }
    
    [JsonProperty("TransactionResponse")]
    public RootTransactionCompletion TransactionResponseData { get; set; }

    public TransactionInfo()
    {
    }

    /// <summary>
    /// Both arguments must be non-null, as must tra.SimpleReceipt, trac.TraC and its SimpleReceipt
    /// and FiscalData; otherwise a NullReferenceException is thrown.
    /// </summary>
    public TransactionInfo(Transaction tra, RootTransactionCompletion trac)
    {
      DateTime = tra.SimpleReceipt.DateTime;
      TransactionLocation = tra.SimpleReceipt.TransactionLocation;
      TransactionTerminal = tra.SimpleReceipt.TransactionTerminal;
      TransactionNumber = trac.TraC.SimpleReceipt.TransactionNumber;
      FiscalNumber = trac.TraC.SimpleReceipt.FiscalNumber;
      // DocumentNumber is turned into text with ToString, so it is serialized as a string.
      DocumentNumber = trac.TraC.FiscalData.DocumentNumber.ToString();
      CustomerData = tra.SimpleReceipt.CustomerData;
      Result = trac.TraC.Result;
      TransactionData = tra;
      TransactionResponseData = trac;
    }
    
  }
}
