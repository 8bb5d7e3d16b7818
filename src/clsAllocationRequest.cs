/*
 * Holds the fields of a fund allocation request, packs them into a fixed-layout byte message and
 * writes that message to a message queue. The layout depends on a manager version string: a fixed
 * offset per field, a buffer length per version, and a periodicity field that is 2, 4 or 8 bytes
 * wide. SendDataToODINManager builds the bytes first, then finds the queue path through the user
 * info for the dealer and group, then writes the bytes. Every string and number field must be set
 * before sending, since each one is encoded with no null check.
 */
using System; 
using System.Text;
using System.Net.Sockets;
using System.Data;
using System.Data.OleDb;

using FT.GenericBL;
using MSMQHandler;






namespace RMSComp
{
   /// <summary>
   /// A mutable request object: callers set the properties, then call SendDataToODINManager once
   /// with the manager version.
   /// </summary>
   public class clsAllocationRequest{
    /// <summary>
    /// Each string field is ASCII-encoded into a fixed slot, so a null value makes
    /// Encoding.GetBytes throw ArgumentNullException before anything is sent.
    /// </summary>
    private string strDealerId, strGroupId;
    private double dblAmount, dblUtilizedAmount;
    /// <summary>
    /// Stored as Int64, but it is narrowed to Int16 or Int32 for older versions, where Convert
    /// throws OverflowException if the value does not fit.
    /// </summary>
    private Int64 intPeriodicity;
    private string strManagerId;


     private string strClientRmsNo, strGWRmsNo;
     private string strDealercode;
    /// <summary>
    /// Copied into the final slot of the message, which runs from its offset to the end of the
    /// buffer; 257 bytes in every layout.
    /// </summary>
    private string strErrMessage;
    /// <summary>
    /// Sent nowhere in the message; it only goes to CommonMethods.SetUserInfo to pick the queue
    /// path.
    /// </summary>
    private bool bXPlazaEnabled;
    

    public string ManagerId { get { return strManagerId; } set { strManagerId = value; } }
    public string DealerId { get { return strDealerId; } set { strDealerId = value; } }
    public string GroupId { get { return strGroupId; } set { strGroupId = value; } }
    public string DealerCode { get { return strDealercode; } set { strDealercode = value; } }
    public string ErrMessage { get { return strErrMessage; } set { strErrMessage = value; } }

    public Int64 Periodicity { get { return intPeriodicity; } set { intPeriodicity = value; } }
    public double Amount { get { return dblAmount; } set { dblAmount = value; } }
    public double UtilizedAmount { get { return dblUtilizedAmount; } set { dblUtilizedAmount = value; } }
    public string ClientRmsNo { get { return strClientRmsNo; } set { strClientRmsNo = value; } }
    public string GWRmsNo { get { return strGWRmsNo; } set { strGWRmsNo = value; } }
    public bool XPlazaEnabled { get { return bXPlazaEnabled; } set { bXPlazaEnabled = value; } }

     /// <summary>
     /// Evaluated when each instance is constructed, and parsed with Convert.ToInt32 on every send,
     /// so a non-numeric setting raises FormatException in GenerateBytes.
     /// </summary>
     string strAllocationMssgCode = ConfigParams.PG_FUNDALLOC_MSGCODE.Trim();


    private byte[] GenerateBytes(string strManagerVersion)
    {
         // Local time in seconds since 1 January 1980; BitConverter writes the long in the
         // machine's byte order, as it does for every numeric field here.
         System.TimeSpan diff = DateTime.Now.Subtract(new DateTime(1980, 1, 1));
        long intLastUpdated = (long)diff.TotalSeconds;

        byte[] bLastUpdatedBytes=null;
        byte[] bOdinIPBytes = null;
        byte[] bMsgCodeBytes = null;
        byte[] bMsgBody = null;
        byte[] bDealerBytes = null;
        byte[] bGroupBytes = null;
        byte[] bAmount = null;
        byte[] bErMSG = null;

        byte[] bDealerCode = null;
        byte[] bPeriodicity = null;
        byte[] bClientRmsNoBytes = null;
        byte[] bGWRmsNoBytes = null;
        byte[] bUtilizedamount = null;
        if (strManagerVersion == "9.1.0.5")
        {
            bOdinIPBytes = System.Text.Encoding.ASCII.GetBytes(strManagerId);
            bLastUpdatedBytes = System.BitConverter.GetBytes(intLastUpdated);
            bMsgCodeBytes = System.BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
            bDealerBytes = System.Text.Encoding.ASCII.GetBytes(strDealerId);
            bGroupBytes = System.Text.Encoding.ASCII.GetBytes(strGroupId);
            bDealerCode = System.Text.Encoding.ASCII.GetBytes(strDealercode);
            // Two-byte periodicity: it occupies 112 to 114, and the client RMS number follows
            // directly at 114.
            bPeriodicity = System.BitConverter.GetBytes(Convert.ToInt16(intPeriodicity));
            bClientRmsNoBytes = System.Text.Encoding.ASCII.GetBytes(strClientRmsNo);
            bGWRmsNoBytes = System.Text.Encoding.ASCII.GetBytes(strGWRmsNo);
            bAmount = System.BitConverter.GetBytes(dblAmount);
            bUtilizedamount = System.BitConverter.GetBytes(dblUtilizedAmount);
            bErMSG = System.Text.Encoding.ASCII.GetBytes(strErrMessage);

            // Total length 439 = error message offset 182 + 257.
            bMsgBody = new byte[439];
            System.Buffer.BlockCopy(bOdinIPBytes, 0, bMsgBody, 0, bOdinIPBytes.Length);
            System.Buffer.BlockCopy(bLastUpdatedBytes, 0, bMsgBody, 50, bLastUpdatedBytes.Length);
            System.Buffer.BlockCopy(bMsgCodeBytes, 0, bMsgBody, 57, bMsgCodeBytes.Length);
            // The dealer id starts at 74 here but at 76 in the 443- and 447-byte layouts, which
            // shifts every later field by 2.
            System.Buffer.BlockCopy(bDealerBytes, 0, bMsgBody, 74, bDealerBytes.Length);
            System.Buffer.BlockCopy(bGroupBytes, 0, bMsgBody, 90, bGroupBytes.Length);
            System.Buffer.BlockCopy(bDealerCode, 0, bMsgBody, 106, bDealerCode.Length);
            System.Buffer.BlockCopy(bPeriodicity, 0, bMsgBody, 112, bPeriodicity.Length);
            System.Buffer.BlockCopy(bClientRmsNoBytes, 0, bMsgBody, 114, bClientRmsNoBytes.Length);
            System.Buffer.BlockCopy(bGWRmsNoBytes, 0, bMsgBody, 140, bGWRmsNoBytes.Length);
            System.Buffer.BlockCopy(bAmount, 0, bMsgBody, 166, bAmount.Length);
            System.Buffer.BlockCopy(bUtilizedamount, 0, bMsgBody, 174, bUtilizedamount.Length);
            System.Buffer.BlockCopy(bErMSG, 0, bMsgBody, 182, bErMSG.Length);
        }
        else
            if (strManagerVersion == "9.1.0.5++" || strManagerVersion == "10.0.0.2")
            {
                // This branch reads the properties rather than the fields; they are plain
                // wrappers, so the bytes are the same.
                bOdinIPBytes = System.Text.Encoding.ASCII.GetBytes(ManagerId);
                bLastUpdatedBytes = System.BitConverter.GetBytes(intLastUpdated);
                bMsgCodeBytes = System.BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
                bDealerBytes = System.Text.Encoding.ASCII.GetBytes(DealerId);
                bGroupBytes = System.Text.Encoding.ASCII.GetBytes(GroupId);
                bDealerCode = System.Text.Encoding.ASCII.GetBytes(DealerCode);
                bPeriodicity = System.BitConverter.GetBytes(Convert.ToInt32(Periodicity));
                bClientRmsNoBytes = System.Text.Encoding.ASCII.GetBytes(ClientRmsNo);
                bGWRmsNoBytes = System.Text.Encoding.ASCII.GetBytes(GWRmsNo);
                bAmount = System.BitConverter.GetBytes(Amount);
                bUtilizedamount = System.BitConverter.GetBytes(UtilizedAmount);
                bErMSG = System.Text.Encoding.ASCII.GetBytes(strErrMessage);

                bMsgBody = new byte[443];
                System.Buffer.BlockCopy(bOdinIPBytes, 0, bMsgBody, 0, bOdinIPBytes.Length);
                System.Buffer.BlockCopy(bLastUpdatedBytes, 0, bMsgBody, 50, bLastUpdatedBytes.Length);
                System.Buffer.BlockCopy(bMsgCodeBytes, 0, bMsgBody, 57, bMsgCodeBytes.Length);
                System.Buffer.BlockCopy(bDealerBytes, 0, bMsgBody, 76, bDealerBytes.Length);
                System.Buffer.BlockCopy(bGroupBytes, 0, bMsgBody, 92, bGroupBytes.Length);
                System.Buffer.BlockCopy(bDealerCode, 0, bMsgBody, 108, bDealerCode.Length);
                System.Buffer.BlockCopy(bPeriodicity, 0, bMsgBody, 114, bPeriodicity.Length);
                System.Buffer.BlockCopy(bClientRmsNoBytes, 0, bMsgBody, 118, bClientRmsNoBytes.Length);
                System.Buffer.BlockCopy(bGWRmsNoBytes, 0, bMsgBody, 144, bGWRmsNoBytes.Length);
                System.Buffer.BlockCopy(bAmount, 0, bMsgBody, 170, bAmount.Length);
                System.Buffer.BlockCopy(bUtilizedamount, 0, bMsgBody, 178, bUtilizedamount.Length);
                System.Buffer.BlockCopy(bErMSG, 0, bMsgBody, 186, bErMSG.Length);
            }
            else if (GenericConfigManager.MANAGER_VERSION_10XPLUS_LIST.ContainsKey(strManagerVersion))
            {
                bOdinIPBytes = System.Text.Encoding.ASCII.GetBytes(ManagerId);
                bLastUpdatedBytes = System.BitConverter.GetBytes(intLastUpdated);
                bMsgCodeBytes = System.BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
                bDealerBytes = System.Text.Encoding.ASCII.GetBytes(DealerId);
                bGroupBytes = System.Text.Encoding.ASCII.GetBytes(GroupId);
                bDealerCode = System.Text.Encoding.ASCII.GetBytes(DealerCode);
                // Periodicity is written as the full eight-byte Int64 at 114 to 122, so the client
                // RMS number moves to 122 and the total grows to 447 (190 + 257).
                bPeriodicity = System.BitConverter.GetBytes(Periodicity);
                bClientRmsNoBytes = System.Text.Encoding.ASCII.GetBytes(ClientRmsNo);
                bGWRmsNoBytes = System.Text.Encoding.ASCII.GetBytes(GWRmsNo);
                bAmount = System.BitConverter.GetBytes(Amount);
                bUtilizedamount = System.BitConverter.GetBytes(UtilizedAmount);
                bErMSG = System.Text.Encoding.ASCII.GetBytes(strErrMessage);

                bMsgBody = new byte[447];
                System.Buffer.BlockCopy(bOdinIPBytes, 0, bMsgBody, 0, bOdinIPBytes.Length);
                System.Buffer.BlockCopy(bLastUpdatedBytes, 0, bMsgBody, 50, bLastUpdatedBytes.Length);
                System.Buffer.BlockCopy(bMsgCodeBytes, 0, bMsgBody, 57, bMsgCodeBytes.Length);
                System.Buffer.BlockCopy(bDealerBytes, 0, bMsgBody, 76, bDealerBytes.Length);
                System.Buffer.BlockCopy(bGroupBytes, 0, bMsgBody, 92, bGroupBytes.Length);
                System.Buffer.BlockCopy(bDealerCode, 0, bMsgBody, 108, bDealerCode.Length);
                System.Buffer.BlockCopy(bPeriodicity, 0, bMsgBody, 114, bPeriodicity.Length);
                System.Buffer.BlockCopy(bClientRmsNoBytes, 0, bMsgBody, 122, bClientRmsNoBytes.Length);
                System.Buffer.BlockCopy(bGWRmsNoBytes, 0, bMsgBody, 148, bGWRmsNoBytes.Length);
                System.Buffer.BlockCopy(bAmount, 0, bMsgBody, 174, bAmount.Length);
                System.Buffer.BlockCopy(bUtilizedamount, 0, bMsgBody, 182, bUtilizedamount.Length);
                System.Buffer.BlockCopy(bErMSG, 0, bMsgBody, 190, bErMSG.Length);
            }
            else
            {
                bOdinIPBytes = System.Text.Encoding.ASCII.GetBytes(strManagerId);
                bLastUpdatedBytes = System.BitConverter.GetBytes(intLastUpdated);
                bMsgCodeBytes = System.BitConverter.GetBytes(Convert.ToInt32(strAllocationMssgCode));
                bDealerBytes = System.Text.Encoding.ASCII.GetBytes(strDealerId);
                bGroupBytes = System.Text.Encoding.ASCII.GetBytes(strGroupId);
                bDealerCode = System.Text.Encoding.ASCII.GetBytes(strDealercode);
                bPeriodicity = System.BitConverter.GetBytes(Convert.ToInt32(intPeriodicity));
                bClientRmsNoBytes = System.Text.Encoding.ASCII.GetBytes(strClientRmsNo);
                bGWRmsNoBytes = System.Text.Encoding.ASCII.GetBytes(strGWRmsNo);
                bAmount = System.BitConverter.GetBytes(dblAmount);
                bUtilizedamount = System.BitConverter.GetBytes(dblUtilizedAmount);
                bErMSG = System.Text.Encoding.ASCII.GetBytes(strErrMessage);

                bMsgBody = new byte[441];
                // A manager id longer than 50 bytes runs into the timestamp slot, which is copied
                // next and overwrites the overlap.
                System.Buffer.BlockCopy(bOdinIPBytes, 0, bMsgBody, 0, bOdinIPBytes.Length); 
                System.Buffer.BlockCopy(bLastUpdatedBytes, 0, bMsgBody, 50, bLastUpdatedBytes.Length);
                System.Buffer.BlockCopy(bMsgCodeBytes, 0, bMsgBody, 57, bMsgCodeBytes.Length);
                System.Buffer.BlockCopy(bDealerBytes, 0, bMsgBody, 74, bDealerBytes.Length);
                System.Buffer.BlockCopy(bGroupBytes, 0, bMsgBody, 90, bGroupBytes.Length);
                System.Buffer.BlockCopy(bDealerCode, 0, bMsgBody, 106, bDealerCode.Length);
                System.Buffer.BlockCopy(bPeriodicity, 0, bMsgBody, 112, bPeriodicity.Length);
                System.Buffer.BlockCopy(bClientRmsNoBytes, 0, bMsgBody, 116, bClientRmsNoBytes.Length);
                System.Buffer.BlockCopy(bGWRmsNoBytes, 0, bMsgBody, 142, bGWRmsNoBytes.Length);
                System.Buffer.BlockCopy(bAmount, 0, bMsgBody, 168, bAmount.Length);
                System.Buffer.BlockCopy(bUtilizedamount, 0, bMsgBody, 176, bUtilizedamount.Length);
                System.Buffer.BlockCopy(bErMSG, 0, bMsgBody, 184, bErMSG.Length);
            }
            return bMsgBody;
        }

        //----------------------------------------------------  SENDMESSAGE METHODS--------------------------
        public void SendDataToODINManager (string strManagerVersion)
        {
            // An exception from encoding, configuration lookup or the queue write is logged and
            // thrown on, so the caller knows that nothing was sent.
            try
            {
                // The message is encoded before the queue lookup, so a field that fails to encode
                // stops the send before any queue is touched.
                byte[] Data = GenerateBytes(strManagerVersion);
                // The queue path depends on the dealer id, group id and XPlaza flag, so the same
                // request can go to different queues.
                UserInfo  objUserInfo= CommonMethods.SetUserInfo(strDealerId, strGroupId, bXPlazaEnabled);
                string strMSMQPath = objUserInfo.PGMsmqpath;

                // A new writer is created for each send in byte-array format, and the whole
                // message goes out as one queue message.
                OrdrEQueuewriter objOrdrEQueuewriter = new OrdrEQueuewriter(strMSMQPath, MessageFormat.BYTEARRAY, 0);
                objOrdrEQueuewriter.WriteMessage(Data);

            }
            catch (Exception ex)
            {
                // The log call uses the class name as its source, so entries can be traced to this
                // send path.
                ErrorLog.WriteLog("RMSComp", "SendDataToODINManager", ConfigParams.EXCEPTION_STACKTRACE_STATUS, ex);
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }
    }
}
