/*
 * Builds payment-gateway fund-allocation packets, sends them, and runs the stored procedures
 * around them. A caller fills the properties, then SendDataToOdinManager packs them with
 * GenerateBytes into a fixed-layout byte array chosen by manager version and writes it to the MSMQ
 * path taken from the UserInfo. The other public methods each open a DataFetcher on a connection
 * string they are given and run one stored procedure built as an Exec string, with quotes doubled
 * by EscapeSql. They map failures to sentinel values such as -1, "-1", "" or "N". The fields
 * strQuery, intRetVal and strErrMsg are shared scratch state that every such call overwrites.
 */
using System;
using System.Text;
using System.Data;
using MSMQHandler;
using GenericDBManipulation;
using System.Threading;
using FT.GenericBL;

namespace RMSComp
{
    public class clsPGFundAllocation
    {
        private string strDealerId;
        private string strGroupId;
        private double dblAmount;
        private double dblUtilizedAmount;
        private Int64 intPeriodicity;
        private string strManagerId;
        private string strClientRmsNo;
        private string strGWRmsNo;
        private string strDealercode;
        private string strErrMessage;
        /// <summary>
        /// Passed to CommonMethods.SetUserInfo. When false, the UserInfo is built with an empty
        /// group id instead of strGroupId.
        /// </summary>
        private bool bXPlazaEnabled = false;
        
        /// <summary>
        /// Read from configuration when the object is created. GenerateBytes converts it with
        /// Convert.ToInt32, so it must hold a decimal integer string or packing throws.
        /// </summary>
        private string strAllocationMssgCode = ConfigParams.PG_FUNDALLOC_MSGCODE;
        /// <summary>
        /// intRetVal, strQuery and strErrMsg hold the return code, query text and error message of
        /// the most recent stored-procedure call made by any method of this instance.
        /// </summary>
        private int intRetVal;
        private string strQuery = "";
        private string strErrMsg = "";

        #region "Properties"

        public string ManagerId
        {
            get { return strManagerId; }
            set { strManagerId = value; }
        }

        public string DealerId
        {
            get { return strDealerId; }
            set { strDealerId = value; }
        }

        public string GroupId
        {
            get { return strGroupId; }
            set { strGroupId = value; }
        }

        public string DealerCode
        {
            get { return strDealercode; }
            set { strDealercode = value; }
        }

        public string ErrMessage
        {
            get { return strErrMessage; }
            set { strErrMessage = value; }
        }

        /// <summary>
        /// Packed as 2, 4 or 8 bytes depending on the manager version; see GenerateBytes.
        /// </summary>
        public Int64 Periodicity
        {
            get { return intPeriodicity; }
            set { intPeriodicity = value; }
        }

        public double Amount
        {
            get { return dblAmount; }
            set { dblAmount = value; }
        }

        public double UtilizedAmount
        {
            get { return dblUtilizedAmount; }
            set { dblUtilizedAmount = value; }
        }

        public string ClientRmsNo
        {
            get { return strClientRmsNo; }
            set { strClientRmsNo = value; }
        }

        public string GWRmsNo
        {
            get { return strGWRmsNo; }
            set { strGWRmsNo = value; }
        }
        public bool XPlazaEnabled
        {
            get { return bXPlazaEnabled; }
            set { bXPlazaEnabled = value; }
        }

        #endregion
        /// <summary>
        /// This function forms the message as per the protocol
        /// </summary>
        /// <returns>Byte array containing the Message</returns>
        private byte[] GenerateBytes()
        {
            byte[] Buffer = null;

            //Generating the Time difference in seconds
            TimeSpan ts = DateTime.Now.Subtract(new DateTime(1980, 1, 1));
            // Whole seconds elapsed since the fixed epoch above, in local time; the cast truncates
            // the fractional part.
            Int64 seconds = (Int64)ts.TotalSeconds;

            // These encodings are recomputed inside every branch below. Encoding.ASCII.GetBytes
            // throws ArgumentNullException for a null string, so every string property, ErrMessage
            // included, must be set before sending. Non-ASCII characters become '?'.
            byte[] managerIdBytes = Encoding.ASCII.GetBytes(strManagerId);
            // BitConverter writes numbers in the machine's byte order.
            byte[] timebytes = BitConverter.GetBytes(seconds); // 8 bytes
            byte[] msgCodeBytes = BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
            byte[] dealerIdBytes = Encoding.ASCII.GetBytes(strDealerId); // DLR_ID_SIZE = 16
            byte[] groupIdBytes = Encoding.ASCII.GetBytes(strGroupId); // REQ_GROUP_ID = 16
            byte[] pbytesdlrcode = Encoding.ASCII.GetBytes(strDealercode);
            byte[] AmountBytes = BitConverter.GetBytes(dblAmount);
            byte[] UtilizedAmountBytes = BitConverter.GetBytes(dblUtilizedAmount);
            byte[] messagebytes = Encoding.ASCII.GetBytes(strErrMessage);
            // Selects which of the four packet layouts below is built.
            string strVersion = GetManagerVersion(strManagerId);

            if (strVersion == "9.1.0.5")
            {
                managerIdBytes = Encoding.ASCII.GetBytes(ManagerId);
                timebytes = BitConverter.GetBytes(seconds);
                msgCodeBytes = BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
                dealerIdBytes = Encoding.ASCII.GetBytes(DealerId);
                groupIdBytes = Encoding.ASCII.GetBytes(GroupId);
                pbytesdlrcode = Encoding.ASCII.GetBytes(DealerCode);
                // Convert.ToInt16 throws OverflowException when Periodicity is outside
                // -32768..32767. This layout gives periodicity 2 bytes at 112-113.
                byte[] periodicityBytes = BitConverter.GetBytes(Convert.ToInt16(Periodicity));
                byte[] clientRmsNoBytes = Encoding.ASCII.GetBytes(ClientRmsNo);
                byte[] gwRmsNoBytes = Encoding.ASCII.GetBytes(GWRmsNo);
                AmountBytes = BitConverter.GetBytes(Amount);
                UtilizedAmountBytes = BitConverter.GetBytes(UtilizedAmount);
                messagebytes = Encoding.ASCII.GetBytes(strErrMessage);

                // 439 = 182 + 257: header fields up to byte 181, then 257 bytes for the message.
                Buffer = new byte[439];

                // Values are copied at their encoded length, so each must fit in the gap before
                // the next offset. For example, the dealer id gets 16 bytes (74 to 89) and the
                // dealer code 6 bytes (106 to 111).
                Array.Copy(managerIdBytes, 0, Buffer, 0, managerIdBytes.Length);
                Array.Copy(timebytes, 0, Buffer, 50, timebytes.Length);
                Array.Copy(msgCodeBytes, 0, Buffer, 57, msgCodeBytes.Length);
                Array.Copy(dealerIdBytes, 0, Buffer, 74, dealerIdBytes.Length);
                Array.Copy(groupIdBytes, 0, Buffer, 90, groupIdBytes.Length);
                Array.Copy(pbytesdlrcode, 0, Buffer, 106, pbytesdlrcode.Length);
                Array.Copy(periodicityBytes, 0, Buffer, 112, periodicityBytes.Length);
                Array.Copy(clientRmsNoBytes, 0, Buffer, 114, clientRmsNoBytes.Length);
                Array.Copy(gwRmsNoBytes, 0, Buffer, 140, gwRmsNoBytes.Length);
                // Amounts are 8-byte doubles, at 166-173 and 174-181.
                Array.Copy(AmountBytes, 0, Buffer, 166, AmountBytes.Length);
                Array.Copy(UtilizedAmountBytes, 0, Buffer, 174, UtilizedAmountBytes.Length);
                // A message longer than 257 bytes reaches past the buffer end, and Array.Copy
                // throws ArgumentException. SendDataToOdinManager turns that into a false result.
                Array.Copy(messagebytes, 0, Buffer, 182, messagebytes.Length);

            }
            else if (strVersion == "9.1.0.5++" || strVersion == "10.0.0.2")
            {
                managerIdBytes = Encoding.ASCII.GetBytes(ManagerId);
                timebytes = BitConverter.GetBytes(seconds);
                msgCodeBytes = BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
                dealerIdBytes = Encoding.ASCII.GetBytes(DealerId);
                groupIdBytes = Encoding.ASCII.GetBytes(GroupId);
                pbytesdlrcode = Encoding.ASCII.GetBytes(DealerCode);
                // A 4-byte periodicity at 114-117 puts the client RMS number at 118, two bytes
                // later than in the default layout.
                byte[] periodicityBytes = BitConverter.GetBytes(Convert.ToInt32(Periodicity));
                byte[] clientRmsNoBytes = Encoding.ASCII.GetBytes(ClientRmsNo);
                byte[] gwRmsNoBytes = Encoding.ASCII.GetBytes(GWRmsNo);
                AmountBytes = BitConverter.GetBytes(Amount);
                UtilizedAmountBytes = BitConverter.GetBytes(UtilizedAmount);
                messagebytes = Encoding.ASCII.GetBytes(strErrMessage);

                // 443 = 186 + 257.
                Buffer = new byte[443];

                Array.Copy(managerIdBytes, 0, Buffer, 0, managerIdBytes.Length);
                Array.Copy(timebytes, 0, Buffer, 50, timebytes.Length);
                Array.Copy(msgCodeBytes, 0, Buffer, 57, msgCodeBytes.Length);
                Array.Copy(dealerIdBytes, 0, Buffer, 76, dealerIdBytes.Length);
                Array.Copy(groupIdBytes, 0, Buffer, 92, groupIdBytes.Length);
                Array.Copy(pbytesdlrcode, 0, Buffer, 108, pbytesdlrcode.Length);
                Array.Copy(periodicityBytes, 0, Buffer, 114, periodicityBytes.Length);
                Array.Copy(clientRmsNoBytes, 0, Buffer, 118, clientRmsNoBytes.Length);
                Array.Copy(gwRmsNoBytes, 0, Buffer, 144, gwRmsNoBytes.Length);
                Array.Copy(AmountBytes, 0, Buffer, 170, AmountBytes.Length);
                Array.Copy(UtilizedAmountBytes, 0, Buffer, 178, UtilizedAmountBytes.Length);
                Array.Copy(messagebytes, 0, Buffer, 186, messagebytes.Length);
            }
            else if (GenericConfigManager.MANAGER_VERSION_10XPLUS_LIST.ContainsKey(strVersion))
            {
                managerIdBytes = Encoding.ASCII.GetBytes(ManagerId);
                timebytes = BitConverter.GetBytes(seconds);
                msgCodeBytes = BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
                dealerIdBytes = Encoding.ASCII.GetBytes(DealerId);
                groupIdBytes = Encoding.ASCII.GetBytes(GroupId);
                pbytesdlrcode = Encoding.ASCII.GetBytes(DealerCode);
                // The Int64 is packed directly, giving 8 bytes at 114-121, so the client RMS
                // number moves to 122.
                byte[] periodicityBytes = BitConverter.GetBytes(Periodicity);
                byte[] clientRmsNoBytes = Encoding.ASCII.GetBytes(ClientRmsNo);
                byte[] gwRmsNoBytes = Encoding.ASCII.GetBytes(GWRmsNo);
                AmountBytes = BitConverter.GetBytes(Amount);
                UtilizedAmountBytes = BitConverter.GetBytes(UtilizedAmount);
                messagebytes = Encoding.ASCII.GetBytes(strErrMessage);

                // 447 = 190 + 257.
                Buffer = new byte[447];

                Array.Copy(managerIdBytes, 0, Buffer, 0, managerIdBytes.Length);
                Array.Copy(timebytes, 0, Buffer, 50, timebytes.Length);
                Array.Copy(msgCodeBytes, 0, Buffer, 57, msgCodeBytes.Length);
                Array.Copy(dealerIdBytes, 0, Buffer, 76, dealerIdBytes.Length);
                Array.Copy(groupIdBytes, 0, Buffer, 92, groupIdBytes.Length);
                Array.Copy(pbytesdlrcode, 0, Buffer, 108, pbytesdlrcode.Length);
                Array.Copy(periodicityBytes, 0, Buffer, 114, periodicityBytes.Length);
                Array.Copy(clientRmsNoBytes, 0, Buffer, 122, clientRmsNoBytes.Length);
                Array.Copy(gwRmsNoBytes, 0, Buffer, 148, gwRmsNoBytes.Length);
                Array.Copy(AmountBytes, 0, Buffer, 174, AmountBytes.Length);
                Array.Copy(UtilizedAmountBytes, 0, Buffer, 182, UtilizedAmountBytes.Length);
                Array.Copy(messagebytes, 0, Buffer, 190, messagebytes.Length);
            }
            else
            {
                managerIdBytes = Encoding.ASCII.GetBytes(ManagerId);
                timebytes = BitConverter.GetBytes(seconds);
                msgCodeBytes = BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
                dealerIdBytes = Encoding.ASCII.GetBytes(DealerId);
                groupIdBytes = Encoding.ASCII.GetBytes(GroupId);
                pbytesdlrcode = Encoding.ASCII.GetBytes(DealerCode);
                // Fallback for any version not matched above: a 4-byte periodicity at 112-115,
                // with the dealer block at 74.
                byte[] periodicityBytes = BitConverter.GetBytes(Convert.ToInt32(Periodicity));
                byte[] clientRmsNoBytes = Encoding.ASCII.GetBytes(ClientRmsNo);
                byte[] gwRmsNoBytes = Encoding.ASCII.GetBytes(GWRmsNo);
                AmountBytes = BitConverter.GetBytes(Amount);
                UtilizedAmountBytes = BitConverter.GetBytes(UtilizedAmount);
                messagebytes = Encoding.ASCII.GetBytes(strErrMessage);

                // 441 = 184 + 257.
                Buffer = new byte[441];

                Array.Copy(managerIdBytes, 0, Buffer, 0, managerIdBytes.Length);
                Array.Copy(timebytes, 0, Buffer, 50, timebytes.Length);
                Array.Copy(msgCodeBytes, 0, Buffer, 57, msgCodeBytes.Length);
                Array.Copy(dealerIdBytes, 0, Buffer, 74, dealerIdBytes.Length);
                Array.Copy(groupIdBytes, 0, Buffer, 90, groupIdBytes.Length);
                Array.Copy(pbytesdlrcode, 0, Buffer, 106, pbytesdlrcode.Length);
                Array.Copy(periodicityBytes, 0, Buffer, 112, periodicityBytes.Length);
                Array.Copy(clientRmsNoBytes, 0, Buffer, 116, clientRmsNoBytes.Length);
                Array.Copy(gwRmsNoBytes, 0, Buffer, 142, gwRmsNoBytes.Length);
                Array.Copy(AmountBytes, 0, Buffer, 168, AmountBytes.Length);
                Array.Copy(UtilizedAmountBytes, 0, Buffer, 176, UtilizedAmountBytes.Length);
                Array.Copy(messagebytes, 0, Buffer, 184, messagebytes.Length);
            }
            return Buffer;

        }

        /// <summary>
        /// Sends the Data to OMS
        /// </summary>
        /// <returns>boolean value indicating whether the data was successfully sent.</returns>
        public bool SendDataToOdinManager()
        {
            // Returns true once WriteMessage returns without an exception. Any failure in packing,
            // in building the UserInfo or in the queue write is logged and reported as false.
            try
            {
                //Generating the packet to be written in MSMQ.
                byte[] buf = GenerateBytes();

                //Writing te packet into MSMQ.
                 OrdrEQueuewriter objOrdrEQueuewriter;
                 UserInfo objUserInfo;
                 // SetUserInfo returns null when the UserInfo constructor throws. The next line
                 // then throws NullReferenceException, and the method returns false.
                 objUserInfo = CommonMethods.SetUserInfo(strDealerId, strGroupId, bXPlazaEnabled);
                 // The queue path comes from the UserInfo built for this dealer, and the packet is
                 // written as a raw byte array.
                 objOrdrEQueuewriter = new OrdrEQueuewriter(objUserInfo.PGMsmqpath, MessageFormat.BYTEARRAY, 0);
                 objOrdrEQueuewriter.WriteMessage(buf);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsPGFundAllocation.cs", "SendDataToOMS", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return false;
            }
        }

        /// <summary>
        /// retrieves the available balance for Fund Allocation
        /// </summary>
        /// <param name="strUserId">The ID of User for whom the available balance is retrieved</param>
        /// <returns></returns>
        public double ProductBalance(string strOdinConnection, string strUserId, int iProductCode)
        {
            // Product code 0 selects mode 'A' and any other code selects 'S'; the code itself is
            // passed unquoted as the first argument. The result is nAmount from the first row. It
            // is -1 on a non-zero return code or on any exception, including an empty table or an
            // nAmount that does not parse as a number.
            try
            {
                double dblAvailableBalance = 0;
                DataFetcher DF = new DataFetcher(strOdinConnection);
                DataTable dtbl = new DataTable();
                if (iProductCode == 0)
                {   
                    // For code 0 and user a'b, the text is: Exec stp_PGGetAvailableBalance
                    // 0,'a''b', 'A'.
                    strQuery = "Exec stp_PGGetAvailableBalance " + iProductCode + ",'" + EscapeSql(strUserId) + "', 'A'";
                }
                else
                {
                    strQuery = "Exec stp_PGGetAvailableBalance " + iProductCode + ",'" + EscapeSql(strUserId) + "', 'S'";
                }
                dtbl = DF.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                DF.CloseConnection();
                if (intRetVal == 0)
                {
                    dblAvailableBalance = Convert.ToDouble(dtbl.Rows[0]["nAmount"].ToString());
                }
                else
                {
                    ErrorLog.WriteLog("clsPGFundAllocation.cs", "ProductBalance", strErrMsg);
                    dblAvailableBalance = -1;
                }
                return dblAvailableBalance;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsPGFundAllocation.cs", "ProductBalance", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return -1;
            }
        }

        /// <summary>
        /// retrieves the available balance for Fund Allocation
        /// </summary>
        /// <param name="strUserId">The ID of User for whom the available balance is retrieved</param>
        /// <returns></returns>
        public double ProductBalance(string strOdinConnection, string strUserId, int iProductCode, string strGroupId)
        {
            // Same as the three-argument overload, with the group id added as a fourth quoted
            // argument.
            try
            {
                double dblAvailableBalance = 0;
                DataFetcher DF = new DataFetcher(strOdinConnection);
                DataTable dtbl = new DataTable();
                if (iProductCode == 0)
                {
                    strQuery = "Exec stp_PGGetAvailableBalance " + iProductCode + ", '" + EscapeSql(strUserId) + "', ";
                    strQuery = strQuery + "'A', '" + EscapeSql(strGroupId) + "'";
                }
                else
                {
                    strQuery = "Exec stp_PGGetAvailableBalance " + iProductCode + ", '" + EscapeSql(strUserId) + "', ";
                    // For code 3, user u1 and group g1, the text is: Exec
                    // stp_PGGetAvailableBalance 3, 'u1', 'S', 'g1'.
                    strQuery = strQuery + "'S', '" + EscapeSql(strGroupId) + "'";
                }
                dtbl = DF.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                DF.CloseConnection();
                if (intRetVal == 0)
                {
                    dblAvailableBalance = Convert.ToDouble(dtbl.Rows[0]["nAmount"].ToString());
                }
                else
                {
                    ErrorLog.WriteLog("clsPGFundAllocation.cs", "ProductBalance", strErrMsg);
                    dblAvailableBalance = -1;
                }
                return dblAvailableBalance;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsPGFundAllocation.cs", "ProductBalance", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return -1;
            }
        }

        public string CheckResponse(string sTranReqID, string strOdinConnection, string strPGConnection)
        {
            // Polls stp_GetPGTransactionId up to PG_FALOOPS_COUNTER times, sleeping 500 ms before
            // each poll, so a counter of 10 waits about 5 seconds plus query time. Returns "Y"
            // once the scalar equals "1", "E" on the first non-zero error id, and "N" when every
            // poll answered something else. A counter of 0 or less skips the loop and returns an
            // empty string.
            try
            {
                // Convert.ToInt32 throws on a non-numeric setting; the outer catch then returns
                // "N" without polling.
                int intOdinLoops = Convert.ToInt32(ConfigParams.PG_FALOOPS_COUNTER.Trim());
                string strStatus = "";
                int intLoopCntr = 0;
                DataFetcher DF = new DataFetcher(strOdinConnection);
                // Trace entries are written under the ProcessSendData.aspx / Page_Load labels, not
                // under this class.
                ErrorLog.WriteLog("ProcessSendData.aspx", "Page_Load", "Step 18 - Transaction ID - " + sTranReqID);
                for (intLoopCntr = 0; intLoopCntr < intOdinLoops; intLoopCntr++)
                {
                    string sQry = "";
                    int iErrID = 0;
                    string sErrMsg = "";

                    System.Threading.Thread.Sleep(500);
                    sQry = "Exec stp_GetPGTransactionId  '" + EscapeSql(sTranReqID.Trim()) + "' ";
                    Object value = DF.ExecuteScalar(sQry, out iErrID, out sErrMsg);
                    DF.CloseConnection();
                    ErrorLog.WriteLog("ProcessSendData.aspx", "Page_Load", "Step 19 - Check Transaction Error - " + sErrMsg);
                    if (iErrID == 0)
                    {
                        // A null scalar makes ToString throw, and the outer catch then returns
                        // "N".
                        if (value.ToString().Trim() == "1")
                        {
                            strStatus = "Y";
                            break;
                        }
                        else
                        {
                            // Not final: the loop keeps polling until the count runs out or a "1"
                            // arrives.
                            strStatus = "N";
                        }
                    }
                    else
                    {
                        strStatus = "E";
                        break;
                    }

                }
                // Only an "N" left after polling is recorded, through stp_InsertPGOMSError on the
                // PG connection. A failure there is logged and does not change the returned
                // status. The "N" from the outer catch never reaches this step.
                try
                {
                    if (strStatus.Trim() == "N")
                    {
                        int iErrorID = 0;
                        string sQry = string.Empty;
                        string strMsg = string.Empty;
                        sQry = "Exec stp_InsertPGOMSError '" + EscapeSql(sTranReqID.Trim()) + "' ";

                        DataFetcher DF1 = new DataFetcher(strPGConnection);
                        DF1.ExecuteQuery(sQry, out iErrorID, out strMsg);
                        DF1.CloseConnection();
                    }
                }
                catch (Exception ioex)
                {
                    ErrorLog.WriteLog("RMSComp","CheckResponse", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ioex);
                }

                return strStatus;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("ProcessSendData.aspx", "Page_Load", "Step 20 - Check Transaction Error - " + ex.ToString());
                ErrorLog.WriteLog("clsPGFundAllocation.cs", "CheckResponse", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return "N";
            }
        }

        /// <summary>
        /// Gets the priority setting based on current execution locatiom
        /// </summary>
        /// <param name="sUserId"></param>
        /// <param name="sFlag"></param>
        /// <returns></returns>
        public DataTable PGPrioritySettings(string strPGConnection, string strUserId, string strFlag)
        {
            // Starts as an empty table, so the catch path returns an empty table rather than null.
            DataTable dtbl = new DataTable();
            try
            {
                DataFetcher objData = new DataFetcher(strPGConnection);
                // Flag "Y" calls the procedure with the user id alone. Any other flag is passed as
                // a second argument; a null flag becomes the empty literal ''.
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
                    dtbl = objData.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                    // A non-zero return code is only logged; the caller still gets whatever
                    // ExecuteTable returned.
                    if (intRetVal != 0)
                    {
                        ErrorLog.WriteLog("clsPGFundAllocation.cs", "PGPrioritySettings", strErrMsg);
                    }
                }
                finally
                {
                    // The finally closes the connection whether or not ExecuteTable throws. The
                    // exception then reaches the outer catch.
                    if ((objData != null) && (objData.IsConnected))
                    {
                        objData.CloseConnection();
                    }
                }
                return dtbl;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsPGFundAllocation.cs", "PGPrioritySettings", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return dtbl;
            }
        }

        /// <summary>
        /// Gets the priority setting based on current execution location - Group
        /// </summary>
        /// <param name="sUserId"></param>
        /// <param name="sFlag"></param>
        /// <param name="strGroupId"></param>
        /// <returns></returns>
        public DataTable PGPrioritySettings(string strPGConnection, string strUserId, string strFlag, string strGroupId)
        {
            DataTable dtbl = new DataTable();
            try
            {
                DataFetcher objData = new DataFetcher(strPGConnection);
                // All three values are always passed, so flag "Y" gets no special case here,
                // unlike in the three-argument overload.
                strQuery = "Exec stp_GetPGPrioritySettings '" + EscapeSql(strUserId) + "', '" + EscapeSql(strFlag) + "', '" + EscapeSql(strGroupId) + "'";

                try
                {
                    dtbl = objData.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                    if (intRetVal != 0)
                    {
                        ErrorLog.WriteLog("clsPGFundAllocation.cs", "PGPrioritySettings", strErrMsg);
                    }
                }
                finally
                {
                    if ((objData != null) && (objData.IsConnected))
                    {
                        objData.CloseConnection();
                    }
                }
                return dtbl;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsPGFundAllocation.cs", "PGPrioritySettings", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return dtbl;
            }
        }

        /// <summary>
        /// Fetches the manager status
        /// </summary>
        /// <param name="strManagerIp"></param>
        /// <returns></returns>
        public string GetManagerStatus(string strPGConnection, string strManagerIp)
        {
            // Returns sStatus from the first row. Returns "-1" on a non-zero return code or on any
            // exception, including an empty result table.
            try
            {
                DataFetcher DFGetManagerStatus = new DataFetcher(strPGConnection);
                DataTable dtbl = new DataTable();
                strQuery = "Exec stp_GetManagerStatus '" + EscapeSql(strManagerIp) + "'";
                dtbl = DFGetManagerStatus.ExecuteTable(strQuery, out intRetVal, out strErrMsg, 0);
                DFGetManagerStatus.CloseConnection();
                if (intRetVal == 0)
                {
                    return dtbl.Rows[0]["sStatus"].ToString();
                }
                else
                {
                    ErrorLog.WriteLog("clsPGFundAllocation.cs", "GetManagerStatus", strErrMsg);
                    return "-1";
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsPGFundAllocation.cs", "GetManagerStatus", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return "-1";
            }
        }

        /// <summary>
        /// Fetches a unique reference number
        /// </summary>
        /// <param name="strPGConnection"></param>
        /// <returns></returns>
        public string UniqueRefrenceNo(string strPGConnection)
        {
            // Returns the scalar from stp_GetUniqueID as text. A non-zero return code is logged,
            // but the scalar is still returned. A null scalar makes value.ToString throw, and that
            // or any other exception gives an empty string.
            try
            {
                DataFetcher DFGetRefNo = new DataFetcher(strPGConnection);
                strQuery = "Exec stp_GetUniqueID '12'";
                object value = "";
                try
                {
                    value = DFGetRefNo.ExecuteScalar(strQuery, out intRetVal, out strErrMsg);
                    if (intRetVal != 0)
                    {
                        ErrorLog.WriteLog("clsPGFundAllocation.cs", "UniqueRefrenceNo", strErrMsg);
                    }
                }
                finally
                {
                    if ((DFGetRefNo != null) && (DFGetRefNo.IsConnected))
                    {
                        DFGetRefNo.CloseConnection();
                    }
                }
                return value.ToString();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsPGFundAllocation.cs", "UniqueRefrenceNo", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                return "";
            }
        }

        /// <summary>
        /// Ignores ManagerId and returns the same literal on every call. GenerateBytes therefore
        /// uses the 10.x-plus layout when that literal is in MANAGER_VERSION_10XPLUS_LIST, and the
        /// default 441-byte layout otherwise.
        /// </summary>
        private string GetManagerVersion(string ManagerId)
        {
            string strVersion = "10.0.0.5";
            return strVersion;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its quoted literal: a'b becomes
        /// a''b. Null stays null, and concatenating null into a query yields the empty literal ''.
        /// </summary>
        private static string EscapeSql(string strValue)
        {
            return strValue == null ? null : strValue.Replace("'", "''");
        }
    }
}
