using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using MySqlConnector;

/// <summary>
/// Runs the stored procedures of the fares database (MariaDB through MySqlConnector). The callers
/// build SqlClient parameters with MakeInParameter; RunProcedure hands them on, keeping two SqlClient
/// habits: a text longer than the parameter's Size is cut to Size, and a value that is not a string
/// in a text parameter goes as text. The out argument is filled only on success; a failure is
/// logged with the procedure's name and thrown to the caller's catch.
/// </summary>
public class Database
{
    protected virtual string ConnectionName { get { return "FaresDb"; } }

    public SqlParameter MakeInParameter(string name, SqlDbType type, int size, object value)
    {
        SqlParameter param = new SqlParameter(name, type, size);
        param.Value = value ?? DBNull.Value;
        return param;
    }

    public void RunProcedure(string procName, SqlParameter[] parameters, out DataSet dataSet)
    {
        DataSet result = new DataSet();
        Fill(procName, parameters, adapter => adapter.Fill(result));
        dataSet = result;
    }

    public void RunProcedure(string procName, SqlParameter[] parameters, out DataTable dataTable)
    {
        DataTable result = new DataTable();
        Fill(procName, parameters, adapter => adapter.Fill(result));
        dataTable = result;
    }

    private void Fill(string procName, SqlParameter[] parameters, Action<MySqlDataAdapter> fill)
    {
        try
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[ConnectionName].ConnectionString))
            using (MySqlCommand command = new MySqlCommand(procName, connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                foreach (SqlParameter param in parameters)
                {
                    command.Parameters.AddWithValue(param.ParameterName.TrimStart('@'), ToServerValue(param));
                }
                fill(new MySqlDataAdapter(command));
            }
        }
        catch (Exception ex)
        {
            new ExceptionHandler().WriteDBError(procName + ": " + ex.GetType().Name + ": " + ex.Message);
            throw;
        }
    }

    private static object ToServerValue(SqlParameter param)
    {
        object value = param.Value ?? DBNull.Value;
        switch (param.SqlDbType)
        {
            case SqlDbType.Char:
            case SqlDbType.NChar:
            case SqlDbType.VarChar:
            case SqlDbType.NVarChar:
                if (value == DBNull.Value) return value;
                string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value);
                return param.Size > 0 && text.Length > param.Size ? text.Substring(0, param.Size) : text;
            default:
                return value;
        }
    }
}

/// <summary>
/// The offline (stored) fares database: the same calls on its own connection string.
/// </summary>
public class DatabaseOffline : Database
{
    protected override string ConnectionName { get { return "FaresOfflineDb"; } }
}
