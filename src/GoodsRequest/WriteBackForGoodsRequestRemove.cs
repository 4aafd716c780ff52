// 营销助销品管理 - 助销品单据取消时，需重写相关营销费用申请单中的已关联数量字段--扣减该申请单关联的助销品单数量
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.SqlBuilder;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
namespace Kingdee.K3.SCM.App.MEM.ServicePlugin.GoodsRequest
{
    /// <summary>
    /// Operation plugin for removing goods-request bills: it lowers the linked quantities on the
    /// fee-request goods rows that those bills point to.
    /// </summary>
    [Description("助销品申请单删除重写营销费用申请单关联数量")]
    public class WriteBackForGoodsRequestRemove : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Runs before the operation's transaction, while the bills' entries are still in
        /// T_MEM_GOODSREQUESTENTRY. The query below reads those rows, so it has to run before they
        /// are deleted.
        /// </summary>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
            IEnumerable<ExtendedDataEntity> data = e.SelectedRows;
            // When nothing is selected (null or empty), no update is issued.
            bool flag = data == null || (data != null && data.Count() == 0);
            if (!flag)
            {
                // Distinct keeps each bill id once in the list passed to the query.
                long[] idArray = data.Select(p => Convert.ToInt64(p["Id"])).Distinct().ToArray();

                // The inner query picks every source entry/subentry pair the removed bills
                // reference and skips pairs with a non-positive id. It sums FQTY and FBASEQTY over
                // the removed bills' own entries per pair, and each matched fee-request row has
                // these sums subtracted. For example, a row linked at 8 with 3 coming from the
                // removed bill ends at 5. Rows with no match are left unchanged.
                string sql = string.Format(@"
               MERGE INTO T_MEM_FEEREQUESTGOODS TMF
                    USING(
	                    SELECT T1.FSRCENTRYID,T1.FSRCSUBENTRYID,SUM(FQTY) FQTY,SUM(FBASEQTY) FBASEQTY FROM T_MEM_GOODSREQUESTENTRY T1 
						INNER JOIN
	                    (
							SELECT DISTINCT FSRCENTRYID,FSRCSUBENTRYID
							FROM T_MEM_GOODSREQUESTENTRY
							WHERE FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
	                    ) T2 ON T1.FSRCENTRYID=T2.FSRCENTRYID AND T1.FSRCSUBENTRYID=T2.FSRCSUBENTRYID
	                    WHERE T2.FSRCENTRYID >0 AND T2.FSRCSUBENTRYID>0
						AND FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
	                    GROUP BY T1.FSRCENTRYID,T1.FSRCSUBENTRYID
                    )TT
                    ON (TMF.FDETAILID=TT.FSRCSUBENTRYID AND TMF.FENTRYID=TT.FSRCENTRYID)
                    WHEN MATCHED
                    THEN 
                    UPDATE 
                    SET TMF.FLINKEDQTY=TMF.FLINKEDQTY-TT.FQTY,
                    TMF.FLINKEDBASEQTY=TMF.FLINKEDBASEQTY-TT.FBASEQTY;
            ");
                // The id array is bound as an integer table parameter named @FID, the name both
                // fn_StrSplit calls use.
                SqlParam sqlParam = new SqlParam("@FID", KDDbType.udt_inttable, idArray);
                DBUtils.Execute(this.Context, sql, sqlParam);
            }
        }
    }
}
