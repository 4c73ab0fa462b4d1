/*
 * Runs one MySQL non-query by building a MySqlConnection from the string and passing it to
 * SqlHelper's shared DbConnection routine, which opens, runs and disposes it.
 */
using System.Data;
using MySql.Data.MySqlClient;

namespace zalvoto_tools
{
    /// <summary>
    /// MySQL 数据访问
    /// </summary>
    public static class MySqlHelper
    {
        public static int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, params MySqlParameter[] commandParameters)
        {
            return SqlHelper.ExecuteNonQuery(new MySqlConnection(connectionString), cmdType, cmdText, commandParameters);
        }
    }
}
