/*
 * Checks the submit, audit, un-audit and withdraw operations of fee requests, each seeded with one
 * entry and fee type 1. When one request in the batch is invalid, submit reports every bill. Audit
 * and un-audit report only the invalid requests, yet they still leave the valid ones at their old
 * status.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Xunit;

namespace MemPlugIns.Tests
{
    /// <summary>J1 to J4: submit, audit, un-audit and cancel of fee requests.</summary>
    public class FeeRequestTests : DbTest
    {
        public FeeRequestTests()
        {
            // Every request uses fee type 1; one test changes its FNEEDEXEC column.
            this.Sql("INSERT INTO T_MEM_FEETYPE VALUES (1, 1)");
        }

        /// <summary>
        /// The default end time lies far ahead, so the audit end-time check stays out of the other
        /// tests; the entry id is ten times the bill id.
        /// </summary>
        private void Request(long id, string status, string endTime = "2099-12-31")
        {
            this.Sql($"INSERT INTO T_MEM_FEEREQUEST (FID, FBILLNO, FDOCUMENTSTATUS, FFEETYPEID) VALUES ({id}, 'FR{id}', '{status}', 1);" +
                $"INSERT INTO T_MEM_FEEREQUESTENTRY (FENTRYID, FID, FENDTIME) VALUES ({id * 10}, {id}, '{endTime}')");
        }

        private string Status(long id)
        {
            return (string)this.Scalar($"SELECT FDOCUMENTSTATUS FROM T_MEM_FEEREQUEST WHERE FID = {id}");
        }

        [Theory]
        [InlineData("A", "D", true)]
        [InlineData("A", "C", false)]
        public void SubmitTakesSavedAndReauditedRequestsOrFailsTheWholeBatch(string first, string second, bool passes)
        {
            this.Request(1, first);
            this.Request(2, second);
            IOperationResult result = this.Run("MEM_FeeRequest", "Submit", 1, 2);
            Assert.Equal(passes, result.IsSuccess);
            // When one bill is in 'C', both ids appear among the errors and request 1 keeps 'A'.
            Assert.Equal(passes ? new string[0] : new[] { "1", "2" }, result.ValidationErrors.Select(e => e.BillPKID));
            Assert.Equal(passes ? "B" : first, this.Status(1));
        }

        [Fact]
        public void AuditApprovesARequestInReview()
        {
            this.Request(1, "B");
            Assert.True(this.Run("MEM_FeeRequest", "Audit", 1).IsSuccess);
            Assert.Equal("C", this.Status(1));
        }

        [Fact]
        public void AuditReportsOnlyTheRequestsNotInReviewAndWritesNothing()
        {
            this.Request(1, "B");
            this.Request(2, "A");
            IOperationResult result = this.Run("MEM_FeeRequest", "Audit", 1, 2);
            // Only request 2, still 'A', is reported, and request 1 is not audited either.
            Assert.Equal("2", Assert.Single(result.ValidationErrors).BillPKID);
            Assert.Equal("B", this.Status(1));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(0, true)]
        public void AuditRefusesAnEndedActivityOnlyWhenTheFeeTypeNeedsExecution(int needExec, bool passes)
        {
            this.Sql($"UPDATE T_MEM_FEETYPE SET FNEEDEXEC = {needExec}");
            // An end time one minute in the past, in local time, has already passed. With
            // FNEEDEXEC 1 the audit fails and the request stays 'B'; with 0 it passes.
            this.Request(1, "B", DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"));
            IOperationResult result = this.Run("MEM_FeeRequest", "Audit", 1);
            Assert.Equal(passes, result.IsSuccess);
            Assert.Equal(passes ? "C" : "B", this.Status(1));
        }

        [Fact]
        public void UnAuditReturnsAnAuditedRequest()
        {
            this.Request(1, "C");
            Assert.True(this.Run("MEM_FeeRequest", "UnAudit", 1).IsSuccess);
            Assert.Equal("D", this.Status(1));
        }

        [Fact]
        public void UnAuditReportsOnlyTheRequestsNotAudited()
        {
            this.Request(1, "C");
            this.Request(2, "B");
            IOperationResult result = this.Run("MEM_FeeRequest", "UnAudit", 1, 2);
            // Request 2 in 'B' is the only error, and request 1 stays 'C'.
            Assert.Equal("2", Assert.Single(result.ValidationErrors).BillPKID);
            Assert.Equal("C", this.Status(1));
        }

        [Fact]
        public void CancelAssignWithdrawsASubmittedRequest()
        {
            this.Request(1, "B");
            Assert.True(this.Run("MEM_FeeRequest", "CancelAssign", 1).IsSuccess);
            Assert.Equal("D", this.Status(1));
        }
    }
}
