/*
 * Tests pushes from fee reimbursements to expense reimbursements and from fee requests to goods
 * requests, against rows the constructor seeds for every test. Each test writes source bills with
 * Reimbursement or raw SQL, starts a push or an audit through the DbTest helpers Example or Run,
 * and reads the target rows back as one '|'-joined string through Expense or Scalar. Customers 500
 * and 600 belong to orgs 9 and 8, and only org 9 has the auto-push parameter set to true, so the
 * org a bill lands in decides whether an audit pushes it.
 */
using System;
using System.IO;
using Kingdee.BOS.Core.DynamicForm;
using Xunit;

namespace MemPlugIns.Tests
{
    /// <summary>J9, J12 and J6 with the automatic push: bills pushed by convert rule.</summary>
    public class ConvertTests : DbTest
    {
        public ConvertTests()
        {
            // The expectations below are traced from these rows: org 9's defaults row matches the
            // expected local currency 1 and exchange type 3, the rate row matches 6.5 from
            // currency 7 to 1, the XML parameter matches proposer 42, and the second currency
            // column is the one the digits test updates.
            this.Sql("INSERT INTO T_BD_CUSTOMER VALUES (500, 9), (600, 8);" +
                "INSERT INTO T_BAS_ORGPARAMETER (FORGID, FFORMID, FKEY, FVALUE) VALUES (9, 'MEM_SYSPARAMETER', 'FIsAutoPushER', 'true'), (8, 'MEM_SYSPARAMETER', 'FIsAutoPushER', 'false');" +
                "INSERT INTO T_BAS_ORGDEFAULT VALUES (9, 1, 3);" +
                "INSERT INTO T_BD_CURRENCY VALUES (1, 2), (7, 3);" +
                "INSERT INTO T_BD_RATE VALUES (9, 7, 1, 6.5);" +
                "INSERT INTO T_ESS_SYSTEM_PARAMETER VALUES (101, '<Parameters><feeRequestStaff>42</feeRequestStaff></Parameters>')");
        }

        /// <summary>A submitted reimbursement in currency 7 with a 13% VAT invoice; entries: "(request entry id, reimbursed, approved), ...".</summary>
        private void Reimbursement(long id, string billType, long customer, string entries, string bankAccount = "'6222'")
        {
            // The org comes from the customer, so customer 500 puts the bill in org 9 and 600 puts
            // it in org 8. Entry keys come from seq_bill_key, the sequence DataStore uses for new
            // bills. The invoice and recipient get keys id*10 and id*10+1 (30 and 31 for bill 3),
            // so bills with different ids never clash. bankAccount is spliced in as SQL, so
            // callers pass it quoted or as NULL.
            this.Sql("INSERT INTO T_MEM_FEEREIMBURSE (FID, FBILLNO, FDOCUMENTSTATUS, FBILLTYPEID, FSETTLECUSTID, FPAYWAYID, FORGID, FCURRENCYID) " +
                $"VALUES ({id}, 'RB{id}', 'B', '{billType}', {customer}, 4, (SELECT FUSEORGID FROM T_BD_CUSTOMER WHERE FCUSTID = {customer}), 7);" +
                $"INSERT INTO T_MEM_FEEREIMBURSEENTRY SELECT nextval('seq_bill_key'), {id}, v.* FROM (VALUES {entries}) v;" +
                $"INSERT INTO T_MEM_FEEREIM_INVOICE VALUES ({id * 10}, {id}, '1', 13);" +
                $"INSERT INTO T_MEM_FEEREIM_RECIPIENT (FENTRYID, FID, FBANKACCOUNT, FBANKBRANCH, FBANKACCOUNTNAME) VALUES ({id * 10 + 1}, {id}, {bankAccount}, 'Branch', 'Zhang')");
        }

        private object Expense(string columns)
        {
            // The join gives one row per entry, so the tests that use this method keep to one
            // expense bill with one entry. concat_ws skips NULL arguments.
            return this.Scalar($"SELECT concat_ws('|', {columns}) FROM T_ER_EXPENSEREIMB T0 JOIN T_ER_EXPENSEREIMBENTRY T1 ON T1.FID = T0.FID");
        }

        [Fact]
        public void PushFillsTheExpenseReimbursement()
        {
            this.Reimbursement(3, "FYBXD01_SYS", 500, "(11, 113, 113)");
            Assert.Equal(0, this.Example("MEM_FeeReimburse", "Push", "ER_ExpReimbursement", "3"));
            // Traced: 9 is customer 500's org, 7 is the source currency, 1 and 3 come from org 9's
            // defaults, 6.5 from the rate row, 42 from the staff parameter, 4 from the pay way,
            // and the last three from the recipient row.
            Assert.Equal("9|7|1|3|6.5|42|4|Branch|Zhang|6222", this.Expense("FEXPENSEORGID, FCURRENCYID, FLOCCURRENCYID, FEXCHANGETYPEID, " +
                "trim_scale(FEXCHANGERATE), FPROPOSERID, FPAYSETTLLETYPEID, FBANKBRANCHT, FBANKACCOUNTNAMET, FBANKACCOUNTT"));
            // 113 including 13% VAT splits into tax 113*13/113 = 13 and 100 without tax. Invoice
            // type '1' is copied from the invoice row.
            Assert.Equal("113|13|13|100|1", this.Expense("trim_scale(FEXPENSEAMOUNT), trim_scale(FTAXRATE), trim_scale(FTAXAMT), trim_scale(FTAXSUBMITAMT), FINVOICETYPE"));
        }

        [Theory]
        [InlineData(true, "13.058|100.442")]
        [InlineData(false, "13.06|100.44")]
        public void TaxSplitRoundsByTheDigitsOfTheOrgCurrencyOrElseTwo(bool orgHasDefaults, string split)
        {
            // 113.5 at 13% gives a tax of 13.0575. With 3 digits that is 13.058, leaving 100.442.
            // Without org defaults the expected split is 13.06 and 100.44, which means 2 digits.
            this.Sql("UPDATE T_BD_CURRENCY SET FAMOUNTDIGITS = 3 WHERE FCURRENCYID = 1");
            if (!orgHasDefaults)
            {
                this.Sql("DELETE FROM T_BAS_ORGDEFAULT");
            }
            this.Reimbursement(3, "FYBXD01_SYS", 500, "(11, 113.5, 113.5)");
            Assert.Equal(0, this.Example("MEM_FeeReimburse", "Push", "ER_ExpReimbursement", "3"));
            Assert.Equal(split, this.Expense("trim_scale(FTAXAMT), trim_scale(FTAXSUBMITAMT)"));
        }

        [Fact]
        public void PushOfSeveralBillsFillsEachFromItsOwnSource()
        {
            this.Reimbursement(3, "FYBXD01_SYS", 500, "(11, 113, 113)");
            this.Reimbursement(4, "FYBXD01_SYS", 600, "(12, 50, 50)", "'6333'");
            Assert.Equal(0, this.Example("MEM_FeeReimburse", "Push", "ER_ExpReimbursement", "3", "4"));
            // Ordering by FID shows that each target took the bank account of its own source, 6222
            // for bill 3 and 6333 for bill 4.
            Assert.Equal("6222,6333", this.Scalar("SELECT string_agg(FBANKACCOUNTT, ',' ORDER BY FID) FROM T_ER_EXPENSEREIMB"));
        }

        [Fact]
        public void ProposerIsZeroWithoutTheSystemParameter()
        {
            this.Sql("DELETE FROM T_ESS_SYSTEM_PARAMETER");
            this.Reimbursement(3, "FYBXD01_SYS", 500, "(11, 113, 113)");
            Assert.Equal(0, this.Example("MEM_FeeReimburse", "Push", "ER_ExpReimbursement", "3"));
            // With the parameter table empty, the test expects proposer 0 instead of 42.
            Assert.Equal("0", this.Expense("FPROPOSERID"));
        }

        [Fact]
        public void PushMakesOneGoodsRowPerGoodsLineWithTheOpenQuantity()
        {
            this.Sql("INSERT INTO T_MEM_FEEREQUEST (FID, FDOCUMENTSTATUS) VALUES (1, 'C'), (2, 'C');" +
                "INSERT INTO T_MEM_FEEREQUESTENTRY (FENTRYID, FID, FSTARTTIME, FENDTIME) VALUES (11, 1, '2026-01-01', '2026-12-31'), (12, 1, '2026-01-01', '2026-12-31'), (21, 2, '2026-01-01', '2026-12-31');" +
                "INSERT INTO T_MEM_FEEREQUESTGOODS (FDETAILID, FENTRYID, FQTY, FBASEQTY, FLINKEDQTY, FLINKEDBASEQTY) VALUES (111, 11, 10, 10, 4, 4), (112, 11, 3, 3, 0, 0), (211, 21, 5, 5, 0, 0)");
            // Rows are ordered by FENTRYID, so rows from a later push come last, which is why the
            // second check uses EndsWith.
            string rows = "SELECT string_agg(concat_ws('|', FSRCENTRYID, FSRCSUBENTRYID, trim_scale(FQTY), FSTARTDATE::date, FENDDATE::date), ';' ORDER BY FENTRYID) FROM T_MEM_GOODSREQUESTENTRY";
            Assert.Equal(0, this.Example("MEM_FeeRequest", "Push", "MEM_GoodsRequest", "1", "2"));
            Assert.Equal("11|111|6|2026-01-01|2026-12-31;11|112|3|2026-01-01|2026-12-31;21|211|5|2026-01-01|2026-12-31", this.Scalar(rows));
            Assert.Equal(0, this.Example("MEM_FeeRequest", "Push", "MEM_GoodsRequest", "1"));
            // The test expects a second push of bill 1 alone to add rows with 4 and 0 after the
            // three rows of the first push.
            Assert.EndsWith(";11|111|4|2026-01-01|2026-12-31;11|112|0|2026-01-01|2026-12-31", (string)this.Scalar(rows));
        }

        [Fact]
        public void AuditPushesASubmittedExpenseReimbursementOnlyWhereTheOrgAsksForIt()
        {
            this.Reimbursement(3, "FYBXD01_SYS", 500, "(11, 113, 113)");
            this.Reimbursement(4, "FYBXD01_SYS", 600, "(12, 50, 50)");
            // Bill 3 is in org 9 (auto push true) and bill 4 is in org 8 (false). Expense then
            // reads a single expense bill from org 9, saved in status B with amount 113.
            IOperationResult result = this.Run("MEM_FeeReimburse", "Audit", 3, 4);
            Assert.True(result.IsSuccess);
            Assert.Equal("9|B|113", this.Expense("FEXPENSEORGID, FDOCUMENTSTATUS, trim_scale(FEXPENSEAMOUNT)"));
            long expenseId = Convert.ToInt64(this.Scalar("SELECT FID FROM T_ER_EXPENSEREIMB"));
            // The pushed bill's key is expected among the audit's operate results, marked as a
            // success.
            Assert.Contains(result.OperateResult, r => Convert.ToInt64(r.PKValue) == expenseId && r.SuccessStatus);
        }

        [Theory]
        [InlineData("FYBXD01_SYS", "FYBXD001_SYS")]
        [InlineData("FYBXD09_SYS", "FYBXD002_SYS")]
        public void AuditPushTakesTheTargetBillTypeFromTheMapOfTheSourceTypeOrAll(string sourceType, string targetType)
        {
            // The expected target type comes from the source bill type: FYBXD01_SYS maps to
            // FYBXD001_SYS, and FYBXD09_SYS is expected to get FYBXD002_SYS.
            this.Reimbursement(3, sourceType, 500, "(11, 113, 113)");
            Assert.True(this.Run("MEM_FeeReimburse", "Audit", 3).IsSuccess);
            Assert.Equal(targetType, this.Scalar("SELECT FBILLTYPEID FROM T_ER_EXPENSEREIMB"));
        }

        [Fact]
        public void AuditPushTakesTheRuleOfItsNameWhereTheFormsHaveMore()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Metadata", "ConvertRules.json");
            string rules = File.ReadAllText(file);
            // This puts an extra rule named Other, for the same source and target forms, in front
            // of the existing ones by cutting off the array's opening '['. That only works if the
            // file starts with '['.
            File.WriteAllText(file, "[{ \"Id\": \"Other\", \"SourceFormId\": \"MEM_FeeReimburse\", \"TargetFormId\": \"ER_ExpReimbursement\" }," + rules.TrimStart().Substring(1));
            try
            {
                this.Reimbursement(3, "FYBXD01_SYS", 500, "(11, 113, 113)");
                Assert.True(this.Run("MEM_FeeReimburse", "Audit", 3).IsSuccess);
                // The target type is still FYBXD001_SYS, so the extra rule named Other is expected
                // to be passed over.
                Assert.Equal("FYBXD001_SYS", this.Scalar("SELECT FBILLTYPEID FROM T_ER_EXPENSEREIMB"));
            }
            finally
            {
                // The rules file is restored even if an assert fails, so later tests read the
                // original file.
                File.WriteAllText(file, rules);
            }
        }

        [Fact]
        public void AFailedPushIsReportedUnderMinusThreeAndTheAuditStands()
        {
            // The NULL bank account is expected to make the push fail. The failure is reported
            // under key -3, no expense bill is written, and the source bill still ends up audited
            // with status C.
            this.Reimbursement(3, "FYBXD01_SYS", 500, "(11, 113, 113)", "NULL");
            IOperationResult result = this.Run("MEM_FeeReimburse", "Audit", 3);
            OperateResult failed = Assert.Single(result.OperateResult, r => !r.SuccessStatus);
            Assert.Equal(-3, failed.PKValue);
            Assert.Equal(0, this.Number("SELECT COUNT(*) FROM T_ER_EXPENSEREIMB"));
            Assert.Equal("C", this.Scalar("SELECT FDOCUMENTSTATUS FROM T_MEM_FEEREIMBURSE WHERE FID = 3"));
        }
    }
}
