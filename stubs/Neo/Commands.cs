// Stand-in for the host ORM's (Neo) database commands: stored procedures and SQL text run against the
// stand-in store (DataStore.Run), as scalar, non-query or data set.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Neo.Database;
using Neo.Database.SqlServer;

namespace Neo.Database
{
    /// <summary>A stored procedure or SQL text with named parameters.</summary>
    public class DataStoreCommand
    {
        public DataStoreCommand(string commandText) { CommandText = commandText; }

        public string CommandText { get; }
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void AddParameter(string name, object value) => Parameters[name.TrimStart('@')] = value;
    }

    public class DbObjectContextCommand : DataStoreCommand
    {
        public DbObjectContextCommand(string commandText) : base(commandText) { }
    }

    public class DbDataParameter : IDataParameter
    {
        public DbDataParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        public DbType DbType { get; set; }
        public ParameterDirection Direction { get; set; }
        public bool IsNullable => true;
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; }
    }

    public partial class DataStore
    {
        internal static Dictionary<string, object> Arguments(object[] nameValuePairs)
        {
            var arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i + 1 < nameValuePairs.Length; i += 2) arguments[((string)nameValuePairs[i]).TrimStart('@')] = nameValuePairs[i + 1];
            return arguments;
        }
    }
}

namespace Neo.Database.SqlServer
{
    /// <summary>The store as the host's SQL data store: runs procedures that return data sets.</summary>
    public class SqlDataStore : Neo.Core.ISqlDataStore
    {
        private readonly DataStore store;

        public SqlDataStore(DataStore store) { this.store = store; }

        public string DatabaseServer => "localhost";
        public string Database => "PRM";

        public DataSet FetchDataSet(string procedureName, int timeout, params object[] nameValuePairs)
        {
            // The timeout argument is ignored in this stub, whereas the host's SQL data store
            // applies it as the command timeout of the call.
            var result = store.Run(procedureName, DataStore.Arguments(nameValuePairs));
            if (result is DataSet set) return set;
            var dataSet = new DataSet();
            dataSet.Tables.Add((DataTable)result);
            return dataSet;
        }
    }
}

namespace Neo.Core
{
    public interface ISqlDataStore
    {
        string DatabaseServer { get; }
        string Database { get; }
    }

    public partial class ObjectContext
    {
        public SqlDataStore DbDataStore => new SqlDataStore(Store);

        public object ExecuteScalar(DataStoreCommand command) => Store.Run(command.CommandText, command.Parameters);

        public int ExecuteNonQuery(DataStoreCommand command) => Convert.ToInt32(Store.Run(command.CommandText, command.Parameters) ?? 0);

        /// <summary>
        /// The timeout argument is ignored here as well; the host's context passes it on as the
        /// command timeout.
        /// </summary>
        public int ExecuteNonQuery(string procedureName, List<IDataParameter> parameters, int timeout) =>
            Convert.ToInt32(Store.Run(procedureName, parameters.ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value, StringComparer.OrdinalIgnoreCase)) ?? 0);
    }
}
