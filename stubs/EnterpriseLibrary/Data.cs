// Replacement for Enterprise Library's data access block, which NuGet does not serve here: only the members
// that 007 and 008 call, written from those calls, over System.Data.SqlClient.
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        /// <summary>The database of the named connection string.</summary>
        public static Database CreateDatabase(string name)
        {
            return new Database(ConfigurationManager.ConnectionStrings[name].ConnectionString);
        }
    }

    public class Database
    {
        readonly string _connectionString;

        public Database(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return new SqlCommand(query);
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>Runs the command on a new connection, which closes with the reader.</summary>
        public IDataReader ExecuteReader(DbCommand command)
        {
            command.Connection = new SqlConnection(_connectionString);
            command.Connection.Open();
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>Runs the stored procedure with the values given, in the order of its parameters.</summary>
        public IDataReader ExecuteReader(string storedProcedureName, params object[] parameterValues)
        {
            DbCommand command = GetSqlStringCommand("EXEC " + storedProcedureName + " "
                + string.Join(", ", parameterValues.Select((value, i) => "@p" + i)));
            for (int i = 0; i < parameterValues.Length; i++)
                ((SqlCommand)command).Parameters.AddWithValue("@p" + i, parameterValues[i]);
            return ExecuteReader(command);
        }
    }
}
