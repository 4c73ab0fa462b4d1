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
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            using (MySqlCommand cmd = new MySqlCommand(cmdText, conn))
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
    }
}
