/*
 * Checks how audits, un-audits, saves and deletes of other bills update fee reimbursements, goods
 * requests and fee request goods lines. Payment bills and stock issues reach their target entries
 * through T_BF_INSTANCEENTRY link rows. Goods request entries point at a fee request goods line
 * through FSRCSUBENTRYID. Each test seeds bills with the helpers, runs one operation, and reads
 * back paid amounts and statuses, out statuses or linked quantities.
 */
using System;
using Kingdee.BOS.Core.DynamicForm;
using Xunit;

namespace MemPlugIns.Tests
{
    /// <summary>J10, J11, J13 to J16: write-backs from payment bills, stock issues and goods requests.</summary>
    public class WriteBackTests : DbTest
    {
        private void Reimbursement(long id, int paid, int approved)
        {
            // The entry id is ten times the bill id (5 gives 50), and the recipient row holds the
            // paid and approved pay amounts.
            this.Sql($"INSERT INTO T_MEM_FEEREIMBURSE (FID, FDOCUMENTSTATUS) VALUES ({id}, 'C');" +
                $"INSERT INTO T_MEM_FEEREIMBURSEENTRY (FENTRYID, FID) VALUES ({id * 10}, {id});" +
                $"INSERT INTO T_MEM_FEEREIM_RECIPIENT (FENTRYID, FID, FPAIDAMOUNT, FAPPROVEDPAYAMOUNT) VALUES ({id * 10 + 1}, {id}, {paid}, {approved})");
        }

        /// <summary>A payment bill with one source entry per (amount, reimbursement entry), linked to that entry.</summary>
        private void PayBill(long id, params (int Amount, long ReimbursementEntryId)[] sources)
        {
            this.Sql($"INSERT INTO T_AP_PAYBILL VALUES ({id}, 'PAY{id}', 'B')");
            for (int i = 0; i < sources.Length; i++)
            {
                // The source entry and its link row share the id id*10+i; each link row names the
                // reimbursement entry as source and the payment source entry as target.
                this.Sql($"INSERT INTO T_AP_PAYBILLSRCENTRY VALUES ({id * 10 + i}, {id}, {sources[i].Amount});" +
                    $"INSERT INTO T_BF_INSTANCEENTRY VALUES ({id * 10 + i}, 'T_MEM_FEEREIMBURSEENTRY', {sources[i].ReimbursementEntryId}, 'T_AP_PAYBILLSRCENTRY', {id * 10 + i})");
            }
        }

        private void FeeRequestGoods(int requested, int linked)
        {
            this.Sql("INSERT INTO T_MEM_FEEREQUEST (FID, FDOCUMENTSTATUS) VALUES (1, 'C');" +
                "INSERT INTO T_MEM_FEEREQUESTENTRY (FENTRYID, FID) VALUES (11, 1);" +
                $"INSERT INTO T_MEM_FEEREQUESTGOODS (FDETAILID, FENTRYID, FQTY, FBASEQTY, FLINKEDQTY, FLINKEDBASEQTY) VALUES (111, 11, {requested}, {requested}, {linked}, {linked})");
        }

        /// <summary>entries: "(entry id, quantity, approved out quantity, source goods line id), ...".</summary>
        private void GoodsRequest(long id, string entries)
        {
            this.Sql($"INSERT INTO T_MEM_GOODSREQUEST (FID, FDOCUMENTSTATUS) VALUES ({id}, 'A');" +
                "INSERT INTO T_MEM_GOODSREQUESTENTRY (FENTRYID, FID, FQTY, FBASEQTY, FAUDITQTY, FSRCENTRYID, FSRCSUBENTRYID) " +
                $"SELECT a, {id}, b, b, c, CASE WHEN d > 0 THEN 11 ELSE 0 END, d FROM (VALUES {entries}) v(a, b, c, d)");
        }

        /// <summary>A stock issue whose entry is linked to the goods request entry.</summary>
        private void StockIssue(long id, long goodsEntryId)
        {
            this.Sql($"INSERT INTO T_STK_MISDELIVERY VALUES ({id}, 'OUT{id}', 'B');" +
                $"INSERT INTO T_STK_MISDELIVERYENTRY VALUES ({id * 10}, {id}, 5);" +
                $"INSERT INTO T_BF_INSTANCEENTRY VALUES ({id}, 'T_MEM_GOODSREQUESTENTRY', {goodsEntryId}, 'T_STK_MISDELIVERYENTRY', {id * 10})");
        }

        private string OutStatus(long goodsRequestId)
        {
            // Joins the entry out statuses in entry order, then '/' and the header out status, so
            // entries 2, 1, 0 with header 1 read '210/1'.
            return (string)this.Scalar($"SELECT string_agg(FOUTSTATUS, '' ORDER BY FENTRYID) || '/' || (SELECT FOUTSTATUS FROM T_MEM_GOODSREQUEST WHERE FID = {goodsRequestId}) FROM T_MEM_GOODSREQUESTENTRY WHERE FID = {goodsRequestId}");
        }

        private decimal Linked()
        {
            // Returns the mean of the two linked quantities, which equals each of them when both
            // hold the same value, as FeeRequestGoods seeds them.
            return this.Number("SELECT FLINKEDQTY + FLINKEDBASEQTY FROM T_MEM_FEEREQUESTGOODS WHERE FDETAILID = 111") / 2;
        }

        [Theory]
        [InlineData(0, "1")]
        [InlineData(30, "2")]
        [InlineData(100, "3")]
        public void PayBillAuditAddsThePaidAmountAndSetsThePayStatus(int amount, string payStatus)
        {
            this.Reimbursement(5, 0, 100);
            this.Reimbursement(6, 0, 100);
            // Only entry 50 of bill 5 is linked, so bill 6 stays untouched. Against 100 approved,
            // payments of 0, 30 and 100 give pay status 1, 2 and 3.
            this.PayBill(7, (amount, 50));
            Assert.True(this.Run("AP_PAYBILL", "Audit", 7).IsSuccess);
            Assert.Equal(amount, this.Number("SELECT FPAIDAMOUNT FROM T_MEM_FEEREIM_RECIPIENT WHERE FID = 5"));
            Assert.Equal(payStatus, this.Scalar("SELECT FREIMBURSESTATUS FROM T_MEM_FEEREIMBURSE WHERE FID = 5"));
            Assert.Equal(DBNull.Value, this.Scalar("SELECT FREIMBURSESTATUS FROM T_MEM_FEEREIMBURSE WHERE FID = 6"));
        }

        [Fact]
        public void PayBillUnAuditTakesEachReimbursementsOwnPaidAmountOffAgain()
        {
            this.Reimbursement(5, 100, 100);
            this.Reimbursement(6, 100, 100);
            this.PayBill(7, (30, 50), (100, 60));
            Assert.True(this.Run("AP_PAYBILL", "UnAudit", 7).IsSuccess);
            // Bill 5 loses its own 30 (100 to 70, status 2) and bill 6 its own 100 (to 0, status
            // 1); trim_scale drops trailing zeros.
            Assert.Equal("70|2;0|1", this.Scalar("SELECT string_agg(trim_scale(FPAIDAMOUNT) || '|' || FREIMBURSESTATUS, ';' ORDER BY T0.FID) FROM T_MEM_FEEREIM_RECIPIENT T0 JOIN T_MEM_FEEREIMBURSE T1 ON T1.FID = T0.FID"));
        }

        [Theory]
        [InlineData(5, 3, 0, "210/1")]
        [InlineData(5, 5, 5, "222/2")]
        [InlineData(0, 0, 0, "000/0")]
        public void StockIssueAuditSetsTheOutStatusOfEveryEntryAndTheHeader(int first, int second, int third, string status)
        {
            // Every entry has quantity 5, so approved out quantities of 5, 3 and 0 read as 2, 1
            // and 0. The header reads 1 when mixed, 2 when all are 2 and 0 when all are 0,
            // although only entry 101 is linked.
            this.GoodsRequest(100, $"(101, 5, {first}, 0), (102, 5, {second}, 0), (103, 5, {third}, 0)");
            this.StockIssue(8, 101);
            Assert.True(this.Run("STK_MisDelivery", "Audit", 8).IsSuccess);
            Assert.Equal(status, this.OutStatus(100));
        }

        [Fact]
        public void StockIssueUnAuditRecalculatesOnlyTheLinkedEntries()
        {
            this.GoodsRequest(100, "(101, 5, 0, 0), (102, 5, 0, 0)");
            this.Sql("UPDATE T_MEM_GOODSREQUESTENTRY SET FOUTSTATUS = '2'; UPDATE T_MEM_GOODSREQUEST SET FOUTSTATUS = '2'");
            this.StockIssue(8, 101);
            Assert.True(this.Run("STK_MisDelivery", "UnAudit", 8).IsSuccess);
            // Entry 101 is linked and has nothing approved, so it drops to 0 and the header drops
            // to 1; unlinked entry 102 keeps 2.
            Assert.Equal("02/1", this.OutStatus(100));
        }

        [Fact]
        public void GoodsRequestSaveSetsTheLinkedQuantityFromEveryGoodsRequest()
        {
            this.FeeRequestGoods(10, 0);
            this.GoodsRequest(100, "(101, 4, 0, 111), (102, 2, 0, 111)");
            this.GoodsRequest(200, "(201, 3, 0, 111)");
            Assert.True(this.Run("MEM_GoodsRequest", "Save", 100).IsSuccess);
            Assert.Equal(9, this.Linked());
        }

        [Fact]
        public void GoodsRequestSaveRefusesMoreThanRequestedAndIsRolledBack()
        {
            this.FeeRequestGoods(10, 0);
            this.GoodsRequest(100, "(101, 6, 0, 111)");
            // Bill 100 already holds 6 of the 10 requested. The push from fee request 1 makes the
            // example exit with 1, no second goods request remains, and the linked quantity stays
            // 0.
            Assert.Equal(1, this.Example("MEM_FeeRequest", "Push", "MEM_GoodsRequest", "1"));
            Assert.Equal(1, this.Number("SELECT COUNT(*) FROM T_MEM_GOODSREQUEST"));
            Assert.Equal(0, this.Linked());
        }

        [Fact]
        public void GoodsRequestDeleteSubtractsOnlyItsOwnQuantities()
        {
            this.FeeRequestGoods(10, 9);
            this.GoodsRequest(100, "(101, 6, 0, 111)");
            this.GoodsRequest(200, "(201, 2, 0, 111), (202, 1, 0, 111)");
            Assert.True(this.Run("MEM_GoodsRequest", "Delete", 200).IsSuccess);
            // Deleting bill 200 subtracts its own 2 + 1 from the seeded 9, which leaves 6, and
            // removes its entries.
            Assert.Equal(6, this.Linked());
            Assert.Equal(0, this.Number("SELECT COUNT(*) FROM T_MEM_GOODSREQUESTENTRY WHERE FID = 200"));
        }
    }
}
