/*
 * Stands in for the SQL Server Compact 4.0 provider assembly of Entity Framework
 * (EntityFramework.SqlServerCompact). Every call is handed on to Effort's in-process engine, so the
 * data lives in the process's memory and no .sdf file is written.
 */
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using Effort.Provider;

namespace System.Data.Entity.SqlServerCompact
{
    public sealed class SqlCeProviderServices : DbProviderServices
    {
        public static SqlCeProviderServices Instance { get; } = new SqlCeProviderServices();

        private static DbProviderServices Effort => EffortProviderServices.Instance;

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest,
            DbCommandTree commandTree)
        {
            return Effort.CreateCommandDefinition(providerManifest, commandTree);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return Effort.GetProviderManifestToken(connection);
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return Effort.GetProviderManifest(manifestToken);
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout,
            StoreItemCollection storeItemCollection)
        {
            return Effort.DatabaseExists(connection, commandTimeout, storeItemCollection);
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout,
            StoreItemCollection storeItemCollection)
        {
            Effort.CreateDatabase(connection, commandTimeout, storeItemCollection);
        }

        protected override string DbCreateDatabaseScript(string providerManifestToken,
            StoreItemCollection storeItemCollection)
        {
            return Effort.CreateDatabaseScript(providerManifestToken, storeItemCollection);
        }
    }
}
