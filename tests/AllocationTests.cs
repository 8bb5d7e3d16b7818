/*
 * Checks the allocation and response methods of clsFundAllocation and clsPGFundAllocation against
 * the oms, pg and wa databases and the queue that MessageTests reads. xUnit builds a new instance
 * for each test, so the constructor runs before every test. It empties the queue, adds the test's
 * manager to wa as Active with D9, and gives the test's user balances of 5000 on product 7 and 100
 * on product 8 in both oms and pg. Tests then read rows back by transaction reference and decode
 * queued messages at fixed byte offsets.
 */
using System;
using System.Linq;
using System.Text;
using RMSComp;
using Xunit;

namespace RMSComp.Tests
{
    public class AllocationTests
    {
        private readonly string strUser = Db.NewId("U"), strTxn = Db.NewId("T"), strManager = Db.NewId("M");

        public AllocationTests()
        {
            MessageTests.ClearQueue();
            Db.Execute("wa", "INSERT INTO PG_m_Manager VALUES ($1, 'Active', 'D9')", strManager);
            foreach (string strDatabase in new[] { "oms", "pg" })
            {
                Db.Execute(strDatabase, "INSERT INTO PG_t_ProductBalance VALUES ($1, 'G1', 7, 5000), ($1, 'G1', 8, 100)", strUser);
            }
        }

        /// <summary>
        /// Counts this test's rows, matched by transaction reference, in one table of the named
        /// database.
        /// </summary>
        private long Count(string strDatabase, string strTable)
        {
            return (long)Db.Scalar(strDatabase, "SELECT count(*) FROM " + strTable + " WHERE sTxnRefNo = $1", strTxn);
        }

        /// <summary>
        /// Lists a transaction's allocation rows as product:amount in nId order. A move of 3 from
        /// product 7 to product 8 reads "8:300 7:-300".
        /// </summary>
        private static string Allocations(string strDatabase, string strTxnRefNo)
        {
            return (string)Db.Scalar(strDatabase, "SELECT string_agg(nProductCode || ':' || nAmount, ' ' ORDER BY nId) FROM PG_t_FundAllocationRequest WHERE sTxnRefNo = $1", strTxnRefNo);
        }

        /// <summary>A pool of one connection: a connection left open makes the next call wait for it and fail.</summary>
        private static string OneConnection(string strConnection)
        {
            return strConnection + ";Max Pool Size=1;Connect Timeout=2";
        }

        private double Balance(string strDatabase, int intProduct)
        {
            return (double)Db.Scalar(strDatabase, "SELECT nAmount FROM PG_t_ProductBalance WHERE sUserId = $1 AND nProductCode = $2", strUser, intProduct);
        }

        [Fact]
        public void FundAllocationSendsOneMessagePerMappedPeriodicity()
        {
            // With the first flag false, only pg gets the withdrawal request, and codes 1 and 2
            // each queue one message; 12.5 is stored and sent as 1250.
            Assert.Equal("Y", new clsFundAllocation().FundAllocation(strTxn, strManager, Db.Odin, OneConnection(Db.PG), OneConnection(Db.WA), strUser, "G1", "1", "2", 12.5, "FA", false, false));

            Assert.Equal(1250.0, Db.Scalar("pg", "SELECT nAmount FROM PG_t_FundWithdrawalRequest WHERE sTxnRefNo = $1", strTxn));
            Assert.Equal(0, Count("oms", "PG_t_FundWithdrawalRequest"));
            byte[][] bMessages = MessageTests.QueuedMessages();
            // Offset 114 holds each message's code as a 64-bit integer, checked here in queue
            // order.
            Assert.Equal(new long[] { 1, 2 }, bMessages.Select(bMessage => BitConverter.ToInt64(bMessage, 114)));
            Assert.All(bMessages, bMessage =>
            {
                // Offset 174 holds the amount as a double. Offset 148 holds ASCII text: the D9
                // given to the manager in the constructor, an underscore, then the reference.
                Assert.Equal(1250, BitConverter.ToDouble(bMessage, 174));
                Assert.Equal("D9_" + strTxn, Encoding.ASCII.GetString(bMessage, 148, 3 + strTxn.Length));
            });
            // This second call reuses the one-connection pools, so it can pass only if the first
            // call closed every connection it opened.
            Assert.Equal("Y", new clsFundAllocation().FundAllocation(strTxn + "2", strManager, Db.Odin, OneConnection(Db.PG), OneConnection(Db.WA), strUser, "G1", "1", "2", 1, "FA", false, false));
        }

        [Fact]
        public void FundAllocationOfMFIPOWritesTheRequestsOnBothDatabases()
        {
            // With the first flag true, each database gets one request and two allocation rows,
            // crediting the target and debiting the source by 3 scaled to 300, and nothing is
            // queued.
            Assert.Equal("Y", new clsFundAllocation().FundAllocation(strTxn, strManager, Db.Odin, Db.PG, Db.WA, strUser, "G1", "7", "8", 3, "FA", true, false));

            foreach (string strDatabase in new[] { "oms", "pg" })
            {
                Assert.Equal(1, Count(strDatabase, "PG_t_FundWithdrawalRequest"));
                Assert.Equal("8:300 7:-300", Allocations(strDatabase, strTxn));
            }
            Assert.Empty(MessageTests.QueuedMessages());

            string strSameProductTxn = strTxn + "S";
            // When source and target are the same product, only the single credit row 7:300 is
            // written.
            Assert.Equal("Y", new clsFundAllocation().FundAllocation(strSameProductTxn, strManager, Db.Odin, Db.PG, Db.WA, strUser, "G1", "7", "7", 3, "FA", false, false));
            Assert.Equal("7:300", Allocations("pg", strSameProductTxn));
        }

        [Fact]
        public void FundAllocationsWriteNothingWhenTheManagerOrThePeriodicityIsUnknown()
        {
            // Each call returns N: first for an unregistered manager, then with code 3 as source
            // in both methods. The checks below confirm that none of them wrote a request or a
            // message.
            Assert.Equal("N", new clsFundAllocation().FundAllocation(strTxn, Db.NewId("M"), Db.Odin, Db.PG, Db.WA, strUser, "G1", "1", "2", 3, "FA", true, false));
            Assert.Equal("N", new clsFundAllocation().FundAllocation(strTxn, strManager, Db.Odin, Db.PG, Db.WA, strUser, "G1", "3", "2", 3, "FA", true, false));
            Assert.Equal("N", new clsFundAllocation().AutoFundAllocation(strTxn, strManager, Db.Odin, Db.PG, Db.WA, strUser, "G1", "3", "1", 3, "AA", true, false));

            Assert.Equal(0, Count("oms", "PG_t_FundWithdrawalRequest") + Count("pg", "PG_t_FundWithdrawalRequest"));
            Assert.Empty(MessageTests.QueuedMessages());
        }

        [Fact]
        public void FundAllocationThatCannotSendKeepsTheRequestItCommitted()
        {
            // A null group id keeps the message out of the queue, yet the call returns Y and the
            // request stays committed in both databases.
            Assert.Equal("Y", new clsFundAllocation().FundAllocation(strTxn, strManager, Db.Odin, Db.PG, Db.WA, strUser, null, "1", "2", 3, "FA", true, false));

            Assert.Equal(1, Count("oms", "PG_t_FundWithdrawalRequest"));
            Assert.Equal(1, Count("pg", "PG_t_FundWithdrawalRequest"));
            Assert.Empty(MessageTests.QueuedMessages());
        }

        [Fact]
        public void AutoFundAllocationMovesTheFundsOrNothingWhenTheSourceIsShort()
        {
            // Moving 20, scaled to 2000, takes product 7 from 5000 to 3000 and product 8 from 100
            // to 2100 in both databases.
            Assert.Equal("Y", new clsFundAllocation().AutoFundAllocation(strTxn, strManager, Db.Odin, Db.PG, Db.WA, strUser, "G1", "7", "8", 20, "AA", true, false));

            foreach (string strDatabase in new[] { "oms", "pg" })
            {
                Assert.Equal(1, Count(strDatabase, "PG_t_FundWithdrawalRequest"));
                Assert.Equal(3000, Balance(strDatabase, 7));
                Assert.Equal(2100, Balance(strDatabase, 8));
            }

            // 30.01 scales to 3001, more than the 3000 left on product 7, so the call returns N
            // and neither the request count nor the balance changes.
            Assert.Equal("N", new clsFundAllocation().AutoFundAllocation(strTxn, strManager, Db.Odin, Db.PG, Db.WA, strUser, "G1", "7", "8", 30.01, "AA", true, false));
            foreach (string strDatabase in new[] { "oms", "pg" })
            {
                Assert.Equal(1, Count(strDatabase, "PG_t_FundWithdrawalRequest"));
                Assert.Equal(3000, Balance(strDatabase, 7));
            }
        }

        [Fact]
        public void AutoFundAllocationSendsTheNegatedAmountToTheManager()
        {
            Assert.Equal("Y", new clsFundAllocation().AutoFundAllocation(strTxn, strManager, Db.Odin, OneConnection(Db.PG), OneConnection(Db.WA), strUser, "G1", "2", "1", 4, "AA", false, false));

            Assert.Equal("10.0.0.5", Db.Scalar("pg", "SELECT sManagerVersion FROM PG_t_FundWithdrawalRequest WHERE sTxnRefNo = $1", strTxn));
            byte[] bMessage = Assert.Single(MessageTests.QueuedMessages());
            Assert.Equal(3, BitConverter.ToInt64(bMessage, 114));
            Assert.Equal(-400, BitConverter.ToDouble(bMessage, 174));
            Assert.Equal("Y", new clsFundAllocation().AutoFundAllocation(strTxn + "2", strManager, Db.Odin, OneConnection(Db.PG), OneConnection(Db.WA), strUser, "G1", "2", "1", 1, "AA", false, false));
        }

        [Fact]
        public void CheckResponseIsYWhenConfirmedNAfterThePollsAndEWhenTheQueryFails()
        {
            // Both classes read a row in oms RMS_t_PGTransaction for the reference as
            // confirmation.
            Db.Execute("oms", "INSERT INTO RMS_t_PGTransaction (sTxnRefNo) VALUES ($1)", strTxn);
            Assert.Equal("Y", new clsFundAllocation().CheckResponse(strTxn, Db.Odin, Db.PG));
            Assert.Equal("Y", new clsPGFundAllocation().CheckResponse(strTxn, Db.Odin, Db.PG));

            string strUnconfirmed = Db.NewId("T");
            // Without that row both classes answer N, and each logs one PG_t_OMSError row in pg
            // for the reference, two in all.
            Assert.Equal("N", new clsFundAllocation().CheckResponse(strUnconfirmed, Db.Odin, Db.PG));
            Assert.Equal("N", new clsPGFundAllocation().CheckResponse(strUnconfirmed, Db.Odin, Db.PG));
            Assert.Equal(2L, Db.Scalar("pg", "SELECT count(*) FROM PG_t_OMSError WHERE sTxnRefNo = $1", strUnconfirmed));

            // Pointing the oms string at a database that does not exist makes the query fail,
            // which both classes report as E.
            string strNoDatabase = Db.Odin.Replace("Initial Catalog=oms", "Initial Catalog=missing");
            Assert.Equal("E", new clsFundAllocation().CheckResponse(strTxn, strNoDatabase, Db.PG));
            Assert.Equal("E", new clsPGFundAllocation().CheckResponse(strTxn, strNoDatabase, Db.PG));
        }
    }
}
