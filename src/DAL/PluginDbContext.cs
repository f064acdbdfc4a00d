/*
 * Entity Framework context over a SQL Server Compact file in the plugin's data storage folder,
 * exposing the payment, cached-operation, bill and cash register tables. Each instance builds its
 * connection string from the folder and file name and creates the folder if needed. It then
 * registers a migrate-to-latest initializer and creates the database file if it is absent.
 */
using System.Data.Entity;
using System.IO;
using System.Reflection;
using Brarovo.Front.Api.EfstaEs.DAL.Entities;
using Brarovo.Front.Api.EfstaEs.Migrations;

namespace Brarovo.Front.Api.EfstaEs.DAL
{
  [DbConfigurationType(typeof(DBContextConfig))]
  internal class PluginDbContext : DbContext
  {
    #region Data Source string

    private const string ConnectionStringFormat =
      "Persist Security Info = False; " +
      "Data Source = {0}; " +
      "File Mode = 'Read Write'; " +
      "Max Database Size = 2048; " +
      "SSCE:Default Lock Timeout=300000; " +
      "Flush interval = 1";

    #endregion

    #region DB Tables

    public DbSet<PaymentTransactionEntityItem> PaymentTransactions { get; set; }

    // Description: Table for cached operations.
    // Purpose: Operation caching.
    public DbSet<CachedOperationEntityItem> CachedOperations { get; set; }

    public DbSet<BillTransactionEntitiyItem> BillOperations { get; set; }

    // Description: Table for last written cache per session in EfstaEs
    public DbSet<CashRegisterState> CashRegisterStates { get; set; }
    #endregion

    #region Data Source Path

    private static string ConnectionString => string.Format(ConnectionStringFormat, DatabaseFileFullPath);

    private static string DatabaseFileFullPath => Path.Combine(StorageFolderPath, DbFileName);

    private static string StorageFolderPath
    {
      get
      {
        // The combined path is cached in a static field after the first call. The directory is
        // still created on every access, so a removed folder is recreated.
        if (string.IsNullOrEmpty(_storageFolderPath))
        {
          _storageFolderPath = Path.Combine(RootFolderName, SubFolderName);
        }
        Directory.CreateDirectory(_storageFolderPath);
        return _storageFolderPath;
      }
    }

    /// <summary>
    /// The folder is named after the assembly that declares this type, while the file name comes
    /// from the executing assembly's name plus .sdf.
    /// </summary>
    private static string SubFolderName => typeof(PluginDbContext).Assembly.GetName().Name;

    private static string DbFileName => $"{Assembly.GetExecutingAssembly().GetName().Name}.sdf";

    private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

    private static string _storageFolderPath;
    #endregion

    public PluginDbContext() : base(ConnectionString)
    {
      // The initializer applies the migrations from Configuration when the context is first used,
      // and CreateIfNotExists creates the .sdf file when it does not exist yet.
      Database.SetInitializer(new MigrateDatabaseToLatestVersion<PluginDbContext, Configuration>());
      Database.CreateIfNotExists();
    }
  }
}
