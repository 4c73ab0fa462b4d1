/*
 * Runs SQL Server non-queries and dataset fills. The non-query path goes through a
 * provider-neutral DbConnection routine that MySqlHelper also calls, so both databases share the
 * same open, run, clear and dispose steps.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace zalvoto_tools
{
    /// <summary>
    /// SQL Server 数据访问
    /// </summary>
    public static class SqlHelper
    {
        public static int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, params SqlParameter[] commandParameters)
        {
            return ExecuteNonQuery(new SqlConnection(connectionString), cmdType, cmdText, commandParameters);
        }

        //SqlHelper 与 MySqlHelper 共用
        internal static int ExecuteNonQuery(DbConnection connection, CommandType cmdType, string cmdText, DbParameter[] commandParameters)
        {
            // The connection passed in is owned here: the using statement disposes it even when
            // Open or the command throws.
            using (DbConnection conn = connection)
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = cmdText;
                cmd.CommandType = cmdType;
                cmd.Parameters.AddRange(commandParameters);
                try
                {
                    conn.Open();
                    return cmd.ExecuteNonQuery();
                }
                finally
                {
                    // This finally block also runs when Open or ExecuteNonQuery throws, so the
                    // parameters are detached on failure too.
                    cmd.Parameters.Clear();  //调用方会把同一组参数用于下一条语句
                }
            }
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType cmdType, string cmdText)
        {
            // The adapter opens and closes its own connection during Fill, and each result set
            // becomes one table of the DataSet.
            using (SqlDataAdapter da = new SqlDataAdapter(cmdText, connectionString))
            {
                da.SelectCommand.CommandType = cmdType;
                DataSet ds = new DataSet();
                da.Fill(ds);
                return ds;
            }
        }
    }
}
