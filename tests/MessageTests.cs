/*
 * Checks that the allocation classes write each outgoing message as one binary file in the "queue"
 * directory, laid out by version, and log failures to a dated file under "log". Tests share these
 * directories, so parallel runs are turned off and each test starts from an emptied queue.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RMSComp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RMSComp.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty queue.
        /// </summary>
        public MessageTests()
        {
            ClearQueue();
        }

        internal static void ClearQueue()
        {
            if (Directory.Exists("queue"))
            {
                Directory.Delete("queue", true);
            }
            Directory.CreateDirectory("queue");
        }

        internal static byte[][] QueuedMessages()
        {
            // Sorted by name so the order does not depend on the file system.
            return Directory.GetFiles("queue").OrderBy(strFile => strFile).Select(File.ReadAllBytes).ToArray();
        }

        private static string Text(byte[] bMessage, int intOffset, int intLength)
        {
            return Encoding.ASCII.GetString(bMessage, intOffset, intLength);
        }

        [Theory]
        [InlineData("9.1.0.5", 439, 74, 112, 2, 114, 140, 166)]
        [InlineData("10.0.0.2", 443, 76, 114, 4, 118, 144, 170)]
        [InlineData("10.0.0.6", 447, 76, 114, 8, 122, 148, 174)]
        [InlineData("8.0.0.1", 441, 74, 112, 4, 116, 142, 168)]
        public void SendDataToODINManagerWritesTheLayoutOfTheVersion(string strVersion, int intLength, int intDealerAt, int intPeriodicityAt, int intPeriodicitySize, int intClientRmsAt, int intGWRmsAt, int intAmountAt)
        {
            clsAllocationRequest objRequest = new clsAllocationRequest
            {
                ManagerId = "manager-1", DealerId = "USER1", GroupId = "GRP1", DealerCode = "DC1", ErrMessage = "no funds",
                Periodicity = 3, Amount = 12345, UtilizedAmount = 5, ClientRmsNo = "TXN9", GWRmsNo = "D77_TXN9"
            };

            objRequest.SendDataToODINManager(strVersion);

            byte[] bMessage = Assert.Single(QueuedMessages());
            Assert.Equal(intLength, bMessage.Length);
            Assert.Equal("manager-1", Text(bMessage, 0, 9));
            // The 4021 at offset 57 is the same in every version.
            Assert.Equal(4021, BitConverter.ToInt32(bMessage, 57));
            Assert.Equal("USER1", Text(bMessage, intDealerAt, 5));
            Assert.Equal("GRP1", Text(bMessage, intDealerAt + 16, 4));
            Assert.Equal("DC1", Text(bMessage, intDealerAt + 32, 3));
            byte[] bPeriodicity = new byte[8];
            // Only the version's periodicity width is copied into a zeroed 8-byte buffer, so a 2-,
            // 4- or 8-byte field reads through one ToInt64 call.
            Array.Copy(bMessage, intPeriodicityAt, bPeriodicity, 0, intPeriodicitySize);
            Assert.Equal(3, BitConverter.ToInt64(bPeriodicity, 0));
            Assert.Equal("TXN9", Text(bMessage, intClientRmsAt, 4));
            Assert.Equal("D77_TXN9", Text(bMessage, intGWRmsAt, 8));
            Assert.Equal(12345, BitConverter.ToDouble(bMessage, intAmountAt));
            Assert.Equal(5, BitConverter.ToDouble(bMessage, intAmountAt + 8));
            Assert.Equal("no funds", Text(bMessage, intAmountAt + 16, 8));
            // The error text fills the last 257 bytes whatever the version, as in 447 - 190 = 257.
            Assert.Equal(intLength - 257, intAmountAt + 16);
        }

        [Fact]
        public void SendDataToOdinManagerQueuesTheMessageOrLogsWhyNot()
        {
            clsPGFundAllocation objAllocation = new clsPGFundAllocation
            {
                ManagerId = "manager-1", DealerId = "USER1", GroupId = "GRP1", DealerCode = "DC1", ErrMessage = "",
                Periodicity = 2, Amount = -500, UtilizedAmount = 0, ClientRmsNo = "TXN1", GWRmsNo = "D77_TXN1"
            };

            Assert.True(objAllocation.SendDataToOdinManager());
            byte[] bMessage = Assert.Single(QueuedMessages());
            Assert.Equal(447, bMessage.Length);
            Assert.Equal(2, BitConverter.ToInt64(bMessage, 114));
            Assert.Equal("TXN1", Text(bMessage, 122, 4));
            Assert.Equal(-500, BitConverter.ToDouble(bMessage, 174));

            string strLogFile = Path.Combine("log", DateTime.Now.ToString("yyyyMMdd") + ".txt");
            // Removing today's dated log first means the reads below see only this test's entries.
            if (File.Exists(strLogFile)) File.Delete(strLogFile);
            objAllocation.DealerCode = null;
            // A null DealerCode makes the call return false and log an ArgumentNullException under
            // SendDataToOMS, with no second file queued.
            Assert.False(objAllocation.SendDataToOdinManager());
            Assert.Single(QueuedMessages());
            string strLog = File.ReadAllText(strLogFile);
            Assert.Contains("Page Name: clsPGFundAllocation.cs  MethodName:  SendDataToOMS  Error Message: System.ArgumentNullException", strLog);

            // clsAllocationRequest instead lets the exception escape, still logging it and
            // queueing nothing.
            Assert.Throws<ArgumentNullException>(() => new clsAllocationRequest { ManagerId = "manager-1" }.SendDataToODINManager("10.0.0.6"));
            Assert.Single(QueuedMessages());
            Assert.Contains("MethodName:  SendDataToODINManager  Error Message: System.ArgumentNullException", File.ReadAllText(strLogFile));
        }
    }
}
