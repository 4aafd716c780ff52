/*
 * Checks the submit, audit, un-audit and withdraw operations of fee reimbursements against three
 * audited fee requests that are seeded before each test. Each test inserts reimbursements whose
 * entries point at request entries and runs one operation through Run. It then reads back the bill
 * status, the reimbursed, approved and unapproved amounts on the request entries, and the
 * reimbursement status of each request.
 */
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Xunit;

namespace MemPlugIns.Tests
{
    /// <summary>J5 to J8: submit, audit (without the automatic push), un-audit and cancel of fee reimbursements.</summary>
    public class FeeReimburseTests : DbTest
    {
        public FeeReimburseTests()
        {
            // Request 1 has entries 11 (100) and 12 (50), request 2 has entry 21 (40) and request
            // 3 has entry 31 (30); these apply amounts decide every request status expected below.
            this.Sql("INSERT INTO T_MEM_FEEREQUEST (FID, FDOCUMENTSTATUS) VALUES (1, 'C'), (2, 'C'), (3, 'C');" +
                "INSERT INTO T_MEM_FEEREQUESTENTRY (FENTRYID, FID, FAPPLYAMOUNT) VALUES (11, 1, 100), (12, 1, 50), (21, 2, 40), (31, 3, 30)");
        }

        /// <summary>entries: "(request entry id, reimbursed, approved), ...".</summary>
        private void Reimbursement(long id, string status, string invoiceType, string entries)
        {
            this.Sql($"INSERT INTO T_MEM_FEEREIMBURSE (FID, FDOCUMENTSTATUS) VALUES ({id}, '{status}');" +
                $"INSERT INTO T_MEM_FEEREIM_INVOICE VALUES ({id * 10}, {id}, '{invoiceType}', 13)");
            // An empty list adds no entry rows, because VALUES needs at least one row; entry ids
            // come from seq_bill_key.
            if (entries.Length > 0)
            {
                this.Sql($"INSERT INTO T_MEM_FEEREIMBURSEENTRY SELECT nextval('seq_bill_key'), {id}, v.* FROM (VALUES {entries}) v");
            }
        }

        private string Status(long id)
        {
            return (string)this.Scalar($"SELECT FDOCUMENTSTATUS FROM T_MEM_FEEREIMBURSE WHERE FID = {id}");
        }

        private string RequestStatus(long id)
        {
            return (string)this.Scalar($"SELECT FREIMBURSESTATUS FROM T_MEM_FEEREQUEST WHERE FID = {id}");
        }

        private decimal[] Amounts(long entryId)
        {
            // The three amounts are joined into one text value so that a single scalar query
            // returns them; they are then split and parsed in column order.
            string columns = "FREIMBURSEDAMOUNT || ',' || FAPPROVEDAMOUNT || ',' || FUNAPPROVEDAMOUNT";
            return ((string)this.Scalar($"SELECT {columns} FROM T_MEM_FEEREQUESTENTRY WHERE FENTRYID = {entryId}")).Split(',').Select(decimal.Parse).ToArray();
        }

        [Theory]
        [InlineData("A", "D", true)]
        [InlineData("D", "C", false)]
        public void SubmitTakesSavedAndReauditedBillsOrFailsTheWholeBatch(string first, string second, bool passes)
        {
            this.Reimbursement(5, first, "0", string.Empty);
            this.Reimbursement(6, second, "0", string.Empty);
            IOperationResult result = this.Run("MEM_FeeReimburse", "Submit", 5, 6);
            Assert.Equal(passes, result.IsSuccess);
            Assert.Equal(passes ? 0 : 2, result.ValidationErrors.Count);
            // In the failing case the 'C' bill makes both bills report an error, and bill 5 keeps
            // 'D' even though that status passes in the other case.
            Assert.Equal(passes ? "B" : first, this.Status(5));
        }

        [Fact]
        public void AuditAddsTheAmountsToTheRequestEntriesAndSetsTheRequestStatus()
        {
            // Entry 11 gets 60+40 reimbursed and 50+40 approved, which gives 100, 90 and 10
            // unapproved. Request 1 still has entry 12 untouched, request 2 is covered in full by
            // 40 and request 3 gets 0, so the three requests end in three different statuses.
            this.Reimbursement(5, "B", "0", "(11, 60, 50), (11, 40, 40), (21, 40, 40), (31, 0, 0)");
            Assert.True(this.Run("MEM_FeeReimburse", "Audit", 5).IsSuccess);
            Assert.Equal("C", this.Status(5));
            Assert.Equal(new[] { 100m, 90m, 10m }, this.Amounts(11));
            Assert.Equal(new[] { "BFBX", "YBX", "WBX" }, new[] { 1, 2, 3 }.Select(id => this.RequestStatus(id)));
        }

        [Theory]
        [InlineData("(11, 100, 90)", "发票类型为增值税发票时，每条分录的核准金额必须等于报销金额")]
        [InlineData("(11, 100, 50), (12, 50, 100)", "发票类型为增值税发票时，每条分录的核准金额必须等于报销金额")]
        [InlineData("", "营销费用报销单无关联申请单ID，审核不通过")]
        [InlineData("(11, 100, 100)", null)]
        public void AuditOfAVatInvoiceNeedsEqualSumsAndEveryBillNeedsEntries(string entries, string message)
        {
            // With invoice type 1, each failing case expects two errors that carry the same
            // message and no amount added to entry 11. An empty entry list gives the other
            // message, and (11, 100, 100) passes and adds 100.
            this.Reimbursement(5, "B", "1", entries);
            this.Reimbursement(6, "B", "1", "(12, 10, 10)");
            IOperationResult result = this.Run("MEM_FeeReimburse", "Audit", 5, 6);
            Assert.Equal(message == null, result.IsSuccess);
            Assert.All(result.ValidationErrors, e => Assert.Equal(message, e.Message));
            Assert.Equal(message == null ? 0 : 2, result.ValidationErrors.Count);
            Assert.Equal(message == null ? 100m : 0m, this.Amounts(11)[0]);
        }

        [Fact]
        public void UnAuditSubtractsTheAmountsAndRecomputesTheRequestStatus()
        {
            this.Sql("UPDATE T_MEM_FEEREQUESTENTRY SET FREIMBURSEDAMOUNT = 100, FAPPROVEDAMOUNT = 90, FUNAPPROVEDAMOUNT = 10 WHERE FENTRYID = 11;" +
                "UPDATE T_MEM_FEEREQUESTENTRY SET FREIMBURSEDAMOUNT = 20, FAPPROVEDAMOUNT = 20 WHERE FENTRYID = 12;" +
                "UPDATE T_MEM_FEEREQUESTENTRY SET FREIMBURSEDAMOUNT = 80, FAPPROVEDAMOUNT = 80 WHERE FENTRYID = 21;" +
                "UPDATE T_MEM_FEEREQUESTENTRY SET FREIMBURSEDAMOUNT = 30, FAPPROVEDAMOUNT = 30 WHERE FENTRYID = 31");
            // The stored totals on entry 11 equal this bill's amounts, so un-audit brings it to 0,
            // 0, 0. Entry 21 drops from 80 to 40, its full apply amount, and entry 31 drops from
            // 30 to 0, which gives the same three statuses as the audit test.
            this.Reimbursement(5, "C", "0", "(11, 60, 50), (11, 40, 40), (21, 40, 40), (31, 30, 30)");
            Assert.True(this.Run("MEM_FeeReimburse", "UnAudit", 5).IsSuccess);
            Assert.Equal("D", this.Status(5));
            Assert.Equal(new[] { 0m, 0m, 0m }, this.Amounts(11));
            Assert.Equal(new[] { "BFBX", "YBX", "WBX" }, new[] { 1, 2, 3 }.Select(id => this.RequestStatus(id)));
        }

        [Fact]
        public void UnAuditFailsTheWholeBatchWhenABillIsNotAudited()
        {
            this.Reimbursement(5, "C", "0", "(11, 100, 90)");
            this.Reimbursement(6, "B", "0", "(21, 40, 40)");
            IOperationResult result = this.Run("MEM_FeeReimburse", "UnAudit", 5, 6);
            // Only bill 6 is not audited, yet both bills get an error and bill 5 stays 'C'.
            Assert.Equal(new[] { "5", "6" }, result.ValidationErrors.Select(e => e.BillPKID));
            Assert.Equal("C", this.Status(5));
        }

        [Fact]
        public void CancelAssignWithdrawsASubmittedBill()
        {
            this.Reimbursement(5, "B", "0", "(11, 100, 90)");
            Assert.True(this.Run("MEM_FeeReimburse", "CancelAssign", 5).IsSuccess);
            Assert.Equal("D", this.Status(5));
        }
    }
}
