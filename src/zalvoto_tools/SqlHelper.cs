using System.Data;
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
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(cmdText, conn))
            {
                cmd.CommandType = cmdType;
                cmd.Parameters.AddRange(commandParameters);
                try
                {
                    conn.Open();
                    return cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Parameters.Clear();  //调用方会把同一组参数用于下一条语句
                }
            }
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType cmdType, string cmdText)
        {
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
