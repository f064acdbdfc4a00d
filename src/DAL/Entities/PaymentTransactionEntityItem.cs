using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brarovo.Front.Api.EfstaEs.DAL.Entities
{
  internal sealed class PaymentTransactionEntityItem
  {
      /// <summary>
      /// The starting value of CopyCounter for every transaction created through the three-argument
      /// constructor.
      /// </summary>
      const int DefaultCopyCounter=2;

    #region Public Properties

    /// <summary>
    /// Gets or sets an identifier.
    /// </summary>
    [Key]
    public Guid OrderId { get; set; }

    public int CopyCounter { get; set; }

    /// <summary>
    /// These keys are per order, so each order's data stays separate in the host's custom data
    /// store.
    /// </summary>
    [NotMapped]
    private string TransactionKey => $"transactionInfo_{OrderId}";
    [NotMapped]
    private string DocumentJsnKey => $"documentJsn_{OrderId}";

    /// <summary>
    /// This value is not a database column; reading and writing go straight to the host's custom
    /// data through PluginContext.Operations.
    /// </summary>
    [NotMapped]
    public string TransactionInfo
    {
      get => PluginContext.Operations.TryGetCustomData(TransactionKey);
      set => PluginContext.Operations.AddOrUpdateCustomData(TransactionKey, value);
    }

    [NotMapped]
    public string Receipt
    {
      get => PluginContext.Operations.TryGetCustomData(DocumentJsnKey);
      set => PluginContext.Operations.AddOrUpdateCustomData(DocumentJsnKey, value);
    }

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// Initializes a new instance of the <see cref="PaymentTransactionEntityItem"/> class.
    /// </summary>
    /// <param name="orderId">An order identifier.</param>
    /// <param name="transactionInfo">A transaction identifier.</param>
    /// <param name="receipt">A document.</param>
    public PaymentTransactionEntityItem(Guid orderId, string transactionInfo, string receipt)
    {
      // OrderId has to be set before the two setters that follow, because their storage keys are
      // built from it.
      OrderId = orderId;
      TransactionInfo = transactionInfo;
      Receipt = receipt;
      CopyCounter = DefaultCopyCounter;
    }
    /// <summary>
    /// Entity Framework uses this constructor when it loads rows, so CopyCounter then comes from
    /// the column rather than from DefaultCopyCounter.
    /// </summary>
    public PaymentTransactionEntityItem()
    { }

    #endregion
  }
}
