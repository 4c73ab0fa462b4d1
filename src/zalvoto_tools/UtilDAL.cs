/*
 * Builds MySQL parameters whose names get an "@" prefix; the output variant accepts a SqlDbType
 * and converts it to the matching MySqlDbType.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace zalvoto_tools
{
    /// <summary>
    /// MySQL 参数
    /// </summary>
    public static class UtilDAL
    {
        public static MySqlParameter CreateParameter(string name, object value)
        {
            return new MySqlParameter("@" + name, value);
        }

        public static MySqlParameter CreateOutParameter(string name, SqlDbType type, int size)
        {
            // The conversion goes by enum name: SqlDbType.VarChar becomes MySqlDbType.VarChar, and
            // a name with no MySqlDbType member of that spelling makes Enum.Parse throw.
            MySqlParameter parameter = new MySqlParameter("@" + name, (MySqlDbType)Enum.Parse(typeof(MySqlDbType), type.ToString()), size);
            parameter.Direction = ParameterDirection.Output;
            return parameter;
        }
    }
}
