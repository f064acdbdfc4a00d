/*
 * Stands in for the SQL Server Compact 4.0 ADO.NET provider assembly (System.Data.SqlServerCe).
 * Its connections are Effort connections: each Data Source names one in-memory database that lives
 * in the process's memory until the process ends, so no .sdf file is written.
 */
using System.Data.Common;
using Effort.Provider;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static SqlCeProviderFactory Instance { get; } = new SqlCeProviderFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlCeConnection();
        }
    }

    /// <summary>
    /// Reports SqlCeProviderFactory as its factory, so Entity Framework takes it for a SQL Server
    /// Compact connection.
    /// </summary>
    public sealed class SqlCeConnection : EffortConnection
    {
        /// <summary>
        /// A SQL Server Compact connection string is turned into one for the persistent Effort
        /// database named after its Data Source; an Effort one (read back from this property) is
        /// kept as it is.
        /// </summary>
        public override string ConnectionString
        {
            get => base.ConnectionString;
            set
            {
                var sqlCe = new DbConnectionStringBuilder { ConnectionString = value };
                if (sqlCe.TryGetValue("Data Source", out var dataSource))
                {
                    value = new EffortConnectionStringBuilder { InstanceId = (string)dataSource }.ConnectionString;
                }
                base.ConnectionString = value;
            }
        }

        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;
    }
}
