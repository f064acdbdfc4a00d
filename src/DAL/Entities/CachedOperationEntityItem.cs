using System.ComponentModel.DataAnnotations;

namespace Brarovo.Front.Api.EfstaEs.DAL.Entities
{
  public enum CachedOperationType
  {
    Audit,
    Configuration
  }

  /// <summary>
  /// Represents an operation that was cached.
  /// </summary>
  internal sealed class CachedOperationEntityItem
  {
    #region Public Properties

    /// <summary>
    /// Gets or sets an operation index.
    /// </summary>
    [Key]
    public int Index { get; set; }

    /// <summary>
    /// Gets or sets an operation type.
    /// </summary>
    public CachedOperationType OperationType { get; set; }

    /// <summary>
    /// Gets or sets an operation's data.
    /// </summary>
    public string OperationData { get; set; }

    #endregion

    #region Constructors and Destructors

    public CachedOperationEntityItem()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="CachedOperationEntityItem"/> class.
    /// </summary>
    /// <param name="operationType">An operation type.</param>
    /// <param name="operationData">An operation's data.</param>
    public CachedOperationEntityItem(CachedOperationType operationType, string operationData)
    {
      OperationType = operationType;
      OperationData = operationData;
    }

    #endregion
  }
}
