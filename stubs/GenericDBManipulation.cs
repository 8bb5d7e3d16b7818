// Stand-in for the maker's library GenericDBManipulation, which no registry serves: DataFetcher
// runs the SQL text it is given through System.Data.SqlClient on its connection string. A call
// sets retVal to 0 on success; on failure it sets a non-zero retVal and errMsg and returns null.
using System;
using System.Data;
using System.Data.SqlClient;

namespace GenericDBManipulation
{
    public class DataFetcher
    {
        private SqlConnection sqlConn;

        public DataFetcher(string strConnection)
        {
            sqlConn = new SqlConnection(strConnection);
        }

        public bool IsConnected { get { return sqlConn.State == ConnectionState.Open; } }

        /// <summary>
        /// Splits a connection string so that connections to several databases of one server can
        /// share a pool: [0] is the database to change to after opening ("" for none), [1] the
        /// string to open.
        /// </summary>
        public static string[] SharedConnStrModifier(string strConnection)
        {
            SqlConnectionStringBuilder objBuilder = new SqlConnectionStringBuilder(strConnection);
            string strDatabase = objBuilder.InitialCatalog;
            objBuilder.Remove("Initial Catalog");
            return new string[] { strDatabase, objBuilder.ConnectionString };
        }

        public DataTable ExecuteTable(string strQuery, out int intRetVal, out string strErrMsg, int intTableIndex)
        {
            DataSet dsResult = ExecuteDataSet(strQuery, out intRetVal, out strErrMsg);
            if (dsResult == null)
            {
                return null;
            }
            return dsResult.Tables.Count > intTableIndex ? dsResult.Tables[intTableIndex] : new DataTable();
        }

        public DataSet ExecuteDataSet(string strQuery, out int intRetVal, out string strErrMsg)
        {
            return (DataSet)Run(strQuery, out intRetVal, out strErrMsg, objCmd =>
            {
                DataSet dsResult = new DataSet();
                new SqlDataAdapter(objCmd).Fill(dsResult);
                return dsResult;
            });
        }

        public object ExecuteScalar(string strQuery, out int intRetVal, out string strErrMsg)
        {
            return Run(strQuery, out intRetVal, out strErrMsg, objCmd => objCmd.ExecuteScalar());
        }

        public void ExecuteQuery(string strQuery, out int intRetVal, out string strErrMsg)
        {
            Run(strQuery, out intRetVal, out strErrMsg, objCmd => objCmd.ExecuteNonQuery());
        }

        public void CloseConnection()
        {
            sqlConn.Close();
        }

        private object Run(string strQuery, out int intRetVal, out string strErrMsg, Func<SqlCommand, object> fnExecute)
        {
            try
            {
                if (!IsConnected)
                {
                    sqlConn.Open();
                }
                using (SqlCommand objCmd = new SqlCommand(strQuery, sqlConn))
                {
                    object objResult = fnExecute(objCmd);
                    intRetVal = 0;
                    strErrMsg = string.Empty;
                    return objResult;
                }
            }
            catch (Exception ex)
            {
                intRetVal = -1;
                strErrMsg = ex.Message;
                return null;
            }
        }
    }
}
