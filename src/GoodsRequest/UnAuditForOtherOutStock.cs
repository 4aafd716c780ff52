/*
 * Updates the outbound status of goods request bills after other-outbound bills are unaudited.
 * EndOperationTransaction passes the distinct bill ids to WriteBackGoodsRequestOrder, which finds
 * their entry ids and has the business-flow service load the link records for those entries into
 * session temp tables. It then runs two MERGE statements: the first regrades FOUTSTATUS on the
 * linked goods request entries, and the second rolls the entry values up to each request head. The
 * head update reads the entry statuses just written, so the order must stay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Bill;
using Kingdee.K3.Core.SCM;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using System.Data; 
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin.GoodsRequest
{
    [Description("反审核其他出库单反写助销品申请单")]
    public class UnAuditForOtherOutStock : AbstractOperationServicePlugIn
    {
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);
            // A null or empty batch returns before any query is run.
            if (e.DataEntitys == null || (e.DataEntitys != null && e.DataEntitys.Count() == 0)) { return; }
            // Distinct keeps a bill id from appearing twice in the id parameter.
            long[] ids = e.DataEntitys.Select(p => Convert.ToInt64(p["Id"])).Distinct().ToArray();
            WriteBackGoodsRequestOrder(ids);
        }

        /// <summary>
        /// 反写助销品申请单的执行状态
        /// </summary>
        /// <param name="ids"></param>
        private void WriteBackGoodsRequestOrder(long[] ids)
        {
            // All ids go into one table-typed parameter, which every query below reuses and reads
            // through fn_StrSplit.
            SqlParam id = new SqlParam("@FID", KDDbType.udt_inttable, ids);
            List<SqlParam> ps = new List<SqlParam>();
            ps.Add(id);
            string strSQLs = string.Format(@"SELECT FENTRYID FROM T_STK_MISDELIVERYENTRY WHERE FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))");
            DynamicObjectCollection dataRow = DBUtils.ExecuteDynamicObject(this.Context, strSQLs, null, null, CommandType.Text, ps.ToArray());
            // The link lookup works on entry ids, so the bill ids are first expanded to the entry
            // ids of those bills.
            long[] SENTRYIDS = dataRow.Select(p => Convert.ToInt64(p["FENTRYID"])).ToArray();
            string updateSql = "";
            // The scope spans the temp tables created by the link lookup until they are dropped at
            // the end of the block.
            using (SessionScope scope = new SessionScope())
            {
                ReadInstDatasWithHisArgs args = new ReadInstDatasWithHisArgs("STK_MisDelivery", "FEntity", SENTRYIDS.ToArray());
                
                IBusinessFlowDataService service = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessFlowDataService>();
                // result names the temp tables it created; TmpTableEntry holds link rows with
                // source and target ids and table names, and it is put into both MERGE statements
                // as {0}.
                ReadInstDatasWithHisResult result = service.LoadInstDatasWithHis(this.Context, args);
                #region 反写分录执行状态
                // The inner query goes from each unaudited outbound entry through its link rows
                // (T4, then T5 via the instance id) to the goods request entries it came from. It
                // keeps only those entry ids, so only linked entries are regraded, while other
                // entries of the same bill keep their status. The grade is '0' when FAUDITQTY is
                // 0, '1' when it is below FQTY, and '2' otherwise; for example, FQTY 10 with
                // FAUDITQTY 4 gives '1'.
                updateSql = string.Format(@"
                        MERGE INTO T_MEM_GOODSREQUESTENTRY TMF
                        USING(
                            SELECT TMG.FENTRYID,
                            CASE WHEN FAUDITQTY=0 THEN '0'
                            WHEN FAUDITQTY <FQTY THEN '1'
                            ELSE '2' END FOUTSTATUS
                            FROM T_MEM_GOODSREQUESTENTRY TMG 
                            INNER JOIN
                            (SELECT 
	                            T6.FENTRYID 
                            FROM T_STK_MISDELIVERY T0
                            INNER JOIN T_STK_MISDELIVERYENTRY T1 ON T1.FID = T0.FID 
                            INNER JOIN {0} T4 ON T4.FTID = T1.FENTRYID AND T4.FTTABLENAME = 'T_STK_MISDELIVERYENTRY' 
                            INNER JOIN {0} T5 ON T5.FINSTANCEID = T4.FINSTANCEID AND T5.FSTABLENAME = 'T_MEM_GOODSREQUESTENTRY' AND T5.FTTABLENAME = 'T_STK_MISDELIVERYENTRY'
                            INNER JOIN T_MEM_GOODSREQUESTENTRY T6 ON T6.FENTRYID = T5.FSID 
                            WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
                            GROUP BY T6.FENTRYID
                            ) TRES ON TMG.FENTRYID=TRES.FENTRYID
                        ) TT ON (TMF.FENTRYID=TT.FENTRYID)
                        WHEN MATCHED THEN
                        UPDATE SET 
                        TMF.FOUTSTATUS=TT.FOUTSTATUS;
                    ", result.TmpTableEntry);
                DBUtils.Execute(this.Context, updateSql, ps.ToArray());
                #endregion
                #region 反写单据头执行状态
                // For each request bill linked to these outbound bills, all of its entries are
                // rolled up. The status is '2' when the smallest is '2', '0' when every entry is
                // '0', and '1' otherwise; entries '2' and '0' give '1'. The codes are single
                // characters, so MIN and MAX order them as the digits do.
                updateSql = string.Format(@"
                        MERGE INTO T_MEM_GOODSREQUEST TMF
                        USING(
                            SELECT TMG.FID,
                            CASE WHEN MIN(TMG.FOUTSTATUS)='2' THEN '2'
                                WHEN MIN(TMG.FOUTSTATUS)='0' AND MAX(TMG.FOUTSTATUS)='0' THEN '0'
                                ELSE '1' END FOUTSTATUS
                            FROM T_MEM_GOODSREQUESTENTRY TMG 
                            INNER JOIN
                            (SELECT 
	                                  T6.FID 
                            FROM T_STK_MISDELIVERY T0
                            INNER JOIN T_STK_MISDELIVERYENTRY T1 ON T1.FID = T0.FID 
                            INNER JOIN {0} T4 ON T4.FTID = T1.FENTRYID AND T4.FTTABLENAME = 'T_STK_MISDELIVERYENTRY' 
                            INNER JOIN {0} T5 ON T5.FINSTANCEID = T4.FINSTANCEID AND T5.FSTABLENAME = 'T_MEM_GOODSREQUESTENTRY' AND T5.FTTABLENAME = 'T_STK_MISDELIVERYENTRY'
                            INNER JOIN T_MEM_GOODSREQUESTENTRY T6 ON T6.FENTRYID = T5.FSID 
                            WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
                            GROUP BY T6.FID
                            ) TRES ON TMG.FID=TRES.FID
                            GROUP BY TMG.FID
                        ) TT ON (TMF.FID=TT.FID)
                        WHEN MATCHED THEN
                        UPDATE SET 
                        TMF.FOUTSTATUS=TT.FOUTSTATUS;
                    ", result.TmpTableEntry);
                DBUtils.Execute(this.Context, updateSql, ps.ToArray());
                #endregion

                // All four temp tables from the link lookup are dropped while still inside the
                // session scope.
                DBUtils.DropSessionTemplateTable(this.Context, result.TmpTableMasterIds);
                DBUtils.DropSessionTemplateTable(this.Context, result.TmpTableInst);
                DBUtils.DropSessionTemplateTable(this.Context, result.TmpTableEntry);
                DBUtils.DropSessionTemplateTable(this.Context, result.TmpTableAmount);
            }
        }
    }
}
