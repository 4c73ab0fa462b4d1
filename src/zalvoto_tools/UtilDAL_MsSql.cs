/*
 * Builds SQL Server parameters whose names get an "@" prefix, so a name of "id" binds to @id;
 * output parameters carry a type and a size for the returned value.
 */
using System.Data;
using System.Data.SqlClient;

namespace zalvoto_tools
{
    /// <summary>
    /// SQL Server 参数
    /// </summary>
    public static class UtilDAL_MsSql
    {
        public static SqlParameter CreateParameter(string name, object value)
        {
            return new SqlParameter("@" + name, value);
        }

        public static SqlParameter CreateOutParameter(string name, SqlDbType type, int size)
        {
            SqlParameter parameter = new SqlParameter("@" + name, type, size);
            parameter.Direction = ParameterDirection.Output;
            return parameter;
        }
    }
}
