/*
 * Checks the lookup methods against rows that each test seeds under fresh keys through Db.Execute.
 * Several asserts call clsFundAllocation and clsPGFundAllocation with the same arguments and
 * expect the same results, including the -1 or "-1" returned when nothing matches.
 */
using System.Data;
using RMSComp;
using Xunit;

namespace RMSComp.Tests
{
    public class LookupTests
    {
        /// <summary>
        /// The four values go in column order, and the asserts treat them as user, group, product
        /// code and balance.
        /// </summary>
        private const string BalanceSql = "INSERT INTO PG_t_ProductBalance VALUES ($1, $2, $3, $4)";

        [Fact]
        public void ProductBalanceIsOfOneProductOrOfAllAndMinusOneForAnUnknownUser()
        {
            string strUser = Db.NewId("U");
            Db.Execute("oms", BalanceSql, strUser, "G1", 1, 100.0);
            Db.Execute("oms", BalanceSql, strUser, "G1", 2, 250.0);
            Db.Execute("oms", BalanceSql, strUser, "G2", 2, 40.0);

            // Product 2 with no group sums across groups: 250 from G1 plus 40 from G2 gives 290.
            Assert.Equal(290, new clsFundAllocation().ProductBalance(Db.Odin, strUser, 2));
            // Product code 0 sums every row of the user: 100 + 250 + 40 = 390. With group G1, two
            // lines below, it is 100 + 250 = 350.
            Assert.Equal(390, new clsPGFundAllocation().ProductBalance(Db.Odin, strUser, 0));
            Assert.Equal(40, new clsFundAllocation().ProductBalance(Db.Odin, strUser, 2, "G2"));
            Assert.Equal(350, new clsPGFundAllocation().ProductBalance(Db.Odin, strUser, 0, "G1"));
            Assert.Equal(-1, new clsFundAllocation().ProductBalance(Db.Odin, Db.NewId("U"), 1));
            Assert.Equal(-1, new clsPGFundAllocation().ProductBalance(Db.Odin, Db.NewId("U"), 1, "G1"));
        }

        [Fact]
        public void GroupWiseProductBalanceIsTheLeastOverMappedPeriodicitiesOrTheMFIPOBalance()
        {
            string strUser = Db.NewId("U"), strVersion = Db.NewId("V");
            // Product 4 maps to 1 and 2 here, so only those G1 fund rows count. The least of 500
            // and 300 is 300, and the 50 row and the G2 row drop out.
            Db.Execute("pg", "INSERT INTO PG_m_MappedPeriodicity VALUES (4, $1, 1), (4, $1, 2)", strVersion);
            Db.Execute("oms", "INSERT INTO RMS_t_Funds VALUES ($1, 'G1', 1, 500), ($1, 'G1', 2, 300), ($1, 'G1', 3, 50), ($1, 'G2', 2, 10)", strUser);
            Db.Execute("pg", BalanceSql, strUser, "G1", 7, 700.0);

            clsFundAllocation objAllocation = new clsFundAllocation();
            Assert.Equal(300, objAllocation.ProductBalance(Db.Odin, strUser, 4, "G1", Db.PG, strVersion));
            // Product 7 has no mapping, so the balance row seeded in the pg database gives 700.
            // Product 5 has neither and gives -1.
            Assert.Equal(700, objAllocation.ProductBalance(Db.Odin, strUser, 7, "G1", Db.PG, strVersion));
            Assert.Equal(-1, objAllocation.ProductBalance(Db.Odin, strUser, 5, "G1", Db.PG, strVersion));
        }

        [Fact]
        public void GetManagerStatusReadsTheManagerOrMinusOne()
        {
            string strManager = Db.NewId("M");
            Db.Execute("pg", "INSERT INTO PG_m_Manager VALUES ($1, 'Inactive', 'D1')", strManager);

            Assert.Equal("Inactive", new clsFundAllocation().GetManagerStatus(Db.PG, strManager));
            Assert.Equal("Inactive", new clsPGFundAllocation().GetManagerStatus(Db.PG, strManager));
            Assert.Equal("-1", new clsFundAllocation().GetManagerStatus(Db.PG, Db.NewId("M")));
            Assert.Equal("-1", new clsPGFundAllocation().GetManagerStatus(Db.PG, Db.NewId("M")));
        }

        [Fact]
        public void PGPrioritySettingsSelectByFlagAndGroup()
        {
            string strUser = Db.NewId("U");
            Db.Execute("pg", "INSERT INTO PG_t_PrioritySettings VALUES ($1, 'G1', 1, 2, 'Y'), ($1, 'G2', 7, 1, 'Y'), ($1, 'G1', 8, 3, 'N')", strUser);

            DataTable dtActive = new clsFundAllocation().PGPrioritySettings(Db.PG, strUser, "Y");
            // Active rows come back ordered by the fourth column: product 7 with 1 comes before
            // product 1 with 2, and the 'N' row is left out.
            Assert.Equal(new object[] { 7, 1 }, new[] { dtActive.Rows[0]["nProductCode"], dtActive.Rows[1]["nProductCode"] });
            DataTable dtInactive = new clsPGFundAllocation().PGPrioritySettings(Db.PG, strUser, "N");
            Assert.Equal(8, Assert.Single(dtInactive.Select()).Field<int>("nProductCode"));
            Assert.Equal(1, Assert.Single(new clsFundAllocation().PGPrioritySettings(Db.PG, strUser, "Y", "G1").Select()).Field<int>("nProductCode"));
            Assert.Equal(7, Assert.Single(new clsPGFundAllocation().PGPrioritySettings(Db.PG, strUser, "Y", "G2").Select()).Field<int>("nProductCode"));
        }

        [Fact]
        public void UniqueRefrenceNoGivesANewNumberEachCall()
        {
            // The result is parsed as long, so the reference must be an integer string. The second
            // call, from the other class, must return a larger one.
            long lngFirst = long.Parse(new clsFundAllocation().UniqueRefrenceNo(Db.PG));
            long lngSecond = long.Parse(new clsPGFundAllocation().UniqueRefrenceNo(Db.PG));

            Assert.True(lngSecond > lngFirst);
        }

        [Fact]
        public void UserDetailsReadsTheUserOfAllGroupsOrOfOne()
        {
            string strUser = Db.NewId("U");
            Db.Execute("wa", "INSERT INTO WA_m_User VALUES ($1, 'G1', 'Asha', 'a@x'), ($1, 'G2', 'Asha G2', 'a2@x')", strUser);

            // Without a group, both the G1 and G2 rows of the user come back; with "G2", only that
            // row does.
            Assert.Equal(2, new clsFundAllocation().UserDetails(Db.WA, strUser).Rows.Count);
            Assert.Equal("Asha G2", Assert.Single(new clsFundAllocation().UserDetails(Db.WA, strUser, "G2").Select())["sUserName"]);
        }
    }
}
