/*
 * Base class that gives each operator its own PluginDbContext, created in the constructor and
 * disposed together with the operator.
 */
using System;

namespace Brarovo.Front.Api.EfstaEs.DAL.Operations
{
  internal abstract class StorageOperator : IDisposable
  {
    #region Properties

    protected PluginDbContext Context { get; }

    #endregion

    #region Constructors and Destructors

    protected StorageOperator()
    {
      Context = new PluginDbContext();
    }

    #endregion

    #region Public Methods

    public void Dispose()
    {
      Context.Dispose();
    }

    #endregion
  }
}
