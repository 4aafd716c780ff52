/*
 * On unaudit of marketing fee reimbursements, registers an UnAuditForFeeReimburseValidator on the
 * bill header. After the operation's transaction, it subtracts the reimbursed and approved amounts
 * of the unaudited bills from the fee request entries they point to. UpdateFeeRequestData runs two
 * MERGE statements in order. The first lowers the entry amounts, and the second recomputes the
 * reimbursement status of each affected request from those lowered amounts.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.Validation;
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using System.ComponentModel;
using System.Data;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    [Description("反审核营销费用报销单")]
    public class UnAuditForFeeReimburse : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            UnAuditForFeeReimburseValidator vali = new UnAuditForFeeReimburseValidator();
            vali.AlwaysValidate = true;//解决在validate方法中通过GetExtDataEntities方法获取数据包时获取的为空这个问题
            vali.EntityKey = "FBillHead";//验证的字段
            e.Validators.Add(vali);
        }

        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            base.AfterExecuteOperationTransaction(e);
            // If nothing was unaudited, there is nothing to write back.
            if (e.DataEntitys == null || e.DataEntitys != null && e.DataEntitys.Count() == 0)
            {
                return;
            }

            // Ids are deduplicated so each reimbursement's amounts are subtracted only once.
            DynamicObject[] dataEntities = e.DataEntitys;
            //获取页面选择的参数
            var Ids = dataEntities.Select(p => Convert.ToInt64(p["Id"])).Distinct().ToArray();

            //更新回冲到可申请金额
            UpdateFeeRequestData(Ids);
        }

        private void UpdateFeeRequestData(long[] ids)
        {
            // Sums the reimbursed and approved amounts of the given reimbursements per request
            // entry and subtracts them. In a MERGE the right side of SET reads pre-update values,
            // so FUNAPPROVEDAMOUNT ends up as new reimbursed minus new approved. E.g. 500
            // reimbursed and 300 approved, less sums of 200 and 100, give 300, 200 and 100
            // unapproved.
            string strSql = string.Format(@"
                MERGE INTO T_MEM_FEEREQUESTENTRY TT
                    USING
                    (
	                    SELECT SUM(T0.FREIMBURSEDAMOUNT) FREIMBURSEDAMOUNT,SUM(T0.FAPPROVEDAMOUNT) FAPPROVEDAMOUNT,T0.FREQUESTENTRYID FROM 
	                    T_MEM_FEEREIMBURSEENTRY T0
	                    WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
	                    GROUP BY T0.FREQUESTENTRYID
                    ) TT1 ON (TT.FENTRYID=TT1.FREQUESTENTRYID)
                    WHEN MATCHED THEN
                    UPDATE 
                    SET TT.FREIMBURSEDAMOUNT=TT.FREIMBURSEDAMOUNT-TT1.FREIMBURSEDAMOUNT,
	                    TT.FAPPROVEDAMOUNT=TT.FAPPROVEDAMOUNT-TT1.FAPPROVEDAMOUNT,
	                    TT.FUNAPPROVEDAMOUNT=TT.FREIMBURSEDAMOUNT-TT1.FREIMBURSEDAMOUNT-TT.FAPPROVEDAMOUNT+TT1.FAPPROVEDAMOUNT;
            ");
            // The id array is bound as one parameter, and fn_StrSplit splits it back into rows in
            // both statements.
            SqlParam param = new SqlParam("@FID", KDDbType.Int64Array, ids);
            DBUtils.Execute(Context, strSql,param);


            // Reclassifies every request that has an entry linked to these reimbursements, over
            // all of its entries. The code is YBX when applied minus reimbursed sums to zero,
            // otherwise BFBX when anything is reimbursed, otherwise WBX.
            strSql = string.Format(@"
                MERGE INTO T_MEM_FEEREQUEST TT
                    USING
                    (
	                    SELECT FID,
		                        CASE WHEN SUM(TRES.FAPPLYAMOUNT-TRES.FREIMBURSEDAMOUNT)=0 THEN 'YBX'
		                        WHEN SUM(TRES.FREIMBURSEDAMOUNT)>0 THEN 'BFBX'
		                        ELSE 'WBX' END AS FEESTATUS
	                    FROM T_MEM_FEEREQUESTENTRY TRES
	                    WHERE TRES.FID IN(
		                    SELECT DISTINCT T1.FID FROM 
		                    T_MEM_FEEREIMBURSEENTRY T0
		                    INNER JOIN T_MEM_FEEREQUESTENTRY T1 ON T0.FREQUESTENTRYID = T1.FENTRYID
		                    WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
		                    )
	                    GROUP BY TRES.FID
                    ) TT1 ON (TT.FID=TT1.FID)
                    WHEN MATCHED THEN
                    UPDATE 
                    SET TT.FREIMBURSESTATUS=TT1.FEESTATUS;
            ");
            DBUtils.Execute(Context, strSql, param);

        }

    }
}
