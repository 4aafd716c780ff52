// 营销助销品管理 - 助销品申请单保存反写营销费用申请单，更新助销品金额项
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.SqlBuilder;
using System;
using System.ComponentModel;
using System.Linq;
namespace Kingdee.K3.SCM.App.MEM.ServicePlugin.GoodsRequest
{
    /// <summary>
    /// Operation plugin for saving goods-request bills: it recomputes the linked quantities on the
    /// fee-request goods rows they reference, and rejects the save when any such row ends up linked
    /// beyond its requested base quantity.
    /// </summary>
    [Description("助销品申请单保存反写营销费用申请单")]
    public class WritebackForGoodsRequest : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Runs at the end of the operation transaction, after the saved entries are written, so
        /// the totals below include them.
        /// </summary>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);
            DynamicObject[] array = e.DataEntitys;
            bool flag = array == null || (array != null && array.Count() == 0);
            if (!flag)
            {
                // Distinct ids of the saved bills, bound once as @FID and reused by both queries.
                long[] idArray = array.Select(p => Convert.ToInt64(p["Id"])).Distinct().ToArray();

                // Unlike the removal plugin, T1 is not limited to the saved bills. For each source
                // pair they reference, the sums cover every goods-request entry pointing at that
                // pair, and the fee-request row's linked quantities are overwritten with these
                // totals. For example, two bills holding 3 and 5 against one row give FLINKEDQTY
                // 8, whichever bill is saved.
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
	                    GROUP BY T1.FSRCENTRYID,T1.FSRCSUBENTRYID
                    )TT
                    ON (TMF.FDETAILID=TT.FSRCSUBENTRYID AND TMF.FENTRYID=TT.FSRCENTRYID)
                    WHEN MATCHED
                    THEN 
                    UPDATE 
                    SET TMF.FLINKEDQTY=TT.FQTY,
                    TMF.FLINKEDBASEQTY=TT.FBASEQTY;
            ");
                SqlParam sqlParam = new SqlParam("@FID", KDDbType.udt_inttable, idArray);
                DBUtils.Execute(this.Context, sql, sqlParam);


                //提交反写后，要校验助销品金额项关联数量大于申请数量时，提示不允许
                sql = string.Format(
            @"
               SELECT COUNT(1) FROM T_MEM_FEEREQUESTGOODS
                WHERE 
                FLINKEDBASEQTY > FBASEQTY
                AND FDETAILID IN 
                (
                    SELECT FSRCSUBENTRYID FROM T_MEM_GOODSREQUESTENTRY
                    WHERE FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
                )
            
            ");
                int cnt = DBUtils.ExecuteScalar<int>(this.Context, sql, 0, sqlParam);
                // Any over-linked row makes the save fail with the exception below.
                if(cnt > 0)
                {
                    throw new Exception("营销费用申请单：关联助销品数量大于申请数量！");
                }

                
            }


        }

    }
}
