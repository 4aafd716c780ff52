/*
 * Writes payment results back to marketing fee reimbursement bills when payment bills are
 * approved. EndOperationTransaction passes the distinct ids of the processed payment bills to
 * WriteBackBBC. WriteBackBBC collects the bills' source entry ids and loads the business flow link
 * data of those entries into session temp tables. It then runs two MERGE statements in a fixed
 * order: the first adds paid amounts to the recipient rows, and the second recomputes each
 * affected reimbursement's status from those amounts. The temp tables are dropped inside the
 * session scope that holds them.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugIn
{
    [Description("付款单审核反写BBC营销费用报销单")]
    public class AuditForPayBill : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            base.OnAddValidators(e);
        }

        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);
            // Returns without writing anything when there are no data entities.
            if (e.DataEntitys == null || e.DataEntitys != null && e.DataEntitys.Count() == 0)
            {
                return;
            }
            // Distinct keeps a bill that appears twice in the batch from being listed twice in the
            // id parameter.
            var ids = e.DataEntitys.Select(p => Convert.ToInt64(p["Id"])).Distinct().ToArray();
            WriteBackBBC(ids);
        }
        private void WriteBackBBC(long[] ids)
        {
            //查找付款单源单明细分录id
            var sid = new SqlParam("@FID", KDDbType.udt_inttable, ids);
            var paramList = new List<SqlParam>();
            paramList.Add(sid);
            string sqlBody = @"SELECT T.FENTRYID FROM T_AP_PAYBILLSRCENTRY T WHERE T.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1))) ";
            var instEntryIds = new List<long>();
            using (var reader = DBUtils.ExecuteReader(Context, sqlBody, paramList))
            {
                while (reader.Read())
                {
                    instEntryIds.Add(Convert.ToInt64(reader["FENTRYID"]));
                }
            }
            // With no source entries there is no link data to read, so no session scope or temp
            // tables are created.
            if(instEntryIds.Count <= 0)
            {
                return;
            }
            using (var ts = new SessionScope())
            {
                // Reads the link records of these source entries into temp tables. In
                // TmpTableEntry, rows with the same FINSTANCEID pair a target entry (FTID,
                // FTTABLENAME) with a source entry (FSID, FSTABLENAME). Both MERGE statements use
                // this pairing to find the reimbursement entry behind each payment source entry.
                var readInstData = new ReadInstDatasWithHisArgs("AP_PAYBILL", "FPAYBILLSRCENTRY", instEntryIds.ToArray());
                IBusinessFlowDataService bizFlowDataService = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessFlowDataService>();
                ReadInstDatasWithHisResult logInstData = bizFlowDataService.LoadInstDatasWithHis(Context, readInstData);

                // Adds the real paid amount of each source entry of the selected payment bills onto
                // the recipient's paid amount of the reimbursement that entry is linked to. It is
                // cumulative: approving the same bill twice adds it twice. A reimbursement with no
                // recipient row is skipped.
                string sqlTBody = $@"
                        MERGE INTO T_MEM_FEEREIM_RECIPIENT TMFR
                        USING(
                            SELECT TMF.FID,SUM(TAP.FREALPAYAMOUNTFOR) FPAYEDAMOUNT FROM t_mem_feereimburse TMF 
                            INNER JOIN
                                (SELECT T6.FID FSENTRYID,T1.FENTRYID FTENTRYID FROM 
                                T_AP_PAYBILL T0
                                INNER JOIN T_AP_PAYBILLSRCENTRY T1 ON T1.FID = T0.FID  
                                INNER JOIN {logInstData.TmpTableEntry} T4 ON T4.FTID = T1.FENTRYID AND T4.FTTABLENAME = 'T_AP_PAYBILLSRCENTRY' 
                                INNER JOIN {logInstData.TmpTableEntry} T5 ON T5.FINSTANCEID = T4.FINSTANCEID AND T5.FSTABLENAME = 'T_MEM_FEEREIMBURSEENTRY'
                                INNER JOIN T_MEM_FEEREIMBURSEENTRY T6 ON T6.FENTRYID=T5.FSID
                                WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
                                GROUP BY T6.FID,T1.FENTRYID) TRES ON TMF.FID=TRES.FSENTRYID
                            INNER JOIN T_AP_PAYBILLSRCENTRY TAP ON TRES.FTENTRYID=TAP.FENTRYID
                            GROUP BY TMF.FID
                        ) TT ON (TMFR.FID=TT.FID)
                        WHEN MATCHED THEN
                        UPDATE SET 
                        TMFR.FPAIDAMOUNT=TMFR.FPAIDAMOUNT+TT.FPAYEDAMOUNT;
                    ";
                // Worked example: payment source entries of 300 and 200 that are both linked to
                // reimbursement R give R an FPAYEDAMOUNT of 500. The inner GROUP BY on
                // reimbursement and payment entry counts a payment entry once, even when it links
                // to several entries of the same reimbursement.
                DBUtils.Execute(this.Context, sqlTBody, paramList.ToArray());
                // This statement must run after the paid amounts are added, so the status reads
                // the new totals. The status is '1' when the paid amount is 0, '2' when it is
                // below FAPPROVEDPAYAMOUNT, and '3' otherwise. For example, with 500 approved, 200
                // paid gives '2' and 500 paid gives '3'. Because of the inner join, only
                // reimbursements that have a recipient row get a status.
                sqlTBody = $@"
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
                                INNER JOIN {logInstData.TmpTableEntry} T4 ON T4.FTID = T1.FENTRYID AND T4.FTTABLENAME = 'T_AP_PAYBILLSRCENTRY' 
                                INNER JOIN {logInstData.TmpTableEntry} T5 ON T5.FINSTANCEID = T4.FINSTANCEID AND T5.FSTABLENAME = 'T_MEM_FEEREIMBURSEENTRY'
                                INNER JOIN T_MEM_FEEREIMBURSEENTRY T6 ON T6.FENTRYID=T5.FSID
                                WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
                                GROUP BY T6.FID) TRES ON TRES.FID=TMF.FID
                            INNER JOIN T_MEM_FEEREIM_RECIPIENT TMFR ON TMF.FID=TMFR.FID
                        ) TT ON (TMF.FID=TT.FID)
                        WHEN MATCHED THEN
                        UPDATE SET 
                        TMF.FREIMBURSESTATUS=TT.FPAYSTATUS;
                    ";
                DBUtils.Execute( Context, sqlTBody, paramList.ToArray());

                //删除临时表数据
                DBUtils.DropSessionTemplateTable(Context, logInstData.TmpTableMasterIds);
                // The tables are dropped only after both MERGE statements, because each statement
                // joins TmpTableEntry twice.
                DBUtils.DropSessionTemplateTable(Context, logInstData.TmpTableInst);
                DBUtils.DropSessionTemplateTable(Context, logInstData.TmpTableEntry);
                DBUtils.DropSessionTemplateTable(Context, logInstData.TmpTableAmount);
            }
        }
    }
}
