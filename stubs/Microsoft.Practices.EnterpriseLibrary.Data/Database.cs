// Stand-in for Enterprise Library Data (Microsoft.Practices.EnterpriseLibrary.Data), which is not
// served: the members the service calls, over the ADO.NET provider that the configuration names.
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        readonly string connectionString;
        readonly DbProviderFactory factory;

        public Database(string connectionString, DbProviderFactory factory)
        {
            this.connectionString = connectionString;
            this.factory = factory;
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            DbCommand command = factory.CreateCommand();
            command.CommandText = storedProcedureName;
            command.CommandType = CommandType.StoredProcedure;
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, 0, ParameterDirection.Input, value);
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, size, ParameterDirection.Output, null);
        }

        static void AddParameter(DbCommand command, string name, DbType dbType, int size, ParameterDirection direction, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Size = size;
            parameter.Direction = direction;
            parameter.Value = value ?? System.DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public object GetParameterValue(DbCommand command, string name)
        {
            return command.Parameters[name].Value;
        }

        // Each call opens and closes a connection of its own.
        public int ExecuteNonQuery(DbCommand command)
        {
            using (DbConnection connection = Open(command))
                return command.ExecuteNonQuery();
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            using (DbConnection connection = Open(command))
            using (DbDataAdapter adapter = factory.CreateDataAdapter())
            {
                var dataSet = new DataSet();
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
                return dataSet;
            }
        }

        DbConnection Open(DbCommand command)
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            command.Connection = connection;
            return connection;
        }
    }

    public static class DatabaseFactory
    {
        // The database that the dataConfiguration section names as default, through the provider
        // that its connection string names.
        public static Database CreateDatabase()
        {
            var settings = (Configuration.DatabaseSettings)ConfigurationManager.GetSection("dataConfiguration");
            ConnectionStringSettings connection = ConfigurationManager.ConnectionStrings[settings.DefaultDatabase];
            return new Database(connection.ConnectionString, DbProviderFactories.GetFactory(connection.ProviderName));
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Configuration
{
    public class DatabaseSettings : ConfigurationSection
    {
        [ConfigurationProperty("defaultDatabase")]
        public string DefaultDatabase
        {
            get { return (string)this["defaultDatabase"]; }
        }
    }
}
