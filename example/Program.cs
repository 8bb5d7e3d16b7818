// Uses RMSComp as the payment gateway does, against the stand-ins and the sample data of
// stubs/SqlServer/schema.sql: moves 10.00 of USER1's funds from product 7 to product 8.
using System;
using System.Configuration;
using RMSComp;

namespace RMSComp.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Each connection string is read by name from the program's configuration; for a name
            // missing there, ConnectionStrings returns null and this line throws.
            string strOdin = ConfigurationManager.ConnectionStrings["oms"].ConnectionString;
            string strPG = ConfigurationManager.ConnectionStrings["pg"].ConnectionString;
            string strWA = ConfigurationManager.ConnectionStrings["wa"].ConnectionString;
            clsFundAllocation objAllocation = new clsFundAllocation();

            Console.WriteLine("Manager status: " + objAllocation.GetManagerStatus(strPG, "127.0.0.1"));
            Console.WriteLine("Balance of product 7: " + objAllocation.ProductBalance(strOdin, "USER1", 7, "GRP1", strPG, "10.0.0.5"));
            Console.WriteLine("Balance of product 8: " + objAllocation.ProductBalance(strOdin, "USER1", 8, "GRP1", strPG, "10.0.0.5"));
            // The reference is drawn first so that the allocation and the response check below
            // both name the same transaction.
            string strTxnRefNo = objAllocation.UniqueRefrenceNo(strPG);
            Console.WriteLine("Reference number: " + strTxnRefNo);
            // The tests show amounts scaled by 100 where they are stored, 12.5 becoming 1250, so
            // the 10 here is recorded as 1000.
            Console.WriteLine("Allocation of 10.00 from product 7 to 8: " + objAllocation.AutoFundAllocation(strTxnRefNo, "127.0.0.1", strOdin, strPG, strWA, "USER1", "GRP1", "7", "8", 10, "AA", false, false));
            // CheckResponse gives Y when the transaction is confirmed, N when it is still
            // unconfirmed after its polls and E when its query fails, as the tests check.
            Console.WriteLine("Response: " + objAllocation.CheckResponse(strTxnRefNo, strOdin, strPG));
            Console.WriteLine("Balance of product 7: " + objAllocation.ProductBalance(strOdin, "USER1", 7, "GRP1", strPG, "10.0.0.5"));
            Console.WriteLine("Balance of product 8: " + objAllocation.ProductBalance(strOdin, "USER1", 8, "GRP1", strPG, "10.0.0.5"));
        }
    }
}
