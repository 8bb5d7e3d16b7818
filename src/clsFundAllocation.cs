/*
 * Records fund transfer requests and reads balances, settings and user data through stored
 * procedures on up to three databases, reached by the PG, Odin and WA connection strings each
 * caller passes in. FundAllocation and AutoFundAllocation write inside a PG transaction, plus an
 * Odin transaction when bOdinUser is set. For products other than 7 and 8 they also hand one
 * clsAllocationRequest per mapped periodicity to SendDataToODINManager. CheckResponse then polls
 * for the outcome of a request by the id it is given. The query and result fields are instance
 * state that every call overwrites, and most methods report failure through sentinel values such
 * as -1, "-1", "N" or an empty table rather than by throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using FT.GenericBL;
using System.Threading;

namespace RMSComp
{
    public class clsFundAllocation
    {
        /// <summary>
        /// Return code from the last DataFetcher call, which the methods treat as success when
        /// zero. Every method of the instance shares it, so each call overwrites it.
        /// </summary>
        int intRetVal;
        /// <summary>
        /// Last query text built by a method. Locals with the same name hide it inside
        /// FundAllocation, AutoFundAllocation, CheckResponse and GetAllExchangeCombinedPeriodicity.
        /// </summary>
        string strQuery = "";
        string strErrMsg = "";
        /// <summary>
        /// Result of the last ProductBalance call. FundAllocation and AutoFundAllocation take a
        /// parameter with the same name that hides this field, so their scaling by 100 leaves it
        /// unchanged.
        /// </summary>
        double dblAmount;
        /// <summary>
        /// Rebuilt for every mapped periodicity in the allocation loops, so after a call it holds
        /// the last request that was sent.
        /// </summary>
        clsAllocationRequest OMSFundAllocation;
        /// <summary>
        /// Set by the group-wise ProductBalance overload to the periodicity of the row that gave
        /// the smallest balance. Otherwise it keeps its previous value.
        /// </summary>
        long PeriodicityId;

        /// <summary>
        /// Doubles single quotes so that a value can sit inside a quoted T-SQL literal; for
        /// example, ab'c becomes ab''c. Null passes through and concatenates as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the first row's nAmount. It returns -1 when the procedure's return code is
        /// nonzero or when anything throws, including an empty result where Rows[0] fails. Product
        /// code 0 passes 'A' and any other code passes 'S'; for example, code 3 and user u1 give
        /// Exec stp_PGGetAvailableBalance 3, 'u1', 'S'.
        /// </summary>
        public double ProductBalance(string strOdinConnection, string strUserId, int iProductCode)
        {
            try
            {
                GenericDBManipulation.DataFetcher oOdinDataFetcher = new GenericDBManipulation.DataFetcher(strOdinConnection);
                DataTable dtResult = new DataTable();
                if (iProductCode == 0)
                {
                    strQuery = "Exec stp_PGGetAvailableBalance " + iProductCode + ", " + "'" + EscapeSql(strUserId) + "', 'A'";
                }
                else
                {
                    strQuery = "Exec stp_PGGetAvailableBalance " + iProductCode + ", " + "'" + EscapeSql(strUserId) + "', 'S'";
                }
                dtResult = oOdinDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                // The connection can close before the result is read because the DataTable is
                // already filled in memory.
                oOdinDataFetcher.CloseConnection();
                if (intRetVal == 0)
                {
                    dblAmount = Convert.ToDouble(dtResult.Rows[0]["nAmount"].ToString());
                }
                else
                {
                    dblAmount = -1;
                }
                return dblAmount;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "ProductBalance", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return -1;
            }

        }
        /// <remarks>Funds balance check is maintained group wise (for PG only)</remarks>
        public double ProductBalance(string strOdinConnection, string strUserId, int iProductCode, string strGroupId,string strPGConnection, string strManagerVersion)
        {
            // Computes a group-wise available balance. For products other than 7 and 8 it reads
            // the periodicity ids mapped to the product from PG, then reads all balance rows for
            // the user and group from Odin. It returns the smallest amount among rows whose
            // nPeriodicity is in that id list. Products 7 and 8 instead read a single nAmount from
            // PG, using a procedure that takes the product code. Any exception returns -1.
            try
            {
                GenericDBManipulation.DataFetcher oOdinDataFetcher = new GenericDBManipulation.DataFetcher(strOdinConnection);
                DataTable dtResult = new DataTable();

                GenericDBManipulation.DataFetcher oPGDataFetcher = new GenericDBManipulation.DataFetcher(strPGConnection);
                DataTable dtPeriodictiy = new DataTable();
                string sMappedPeriodictiyIds = string.Empty;

                // Codes 7 and 8 take the else branch. The same test below decides how the result
                // is read, so the two tests must stay in step.
                if (iProductCode != 7 && iProductCode != 8)
                {
                    strQuery = "Exec stp_GetMappedPeriodicity " + iProductCode + " ,'" + EscapeSql(strManagerVersion) + "'";
                    dtPeriodictiy = oPGDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);

                    if (dtPeriodictiy != null)
                    {
                        for (int i = 0; i < dtPeriodictiy.Rows.Count; i++)
                        {
                            // Builds a comma list of ids. For example, rows 1, 2 and 4 give
                            // "1,2,4,", and the TrimEnd below turns that into "1,2,4" for the IN
                            // filter.
                            sMappedPeriodictiyIds = sMappedPeriodictiyIds + dtPeriodictiy.Rows[i]["nPGPeriodicityId"] + ",";
                        }
                    }
                    sMappedPeriodictiyIds = sMappedPeriodictiyIds.TrimEnd(',');

                    strQuery = "Exec stp_RMSBasedFundsViewForAll '" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "'";

                    // In this branch the result is judged by the contents of the table below, not
                    // by intRetVal.
                    dtResult = oOdinDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                }
                else
                {

                    strQuery = "Exec stp_PGGetAvailableProductBalanceForMFIPO '" + EscapeSql(strUserId) + "', '";
                    strQuery = strQuery + EscapeSql(strGroupId) + "'," + iProductCode;
                    sMappedPeriodictiyIds = iProductCode.ToString();
                    dtResult = oPGDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                }
                // Both fetchers close before the tables are examined, since the results are
                // already in memory.
                oPGDataFetcher.CloseConnection();
                oOdinDataFetcher.CloseConnection();

                if (iProductCode != 7 && iProductCode != 8)
                {
                    if (dtResult != null)
                    {
                        if (dtResult.Rows.Count > 0)
                        {
                            // Starts at 0, so when no row matches a mapped periodicity the
                            // reported balance is 0 rather than -1.
                            dblAmount = 0;
                            DataRow[] dataRows;
                            // DataTable.Select keeps only rows for mapped periodicities, so
                            // balances under unmapped periodicities never affect the result.
                            dataRows = dtResult.Select("nPeriodicity in (" + sMappedPeriodictiyIds + ")");
                            if (dataRows.Length > 0)
                            {
                                // Columns are read by position: column 1 is the amount and column
                                // 0 is the periodicity id, so the procedure's column order must
                                // not change. The first matching row seeds the minimum.
                                dblAmount = Convert.ToDouble(dataRows[0][1]);
                                PeriodicityId = Convert.ToInt64(dataRows[0][0].ToString());
                            }

                            //Dividend found in all carded, IPO, MFIPO product, used always minimum avaiable amount.
                            for (int i = 0; i < dataRows.Length; i++)
                            {
                                // Keeps the smallest amount. For example, rows (1, 500), (2, 300),
                                // (4, 800) give 300 with PeriodicityId 2. Ties keep the earlier
                                // row because the comparison is strict.
                                if (dblAmount > Convert.ToDouble(dataRows[i][1]))
                                {
                                    //Storing periodicity for sending periodicity to manager
                                    PeriodicityId = Convert.ToInt64(dataRows[i][0].ToString());

                                    dblAmount = Convert.ToDouble(dataRows[i][1]);
                                }
                            }
                        }
                        else
                        {
                            // A balance table with no rows also reports 0.
                            dblAmount = 0.0;
                        }
                    }
                }
                else
                {
                    // For products 7 and 8 the PG call's return code decides the result: zero
                    // reads nAmount from the first row, and anything else gives -1.
                    if (intRetVal == 0)
                    {
                        dblAmount = Convert.ToDouble(dtResult.Rows[0]["nAmount"].ToString());
                    }
                    else
                    {
                        dblAmount = -1;
                    }
                }

                return dblAmount;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "ProductBalance", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return -1;
            }

        }

        /// <summary>
        /// Works like the three-argument overload but passes the group id as a fourth procedure
        /// argument. For example, code 0, user u1 and group g1 give Exec stp_PGGetAvailableBalance
        /// 0, 'u1', 'A', 'g1'. Nonzero return codes and exceptions both give -1.
        /// </summary>
        public double ProductBalance(string strOdinConnection, string strUserId, int iProductCode, string strGroupId)
        {
            try
            {
                GenericDBManipulation.DataFetcher oOdinDataFetcher = new GenericDBManipulation.DataFetcher(strOdinConnection);
                DataTable dtResult = new DataTable();
                if (iProductCode == 0)
                {
                    strQuery = "Exec stp_PGGetAvailableBalance " + iProductCode + ", " + "'" + EscapeSql(strUserId) + "', ";
                    strQuery = strQuery + "'A', '" + EscapeSql(strGroupId) + "'";
                }
                else
                {
                    strQuery = "Exec stp_PGGetAvailableBalance " + iProductCode + ", " + "'" + EscapeSql(strUserId) + "', ";
                    strQuery = strQuery + "'S', '" + EscapeSql(strGroupId) + "'";
                }
                dtResult = oOdinDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                oOdinDataFetcher.CloseConnection();
                if (intRetVal == 0)
                {
                    dblAmount = Convert.ToDouble(dtResult.Rows[0]["nAmount"].ToString());
                }
                else
                {
                    dblAmount = -1;
                }
                return dblAmount;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "ProductBalance", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return -1;
            }

        }

        /// <summary>
        /// Returns the sStatus column of the first row for the given manager IP. On a nonzero
        /// return code or an exception it returns the string "-1", so callers compare against "-1"
        /// rather than checking for null.
        /// </summary>
        public string GetManagerStatus(string strPGConnection, string strManagerIp)
        {
            try
            {
                GenericDBManipulation.DataFetcher oPGDataFetcher = new GenericDBManipulation.DataFetcher(strPGConnection);
                DataTable dtResult = new DataTable();
                strQuery = "Exec stp_GetManagerStatus '" + EscapeSql(strManagerIp) + "'";
                dtResult = oPGDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                oPGDataFetcher.CloseConnection();
                if (intRetVal == 0)
                {
                    return dtResult.Rows[0]["sStatus"].ToString();
                }
                else
                {
                    return "-1";
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "ProductBalance", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return "-1";
            }

        }

        /// <summary>
        /// Returns the priority settings table for a user. Flag "Y" calls the procedure with the
        /// user id alone, and any other flag is passed as a second argument. On an exception it
        /// returns the empty table created at the start, so callers cannot tell a failure from an
        /// empty result.
        /// </summary>
        public DataTable PGPrioritySettings(string strPGConnection, string strUserId, string strFlag)
        {
            DataTable dtResult = new DataTable();

            try
            {
                GenericDBManipulation.DataFetcher oPGDataFetcher = new GenericDBManipulation.DataFetcher(strPGConnection);

                if (strFlag == "Y")
                {
                    strQuery = "Exec stp_GetPGPrioritySettings '" + EscapeSql(strUserId) + "'";
                }
                else
                {
                    strQuery = "Exec stp_GetPGPrioritySettings '" + EscapeSql(strUserId) + "', '" + EscapeSql(strFlag) + "'";
                }

                try
                {
                    dtResult = oPGDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                }
                finally
                {
                    // The fetcher is closed only when it reports a live connection. The finally
                    // runs even when ExecuteTable throws, so the outer catch still logs the
                    // exception after cleanup.
                    if (oPGDataFetcher != null && oPGDataFetcher.IsConnected)
                    {
                        oPGDataFetcher.CloseConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "PGPrioritySettings", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
            }
            return dtResult;
        }
        /// <summary>
        /// To select priority (active settings)
        /// </summary>
        public DataTable PGPrioritySettings(string strPGConnection, string strUserId, string strFlag, string strGroupId)
        {
            // Unlike the three-argument overload, this one always passes the flag, followed by the
            // group id, so "Y" gets no special handling here.
            DataTable dtResult = new DataTable();

            try
            {
                GenericDBManipulation.DataFetcher oPGDataFetcher = new GenericDBManipulation.DataFetcher(strPGConnection);

                strQuery = "Exec stp_GetPGPrioritySettings '" + EscapeSql(strUserId) + "', '" + EscapeSql(strFlag) + "', '" + EscapeSql(strGroupId) + "'";

                try
                {
                    dtResult = oPGDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                }
                finally
                {
                    if (oPGDataFetcher != null && oPGDataFetcher.IsConnected)
                    {
                        oPGDataFetcher.CloseConnection();
                    }
                }
                return dtResult;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "PGPrioritySettings", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return dtResult;
            }
        }

        /// <summary>
        /// Fetches a unique id from PG by calling stp_GetUniqueID with the argument '12'.
        /// </summary>
        public string UniqueRefrenceNo(string strPGConnection)
        {
            try
            {
                GenericDBManipulation.DataFetcher oPGDataFetcher = new GenericDBManipulation.DataFetcher(strPGConnection);
                strQuery = "Exec stp_GetUniqueID '12' ";
                object objResult = "";
                try
                {
                    // Makes at most two attempts, with cntr counting 2 then 1. An attempt succeeds
                    // when the return code is 0 and the scalar is non-empty, and each failed
                    // attempt logs strErrMsg.
                    for (int cntr = 2; cntr > 0; cntr--)
                    {
                        objResult = oPGDataFetcher.ExecuteScalar(strQuery, out intRetVal, out strErrMsg);
                        if (intRetVal == 0 && Convert.ToString(objResult) != string.Empty)
                        {
                            break;
                        }
                        else
                        {
                            FT.GenericBL.ErrorLog.WriteLog("RMSComp", "UniqueRefrenceNo - log enabled 001-00-556874", strErrMsg);
                        }
                    }
                }
                finally
                {
                    // Both attempts share one fetcher, and the finally closes it even if
                    // ExecuteScalar throws.
                    if (oPGDataFetcher != null && oPGDataFetcher.IsConnected)
                    {
                        oPGDataFetcher.CloseConnection();
                    }
                }
                // If both attempts fail, this returns whatever the second attempt produced, which
                // may be empty. Convert.ToString turns a null scalar into an empty string. An
                // exception returns "".
                return Convert.ToString(objResult);
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("RMSComp", "UniqueRefrenceNo - log enabled 001-00-556874", strErrMsg);
                ErrorLog.WriteLog("RMSComp", "UniqueRefrenceNo", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return "";
            }
        }

        /// <summary>
        /// Reads user details for one user id from the WA database. Errors are logged and the
        /// returned table is left empty.
        /// </summary>
        public DataTable UserDetails(string strWAConnection, string strUserId)
        {
            DataTable dtResult = new DataTable();
            try
            {
                GenericDBManipulation.DataFetcher oWaDataFetcher = new GenericDBManipulation.DataFetcher(strWAConnection);
                strQuery = "Exec stp_GetUserDetails '" + EscapeSql(strUserId) + "'";
                try
                {
                    dtResult = oWaDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                }
                finally
                {
                    if (oWaDataFetcher != null && oWaDataFetcher.IsConnected)
                    {
                        oWaDataFetcher.CloseConnection();
                    }
                }
                return dtResult;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "UserDetails", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return dtResult;
            }
        }

        /// <summary>
        /// Same as the previous overload, with the group id passed as a second procedure argument.
        /// </summary>
        public DataTable UserDetails(string strWAConnection, string strUserId, string strGroupId)
        {
            DataTable dtResult = new DataTable();
            try
            {
                GenericDBManipulation.DataFetcher oWaDataFetcher = new GenericDBManipulation.DataFetcher(strWAConnection);
                strQuery = "Exec stp_GetUserDetails '" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "'";
                try
                {
                    dtResult = oWaDataFetcher.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                }
                finally
                {
                    if (oWaDataFetcher != null && oWaDataFetcher.IsConnected)
                    {
                        oWaDataFetcher.CloseConnection();
                    }
                }
                return dtResult;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "UserDetails", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return dtResult;
            }
        }

        /// <summary>
        /// Ignores its argument and always returns the same fixed version string. FundAllocation
        /// and AutoFundAllocation pass that string to stp_GetMappedPeriodicity and to
        /// SendDataToODINManager.
        /// </summary>
        private string GetManagerVersion(string strODINConnection)
        {
            return "10.0.0.5";
        }

        /// <summary>
        /// To get all carded, IPO and MFIPO products provided to the user.
        /// </summary>
        private long GetAllExchangeCombinedPeriodicity(string strManagerVersion, string strPGConnection)
        {
            string strQuery;
            object objResult;
            string strError = "";
            int nReturnValue = 0;
            // The result stays 4095 when the query or the conversion throws. With a zero return
            // code and a null scalar it becomes 0, because Convert.ToInt64 maps null to 0.
            long nProductPeriodicity = 4095;
            try
            {
                GenericDBManipulation.DataFetcher dataFetcher = new GenericDBManipulation.DataFetcher(strPGConnection);

                strQuery = "Exec stp_GetAllExchangeCombinedPeriodicity '" + EscapeSql(strManagerVersion) + "'";

                objResult = dataFetcher.ExecuteScalar(strQuery, out nReturnValue, out strError);
                nProductPeriodicity = Convert.ToInt64(objResult);

                // A nonzero return code resets the value to 4095, even if a number came back.
                if (nReturnValue != 0)
                {
                    FT.GenericBL.ErrorLog.WriteLog("RMSComp", "GetAllExchangeCombinedPeriodicity", strError);
                    nProductPeriodicity = 4095;
                }
                dataFetcher.CloseConnection();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "GetAllExchangeCombinedPeriodicity", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
            }
            return nProductPeriodicity;
        }
        /// <summary>
        /// To Transfer funds from user Wallet to Gateway Wallet
        /// </summary>
        /// <returns>Returns Fund Allocation failed or successful in sP</returns>
        public string FundAllocation(string strTxnRefNo, string strManagerIp, string strOdinConnection, string strPGConnection, string strWAConnection, string strUserId, string strGroupId, string strFromProductCode, string strToProductCode, double dblAmount, string strFlag, bool bOdinUser, bool bXPlazaEnabled)
        {
            // Records a fund transfer request. For source products other than 7 and 8 it inserts
            // one withdrawal request and commits, then sends a clsAllocationRequest to
            // SendDataToODINManager for every periodicity mapped to the source product. For 7 and
            // 8 it inserts the withdrawal and allocation requests in one transaction per database.
            // It returns "Y" once the PG transaction has committed, even if a later step fails,
            // and "N" otherwise.
            try
            {
                int nRetVal = 0;
                string srRetErr = "";
                string strQuery = "";
                SqlConnection sqlOdinConn = new SqlConnection();
                SqlCommand sqlOdinCmd = new SqlCommand();
                SqlTransaction sqlOdinTran = null;
                string[] sSConnection = null;

                // The Odin transaction exists only for Odin users. Every later Odin step checks
                // the same flag, since sqlOdinTran stays null otherwise.
                if (bOdinUser)
                {
                    sSConnection = GenericDBManipulation.DataFetcher.SharedConnStrModifier(strOdinConnection);
                    // When element 0 of the split connection string is non-empty, the connection
                    // opens with element 1 and then switches to the database named in element 0.
                    // Otherwise the string is used as given.
                    if (sSConnection[0] != "")
                    {
                        sqlOdinConn.ConnectionString = sSConnection[1];
                        sqlOdinConn.Open();
                        sqlOdinConn.ChangeDatabase(sSConnection[0]);
                    }
                    else
                    {
                        sqlOdinConn.ConnectionString = strOdinConnection;
                        sqlOdinConn.Open();
                    }
                    sqlOdinTran = sqlOdinConn.BeginTransaction();
                    sqlOdinCmd.Connection = sqlOdinConn;
                    sqlOdinCmd.CommandTimeout = 0;
                    sqlOdinCmd.Transaction = sqlOdinTran;
                }

                SqlConnection sqlPGConn = new SqlConnection();
                SqlCommand sqlPGCmd = new SqlCommand();

                // The PG connection is set up the same way as the Odin one and always gets its own
                // transaction.
                sSConnection = GenericDBManipulation.DataFetcher.SharedConnStrModifier(strPGConnection);
                if (sSConnection[0] != "")
                {
                    sqlPGConn.ConnectionString = sSConnection[1];
                    sqlPGConn.Open();
                    sqlPGConn.ChangeDatabase(sSConnection[0]);
                }
                else
                {
                    sqlPGConn.ConnectionString = strPGConnection;
                    sqlPGConn.Open();
                }
                SqlTransaction sqlPGTran = sqlPGConn.BeginTransaction();
                sqlPGCmd.Connection = sqlPGConn;
                sqlPGCmd.CommandTimeout = 0;
                sqlPGCmd.Transaction = sqlPGTran;

                // dblAmount here is the parameter, not the field. For example, 12.5 becomes 1250,
                // and this scaled value is what every query and request below carries.
                dblAmount = dblAmount * 100;

                try
                {
                    // Product codes are compared as strings, so only the exact texts "7" and "8"
                    // reach the else branch.
                    if (strFromProductCode != "7" && strFromProductCode != "8")
                    {
                        //Inserting funds to manager wallet
                        strQuery = " Exec stp_GetManagerDealerID '" + EscapeSql(strManagerIp) + "' ";
                        GenericDBManipulation.DataFetcher fetcherWA = new GenericDBManipulation.DataFetcher(strWAConnection);
                        // The manager's dealer id later prefixes GWRmsNo. ToString throws on a
                        // null scalar; the inner catch then returns "N" because nothing has
                        // committed yet.
                        string sMngDealerId = fetcherWA.ExecuteScalar(strQuery, out nRetVal, out srRetErr).ToString();
                        fetcherWA.CloseConnection();
                        // Non-numeric product codes throw here, before any write, and the call
                        // ends in "N".
                        int nFromProductCode = Convert.ToInt32(strFromProductCode);
                        int nToProductCode = Convert.ToInt32(strToProductCode);

                        //sign on to manager odinO and then send request to place in oms
                        GenericDBManipulation.DataFetcher fetcherPG;
                        string version = GetManagerVersion(strOdinConnection);
                        fetcherPG = new GenericDBManipulation.DataFetcher(strPGConnection);
                        strQuery = " Exec stp_GetMappedPeriodicity '" + strFromProductCode + "',  '" + version + "'";
                        DataSet dsGetMapperdPeriodicity  = fetcherPG.ExecuteDataSet(strQuery, out nRetVal, out srRetErr);
                        fetcherPG.CloseConnection();
                        // When no periodicity is mapped, the call aborts before any write, so
                        // nothing is committed and the result is "N".
                        if (dsGetMapperdPeriodicity == null || dsGetMapperdPeriodicity.Tables[0].Rows.Count == 0)
                        {
                            throw new Exception("No periodicity is mapped to product " + strFromProductCode + ". " + srRetErr);
                        }

                        if(dsGetMapperdPeriodicity != null)
                        {
                            for (int i = 0; i < dsGetMapperdPeriodicity.Tables[0].Rows.Count; i++)
                            {
                                OMSFundAllocation = new clsAllocationRequest();
                                OMSFundAllocation.DealerId = strUserId;
                                OMSFundAllocation.GroupId = strGroupId;
                                // ClientRmsNo uses the trimmed reference, while GWRmsNo joins the
                                // dealer id and the untrimmed reference. For example, dealer D1
                                // and reference R9 give D1_R9.
                                OMSFundAllocation.ClientRmsNo = strTxnRefNo.Trim();
                                OMSFundAllocation.GWRmsNo = sMngDealerId + "_" + strTxnRefNo;
                                // Every request carries the full scaled amount, the same for each
                                // periodicity.
                                OMSFundAllocation.Amount = dblAmount;
                                OMSFundAllocation.UtilizedAmount = 0.0;
                                OMSFundAllocation.ManagerId = strManagerIp.Trim();
                                OMSFundAllocation.DealerCode = "";
                                OMSFundAllocation.ErrMessage = "";
                                OMSFundAllocation.XPlazaEnabled = bXPlazaEnabled;
                                OMSFundAllocation.Periodicity = Convert.ToInt64(dsGetMapperdPeriodicity.Tables[0].Rows[i]["nPGPeriodicityId"]);
                                // The database write happens once, on the first periodicity, and
                                // both transactions commit there. Later iterations only send
                                // requests.
                                if (i == 0)
                                {
                                    strQuery = "Exec stp_PGInsertFundWithdrawalRequest " + (nFromProductCode) + ", " + (nToProductCode) + ", ";
                                    strQuery = strQuery + "'" + EscapeSql(strUserId) + "', " + (dblAmount) + ", '" + EscapeSql(strTxnRefNo) + "', ";
                                    strQuery = strQuery + "'" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "'";
                                    //stp_PGInsertFundWithdrawalRequest
                                    sqlPGCmd.CommandText = strQuery;
                                    // The same query text runs on PG and, for Odin users, on Odin,
                                    // so both databases receive the same withdrawal row. Odin
                                    // commits before PG.
                                    sqlPGCmd.ExecuteNonQuery();
                                    if (bOdinUser)
                                    {
                                        sqlOdinCmd.CommandText = strQuery;
                                        sqlOdinCmd.ExecuteNonQuery();
                                        sqlOdinTran.Commit();
                                    }
                                    sqlPGTran.Commit();
                                }

                                // This runs for every mapped periodicity after the commit. If it
                                // throws, the catch finds PG already committed and the method
                                // still returns "Y".
                                OMSFundAllocation.SendDataToODINManager(version);
                            }
                        }
                    }
                    else
                    {
                        //Inserting user request for withdraw funds
                        int nToProductCode = Convert.ToInt32(strToProductCode);
                        // Products 7 and 8 skip the manager and periodicity steps. All writes here
                        // share one transaction per database and commit together at the end.
                        strQuery = "Exec stp_PGInsertFundWithdrawalRequest " + (strFromProductCode) + ", " + (nToProductCode) + ", ";
                        strQuery = strQuery + "'" + EscapeSql(strUserId) + "', " + (dblAmount) + ", '" + EscapeSql(strTxnRefNo) + "', ";
                        strQuery = strQuery + "'" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "'";

                        sqlPGCmd.CommandType = CommandType.Text;
                        sqlPGCmd.CommandText = strQuery;
                        sqlPGCmd.ExecuteNonQuery();
                        if (bOdinUser)
                        {
                            sqlOdinCmd.CommandText = strQuery;
                            sqlOdinCmd.ExecuteNonQuery();
                        }
                        //Move user to another Gateway/balance transfer
                        if (strFromProductCode != strToProductCode)
                        {
                            // For a transfer between different products, the destination first
                            // gets a positive allocation. The amount is then negated so that the
                            // source entry below is a debit: moving 10 from 7 to 8 gives +1000 for
                            // 8 and -1000 for 7. When both codes match, only the source entry is
                            // written, with +1000.
                            strQuery = "Exec stp_PGInsertFundAllocationRequest '" + EscapeSql(strToProductCode) + "', '" + EscapeSql(strUserId.Trim()) + "', ";
                            strQuery = strQuery + "'" + dblAmount + "', '" + EscapeSql(strTxnRefNo) + "', '" + EscapeSql(strFlag) + "', ";
                            strQuery = strQuery + "'" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "'";
                            sqlPGCmd.CommandText = strQuery;
                            sqlPGCmd.ExecuteNonQuery();
                            if (bOdinUser)
                            {
                                sqlOdinCmd.CommandText = strQuery;
                                sqlOdinCmd.ExecuteNonQuery();
                            }
                            dblAmount = (-1) * dblAmount;
                        }

                        // Either branch writes the source product's allocation entry with the
                        // amount signed as above.
                        if (strFlag == "AA")
                        {
                            strQuery = "Exec stp_PGInsertFundAllocationRequest '" + strFromProductCode + "', '" + EscapeSql(strUserId.Trim()) + "', ";
                            strQuery = strQuery + "'" + dblAmount + "', '" + EscapeSql(strTxnRefNo) + "', '" + EscapeSql(strFlag) + "', ";
                            strQuery = strQuery + "'" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "'";
                        }
                        else
                        {
                            //Insert transaction requests to PG_t_FundAllocationRequest table
                            strQuery = "Exec stp_PGInsertFundAllocationRequest '" + strFromProductCode + "', '" + EscapeSql(strUserId.Trim()) + "', ";
                            strQuery = strQuery + "'" + dblAmount + "', '" + EscapeSql(strTxnRefNo) + "', '" + EscapeSql(strFlag) + "', ";
                            strQuery = strQuery + "'" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "'";
                        }
                        sqlPGCmd.CommandText = strQuery;
                        sqlPGCmd.ExecuteNonQuery();
                        if (bOdinUser)
                        {
                            sqlOdinCmd.CommandText = strQuery;
                            sqlOdinCmd.ExecuteNonQuery();
                            // The commit order matches the first branch: Odin first, then PG.
                            sqlOdinTran.Commit();
                        }
                        sqlPGTran.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Once committed, the request stays, and the caller learns the outcome from CheckResponse.
                    bool bCommitted = sqlPGTran.Connection == null;
                    // SqlTransaction.Connection becomes null after Commit or Rollback. That is how
                    // both checks tell a finished transaction from a pending one, and only pending
                    // ones are rolled back, since rolling back a finished transaction throws.
                    if (bOdinUser && sqlOdinTran.Connection != null) { sqlOdinTran.Rollback(); }
                    if (!bCommitted) { sqlPGTran.Rollback(); }
                    ErrorLog.WriteLog("RMSComp", "FundAllocation", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                    return bCommitted ? "Y" : "N";
                }
                finally
                {
                    // Runs after both the normal path and the inner catch's return to release
                    // commands and connections. The Odin objects are touched only for Odin users.
                    if (bOdinUser)
                    {
                        if (sqlOdinCmd != null)
                        {
                            sqlOdinCmd.Dispose();
                        }
                        if (sqlOdinConn.State != ConnectionState.Closed)
                        {
                            sqlOdinConn.Close();
                        }
                        if (sqlOdinConn != null)
                        {
                            sqlOdinConn.Dispose();
                        }
                    }

                    if (sqlPGCmd != null)
                    {
                        sqlPGCmd.Dispose();
                    }
                    if (sqlPGConn.State != ConnectionState.Closed)
                    {
                        sqlPGConn.Close();
                    }
                    if (sqlPGConn != null)
                    {
                        sqlPGConn.Dispose();
                    }
                }
                // Reached only when the inner try finished without an exception.
                return "Y";
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, such as opening a connection, splitting
                // a connection string or starting a transaction, and reports "N".
                ErrorLog.WriteLog("RMSComp", "FundAllocation", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return "N";
            }
        }
        /// <summary>
        /// To Transfer funds from Gateway Wallet to user Wallet 
        /// </summary>
        public string AutoFundAllocation(string strTxnRefNo, string strManagerIp, string strOdinConnection, string strPGConnection, string strWAConnection, string strUserId, string strGroupId, string strFromProductCode, string strToProductCode, double dblAmount, string strFlag, bool bOdinUser, bool bXPlazaEnabled)
        {
            // Uses FundAllocation's rules for connections, transactions, scaling by 100 and return
            // values, but records the opposite direction. For products other than 7 and 8, the
            // manager requests carry the negated amount, and the withdrawal call gets extra
            // arguments including the Odin flag and the manager version. For 7 and 8 it writes a
            // withdrawal request and then stp_PGMoveFunds with 'FA' in the same transactions.
            try
            {
                int nRetVal = 0;
                string srRetErr = "";
                string strQuery = "";

                SqlConnection sqlOdinConn = new SqlConnection();
                SqlCommand sqlOdinCmd = new SqlCommand();
                SqlTransaction sqlOdinTran = null;
                string[] sSConnection = null;

                if (bOdinUser)
                {
                    sSConnection = GenericDBManipulation.DataFetcher.SharedConnStrModifier(strOdinConnection);
                    if (sSConnection[0] != "")
                    {
                        sqlOdinConn.ConnectionString = sSConnection[1];
                        sqlOdinConn.Open();
                        sqlOdinConn.ChangeDatabase(sSConnection[0]);
                    }
                    else
                    {
                        sqlOdinConn.ConnectionString = strOdinConnection;
                        sqlOdinConn.Open();
                    }
                    sqlOdinTran = sqlOdinConn.BeginTransaction();
                    sqlOdinCmd.Connection = sqlOdinConn;
                    sqlOdinCmd.CommandTimeout = 0;
                    sqlOdinCmd.Transaction = sqlOdinTran;
                }

                SqlConnection sqlPGConn = new SqlConnection();
                SqlCommand sqlPGCmd = new SqlCommand();

                sSConnection = GenericDBManipulation.DataFetcher.SharedConnStrModifier(strPGConnection);
                if (sSConnection[0] != "")
                {
                    sqlPGConn.ConnectionString = sSConnection[1];
                    sqlPGConn.Open();
                    sqlPGConn.ChangeDatabase(sSConnection[0]);
                }
                else
                {
                    sqlPGConn.ConnectionString = strPGConnection;
                    sqlPGConn.Open();
                }
                SqlTransaction sqlPGTran = sqlPGConn.BeginTransaction();
                sqlPGCmd.Connection = sqlPGConn;
                sqlPGCmd.CommandTimeout = 0;
                sqlPGCmd.Transaction = sqlPGTran;

                dblAmount = dblAmount * 100;

                try
                {
                    if (strFromProductCode != "7" && strFromProductCode != "8")
                    {
                        //Inserting funds to manager wallet
                        strQuery = " Exec stp_GetManagerDealerID '" + EscapeSql(strManagerIp) + "' ";
                        GenericDBManipulation.DataFetcher fetcherWA = new GenericDBManipulation.DataFetcher(strWAConnection);
                        string sMngDealerId = fetcherWA.ExecuteScalar(strQuery, out nRetVal, out srRetErr).ToString();
                        fetcherWA.CloseConnection();
                        int nFromProductCode = Convert.ToInt32(strFromProductCode);
                        int nToProductCode = Convert.ToInt32(strToProductCode);
                        // Negated scaled amount for the manager requests: 10 becomes 1000 and then
                        // -1000, while the withdrawal query keeps the positive 1000.
                        double dblManagerAmount = (-1) * dblAmount;

                        //sign on to manager odinO and then send request to place in oms
                        GenericDBManipulation.DataFetcher fetcherPG;
                        string version = GetManagerVersion(strOdinConnection);
                        fetcherPG = new GenericDBManipulation.DataFetcher(strPGConnection);
                        strQuery = " Exec stp_GetMappedPeriodicity '" + strFromProductCode + "',  '" + version + "'";
                        DataSet dsGetMapperdPeriodicity = fetcherPG.ExecuteDataSet(strQuery, out nRetVal, out srRetErr);
                        fetcherPG.CloseConnection();
                        if (dsGetMapperdPeriodicity == null || dsGetMapperdPeriodicity.Tables[0].Rows.Count == 0)
                        {
                            throw new Exception("No periodicity is mapped to product " + strFromProductCode + ". " + srRetErr);
                        }

                        if (dsGetMapperdPeriodicity != null)
                        {
                            for (int i = 0; i < dsGetMapperdPeriodicity.Tables[0].Rows.Count; i++)
                            {
                                OMSFundAllocation = new clsAllocationRequest();
                                OMSFundAllocation.DealerId = strUserId;
                                OMSFundAllocation.GroupId = strGroupId;
                                OMSFundAllocation.ClientRmsNo = strTxnRefNo.Trim();
                                OMSFundAllocation.GWRmsNo = sMngDealerId + "_" + strTxnRefNo;
                                OMSFundAllocation.Amount = dblManagerAmount;
                                OMSFundAllocation.UtilizedAmount = 0.0;
                                OMSFundAllocation.ManagerId = strManagerIp.Trim();
                                OMSFundAllocation.DealerCode = "";
                                OMSFundAllocation.ErrMessage = "";
                                OMSFundAllocation.XPlazaEnabled = bXPlazaEnabled;
                                OMSFundAllocation.Periodicity = Convert.ToInt64(dsGetMapperdPeriodicity.Tables[0].Rows[i]["nPGPeriodicityId"]);
                                if (i == 0)
                                {
                                    strQuery = "Exec stp_PGInsertFundWithdrawalRequest " + (nFromProductCode) + ", " + (nToProductCode) + ", ";
                                    strQuery = strQuery + "'" + EscapeSql(strUserId) + "', " + (dblAmount) + ", '" + EscapeSql(strTxnRefNo) + "', ";
                                    // This withdrawal call appends 'AA', the source code and 1,
                                    // then 1 or 0 from bOdinUser, then 0 and the version string. A
                                    // non-Odin user therefore ends with ..., 1, 0, 0, followed by
                                    // the version.
                                    strQuery = strQuery + "'" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "', 'AA', '" + nFromProductCode + "', 1";
                                    //stp_PGInsertFundWithdrawalRequest
                                    if (bOdinUser)
                                    {
                                        strQuery = strQuery + ", 1";
                                    }
                                    else
                                    {
                                        strQuery = strQuery + ", 0";
                                    }
                                    strQuery = strQuery + ", 0, '" + version + "'";
                                    sqlPGCmd.CommandText = strQuery;
                                    sqlPGCmd.ExecuteNonQuery();
                                    if (bOdinUser)
                                    {
                                        sqlOdinCmd.CommandText = strQuery;
                                        sqlOdinCmd.ExecuteNonQuery();
                                        sqlOdinTran.Commit();
                                    }
                                    sqlPGTran.Commit();
                                }

                                // Each send is logged and followed by a five-second pause. With n
                                // mapped periodicities the call is held for at least 5n seconds;
                                // three take 15 seconds or more.
                                OMSFundAllocation.SendDataToODINManager(version);
                                FT.GenericBL.ErrorLog.WriteLog("RMSComp", "FundAllocation", "OMSFundAllocation.SendDataToODINManager");
                                Thread.Sleep(5000);
                            }
                        }
                    }
                    else
                    {
                        //Inserting funds to user wallet
                        int nToProductCode = Convert.ToInt32(strToProductCode);
                        // The 7 and 8 path passes the same extra arguments as above but stops
                        // after the trailing 0, without the version.
                        strQuery = "Exec stp_PGInsertFundWithdrawalRequest " + (strFromProductCode) + ", " + (nToProductCode) + ", ";
                        strQuery = strQuery + "'" + EscapeSql(strUserId) + "', " + (dblAmount) + ", '" + EscapeSql(strTxnRefNo) + "', ";
                        strQuery = strQuery + "'" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "', 'AA', '" + strFromProductCode + "', 1";
                        if (bOdinUser)
                        {
                            strQuery = strQuery + ", 1";
                        }
                        else
                        {
                            strQuery = strQuery + ", 0";
                        }
                        strQuery = strQuery + ", 0";
                        //stp_PGInsertFundWithdrawalRequest
                        sqlPGCmd.CommandType = CommandType.Text;
                        sqlPGCmd.CommandText = strQuery;
                        sqlPGCmd.ExecuteNonQuery();
                        if (bOdinUser)
                        {
                            sqlOdinCmd.CommandText = strQuery;
                            sqlOdinCmd.ExecuteNonQuery();
                        }
                        // The move uses the same positive amount and codes with the 'FA' marker,
                        // and runs in the same transactions, so the withdrawal row and the move
                        // commit or roll back together within each database.
                        strQuery = "Exec stp_PGMoveFunds " + (strFromProductCode) + ", " + (nToProductCode) + ", ";
                        strQuery = strQuery + "'" + EscapeSql(strUserId) + "', " + (dblAmount) + ", '" + EscapeSql(strTxnRefNo) + "', ";
                        strQuery = strQuery + "'FA', '" + EscapeSql(strUserId) + "', '" + EscapeSql(strGroupId) + "'";

                        //stp_PGMoveFunds
                        sqlPGCmd.CommandText = strQuery;
                        sqlPGCmd.ExecuteNonQuery();
                        if (bOdinUser)
                        {
                            sqlOdinCmd.CommandText = strQuery;
                            sqlOdinCmd.ExecuteNonQuery();
                            sqlOdinTran.Commit();
                        }
                        sqlPGTran.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Once committed, the request stays, and the caller learns the outcome from CheckResponse.
                    bool bCommitted = sqlPGTran.Connection == null;
                    // Commit detection works as in FundAllocation: a transaction whose Connection
                    // is null has finished and is not rolled back.
                    if (bOdinUser && sqlOdinTran.Connection != null) { sqlOdinTran.Rollback(); }
                    if (!bCommitted) { sqlPGTran.Rollback(); }
                    ErrorLog.WriteLog("RMSComp", "FundAllocation", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                    return bCommitted ? "Y" : "N";
                }
                finally
                {
                    if (bOdinUser)
                    {
                        if (sqlOdinCmd != null)
                        {
                            sqlOdinCmd.Dispose();
                        }
                        if (sqlOdinConn.State != ConnectionState.Closed)
                        {
                            sqlOdinConn.Close();
                        }
                        if (sqlOdinConn != null)
                        {
                            sqlOdinConn.Dispose();
                        }
                    }
                    if (sqlPGCmd != null)
                    {
                        sqlPGCmd.Dispose();
                    }
                    if (sqlPGConn.State != ConnectionState.Closed)
                    {
                        sqlPGConn.Close();
                    }
                    if (sqlPGConn != null)
                    {
                        sqlPGConn.Dispose();
                    }
                }
                return "Y";
            }
            catch (Exception ex)
            {
                // Setup failures before the inner try end here with "N".
                ErrorLog.WriteLog("RMSComp", "FundAllocation", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return "N";
            }
        }
        /// <summary>
        /// To Check the results of Allocation sent to sP
        /// </summary>
        public string CheckResponse(string sTranReqID, string strOdinConnection, string strPGConnection)
        {
            // Polls the Odin database for the outcome of request sTranReqID. Each pass sleeps 500
            // ms and runs stp_GetPGTransactionId. A scalar of "1" gives "Y" and stops, any other
            // value gives "N" and tries again, and a nonzero return code gives "E" and stops.
            try
            {
                // The pass count comes from configuration, and 10 passes wait at least 5 seconds
                // before giving up. A missing setting makes Trim throw and a non-numeric one makes
                // Convert throw; both cases return "N".
                int nFALoops = Convert.ToInt32(ConfigParams.PG_FALOOPS_COUNTER.Trim());
                string strResult = string.Empty;
                int nLoops = 0;
                GenericDBManipulation.DataFetcher fetcher = new GenericDBManipulation.DataFetcher(strOdinConnection);

                // With a count of zero or less the loop never runs, strResult stays empty, no
                // error is recorded and "" is returned.
                for (; nLoops < nFALoops; nLoops++)
                {
                    string strQuery = "";
                    int nRetVal = 0;
                    string srRetErr = "";

                    System.Threading.Thread.Sleep(500);
                    strQuery = "Exec stp_GetPGTransactionId  '" + EscapeSql(sTranReqID.Trim()) + "' ";
                    object oResult = fetcher.ExecuteScalar(strQuery, out nRetVal, out srRetErr);
                    // The same fetcher is closed after every query and used again on the next
                    // pass.
                    fetcher.CloseConnection();
                    if (nRetVal == 0)
                    {
                        // A null scalar with a zero return code throws on ToString, and the outer
                        // catch returns "N".
                        if (oResult.ToString().Trim() == "1")
                        {
                            strResult = "Y";
                            break;
                        }
                        else
                        {
                            strResult = "N";
                        }
                    }
                    else
                    {
                        strResult = "E";
                        break;
                    }
                }

                //Proceed for inserting error in the logs only if the attempt to check failed...
                try
                {
                    // Only an "N" left after every pass records an error entry in PG; "Y", "E" and
                    // "" do not. Failures here are logged and leave the returned result unchanged.
                    if (strResult.Trim() == "N")
                    {
                        int nRetVal = 0;
                        string strPGErrQuery = string.Empty;
                        string strError = string.Empty;

                        strPGErrQuery = "Exec stp_InsertPGOMSError '" + EscapeSql(sTranReqID.Trim()) + "' ";
                        GenericDBManipulation.DataFetcher fetcherPG = new GenericDBManipulation.DataFetcher(strPGConnection);
                        fetcherPG.ExecuteQuery(strPGErrQuery, out nRetVal, out strError);
                        fetcherPG.CloseConnection();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteLog("RMSComp", "CheckResponse", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                }
                return strResult;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("RMSComp", "CheckResponse", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return "N";
            }
        }
    }
}
