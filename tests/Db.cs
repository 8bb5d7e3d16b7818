/*
 * Supplies the connection strings the library is handed, plus a helper that runs parameterized SQL
 * straight against a named PostgreSQL database. Each test uses it to seed its own rows before
 * calling the library.
 */
using System;
using System.Configuration;
using Npgsql;

namespace RMSComp.Tests
{
    /// <summary>The connection strings the library is given, and rows set up and read straight in PostgreSQL.</summary>
    internal static class Db
    {
        public static string Odin { get { return ConfigurationManager.ConnectionStrings["oms"].ConnectionString; } }
        public static string PG { get { return ConfigurationManager.ConnectionStrings["pg"].ConnectionString; } }
        public static string WA { get { return ConfigurationManager.ConnectionStrings["wa"].ConnectionString; } }

        public static string NewId(string strPrefix)
        {
            // The "N" format gives 32 hex digits without hyphens. Keeping 12 yields keys like "U"
            // plus 12 hex characters, fresh on each call, so rows from earlier runs are unlikely
            // to clash.
            return strPrefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static void Execute(string strDatabase, string strSql, params object[] objValues)
        {
            Scalar(strDatabase, strSql, objValues);
        }

        /// <summary>Runs SQL with the values as the parameters $1, $2, ...</summary>
        public static object Scalar(string strDatabase, string strSql, params object[] objValues)
        {
            // Only Database is swapped in the "PostgreSql" string, so "oms", "pg" or "wa" picks a
            // database on that one server.
            NpgsqlConnectionStringBuilder objBuilder = new NpgsqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["PostgreSql"].ConnectionString) { Database = strDatabase };
            using (NpgsqlConnection objConn = new NpgsqlConnection(objBuilder.ConnectionString))
            using (NpgsqlCommand objCmd = new NpgsqlCommand(strSql, objConn))
            {
                objConn.Open();
                foreach (object objValue in objValues)
                {
                    objCmd.Parameters.Add(new NpgsqlParameter { Value = objValue });
                }
                return objCmd.ExecuteScalar();
            }
        }
    }
}
