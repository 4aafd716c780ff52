/*
 * When payment bills are unaudited, subtracts the amounts they paid from the linked marketing fee
 * reimbursements and reclassifies the pay status of those reimbursements. WriteBackBBC first reads
 * the payment bills' source entries, then asks the business flow service for link data, which
 * comes back in session temporary tables. Two MERGE statements join those tables to get from each
 * payment source entry to the reimbursement entry it came from. The first lowers the paid amount,
 * and the second sets the status from it. The lookup and both updates run inside one SessionScope.
 */
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugIn
{
    [Description("付款单反审核反写BBC营销费用报销单")]
    public class UnAuditForPayBill : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Adds no validators beyond those of the base class.
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            base.OnAddValidators(e);
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);
            // A missing or empty selection leaves the reimbursements untouched.
            if (e.DataEntitys == null || e.DataEntitys!=null&& e.DataEntitys.Count()==0) return;

            // Ids are deduplicated before being bound as one array parameter.
            long[] ids = e.DataEntitys.Select(p => Convert.ToInt64(p["Id"])).Distinct().ToArray();
            WriteBackBBC(ids);
        }
        private void WriteBackBBC(long[] ids)
        {
            SqlParam param = new SqlParam("@FID", KDDbType.Int64Array, ids);
            List<SqlParam> list = new List<SqlParam>();
            list.Add(param);
            string strSql = @"SELECT T.FENTRYID FROM T_AP_PAYBILLSRCENTRY T WHERE T.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1))) ";
            List<Int64> fsebId = new List<Int64>();
            #region 取得付款单源单明细分录id
            // Collects the source entry ids of all selected payment bills; these seed the business
            // flow lookup.
            using (IDataReader dataReader = DBUtils.ExecuteReader(base.Context, strSql, list))
            {
                while (dataReader.Read())
                {
                    fsebId.Add(Convert.ToInt64(dataReader["FENTRYID"]));
                }
            }
            #endregion
            // A payment bill with no source entries has nothing linked, so the flow lookup and
            // both updates are skipped.
            if (fsebId.Count <= 0) return;
            using (var multiSession = new SessionScope())
            {
                #region 获取业务流程关联数据临时表
                // Reads the flow instance data, history included, for the FPAYBILLSRCENTRY entries
                // of AP_PAYBILL. The result names the temporary tables that the SQL below reads
                // and that are dropped at the end.
                ReadInstDatasWithHisArgs readArgs = new ReadInstDatasWithHisArgs("AP_PAYBILL", "FPAYBILLSRCENTRY", fsebId.ToArray());
                IBusinessFlowDataService service = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessFlowDataService>();
                ReadInstDatasWithHisResult readResult = service.LoadInstDatasWithHis(base.Context, readArgs);
                #endregion

                #region 更新营销费用报销单已支付
                // The inner GROUP BY collapses to one row per reimbursement and payment source
                // entry, so each source line's amount is counted once, for the reimbursement it is
                // linked to, even when several links match. The sum is then subtracted from
                // FPAIDAMOUNT.
                strSql = string.Format(@"
                        MERGE INTO T_MEM_FEEREIM_RECIPIENT TMFR
                        USING(
                            SELECT TMF.FID,SUM(TAP.FREALPAYAMOUNTFOR) FPAYEDAMOUNT FROM t_mem_feereimburse TMF 
                            INNER JOIN
                                (SELECT T6.FID FSENTRYID,T1.FENTRYID FTENTRYID FROM 
                                T_AP_PAYBILL T0
                                INNER JOIN T_AP_PAYBILLSRCENTRY T1 ON T1.FID = T0.FID  
                                INNER JOIN {0} T4 ON T4.FTID = T1.FENTRYID AND T4.FTTABLENAME = 'T_AP_PAYBILLSRCENTRY' 
                                INNER JOIN {0} T5 ON T5.FINSTANCEID = T4.FINSTANCEID AND T5.FSTABLENAME = 'T_MEM_FEEREIMBURSEENTRY'
                                INNER JOIN T_MEM_FEEREIMBURSEENTRY T6 ON T6.FENTRYID=T5.FSID
                                WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
                                GROUP BY T6.FID,T1.FENTRYID) TRES ON TMF.FID=TRES.FSENTRYID
                            INNER JOIN T_AP_PAYBILLSRCENTRY TAP ON TRES.FTENTRYID=TAP.FENTRYID
                            GROUP BY TMF.FID
                        ) TT ON (TMFR.FID=TT.FID)
                        WHEN MATCHED THEN
                        UPDATE SET 
                        TMFR.FPAIDAMOUNT=TMFR.FPAIDAMOUNT-TT.FPAYEDAMOUNT;
                    ",readResult.TmpTableEntry);
                // TmpTableEntry goes into the SQL as {0}. In it, T4 picks the link rows whose
                // target is a payment source entry, and T5 picks the rows of the same flow
                // instance whose source is a reimbursement entry, leading through T6 to the
                // reimbursement header.
                DBUtils.Execute(base.Context, strSql, list.ToArray());
                #endregion
                #region 已支付字段更新为1、2、3
                // This runs after the first MERGE, so it reads the already lowered FPAIDAMOUNT.
                // The status is 1 when nothing is paid, 2 when the paid amount is below
                // FAPPROVEDPAYAMOUNT, and 3 otherwise; e.g. 400 paid against 1000 approved gives
                // 2. Only reimbursements reached through the same links are touched.
                strSql = string.Format(@"
                        MERGE INTO T_MEM_FEEREIMBURSE TMF
                        USING(
                            SELECT TMF.FID,
                            CASE WHEN FPAIDAMOUNT=0 THEN '1'
                            WHEN FPAIDAMOUNT <FAPPROVEDPAYAMOUNT THEN '2'
                            ELSE '3' END FPAYSTATUS FROM T_MEM_FEEREIMBURSE TMF 
                            INNER JOIN
                                (SELECT T6.FID FROM 
                                T_AP_PAYBILL T0
                                INNER JOIN T_AP_PAYBILLSRCENTRY T1 ON T1.FID = T0.FID  
                                INNER JOIN {0} T4 ON T4.FTID = T1.FENTRYID AND T4.FTTABLENAME = 'T_AP_PAYBILLSRCENTRY' 
                                INNER JOIN {0} T5 ON T5.FINSTANCEID = T4.FINSTANCEID AND T5.FSTABLENAME = 'T_MEM_FEEREIMBURSEENTRY'
                                INNER JOIN T_MEM_FEEREIMBURSEENTRY T6 ON T6.FENTRYID=T5.FSID
                                WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
                                GROUP BY T6.FID) TRES ON TRES.FID=TMF.FID
                            INNER JOIN T_MEM_FEEREIM_RECIPIENT TMFR ON TMF.FID=TMFR.FID
                        ) TT ON (TMF.FID=TT.FID)
                        WHEN MATCHED THEN
                        UPDATE SET 
                        TMF.FREIMBURSESTATUS=TT.FPAYSTATUS;
                    ",readResult.TmpTableEntry);
                DBUtils.Execute(base.Context, strSql, list.ToArray());
                #endregion

                #region 释放资源
                // The four temporary tables from the flow lookup are dropped here, inside the same
                // session scope as the lookup.
                DBUtils.DropSessionTemplateTable(this.Context, readResult.TmpTableMasterIds);
                DBUtils.DropSessionTemplateTable(this.Context, readResult.TmpTableInst);
                DBUtils.DropSessionTemplateTable(this.Context, readResult.TmpTableEntry);
                DBUtils.DropSessionTemplateTable(this.Context, readResult.TmpTableAmount);
                #endregion
            }


        }
    }
}
