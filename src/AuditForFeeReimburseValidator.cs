/*
 * Blocks the approval of marketing fee reimbursement bills whose data fail its checks. Validate
 * gathers the bill ids and hands them to AuditEROrders. If that returns false, Validate attaches
 * the one failure reason that AuditEROrders wrote back through its ref parameter to every bill in
 * the batch, so one failing bill fails all of them. AuditEROrders reloads each bill by id and
 * stops at the first bill that cannot be loaded, has no entries, or has invoice type "1" with any
 * entry whose approved amount differs from its reimbursed amount.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    public class AuditForFeeReimburseValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // A null or empty batch passes with no errors.
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }
            var ids = dataEntities.Select(p => Convert.ToInt64(p["Id"])).ToArray();
            string info = string.Empty;
            // info starts empty and is overwritten only on a failing path, so it carries the
            // reason for the first failing bill.
            bool result = AuditEROrders(ids, ctx, ref info);
            if (!result)
            {
                string msg = "营销费用报销单审核失败！";
                // Every entity gets the same reason and message, including entities that passed on
                // their own, because the check gives one result for the whole batch.
                foreach (ExtendedDataEntity entity in dataEntities)
                {
                    var entityId = Convert.ToInt64(entity["Id"]);
                    validateContext.AddError(null, new ValidationErrorInfo(
                        "",
                        entityId.ToString(),
                        entity.DataEntityIndex,
                        entity.RowIndex,
                        "FeeRequestOrderCheck001",
                        info,
                        msg, ErrorLevel.Error));
                }
            }
        }

        /// <summary>
        /// Returns true only after every id passes. It returns false at the first failing bill,
        /// leaving the later ids unchecked, with msg set and logged under "MEM".
        /// </summary>
        private bool AuditEROrders(long[] ids, Context ctx, ref string msg)
        {
            bool result = false;
            for (int i = 0; i < ids.Length; i++)
            {
                // The reimbursement form's metadata is loaded on each pass through the loop, and a
                // null result ends the check as a failure.
                FormMetadata meta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MEM_FeeReimburse", true);
                if (meta == null)
                {
                    msg = "元数据加载失败，请重试";
                    Logger.Info("MEM", msg);
                    return result;
                }
                DynamicObject order = BusinessDataServiceHelper.LoadSingle(ctx, ids[i], meta.BusinessInfo.GetDynamicObjectType());
                string invType = string.Empty;
                if (order != null)
                {
                    DynamicObjectCollection feeReimbEntries = order["FEntity"] as DynamicObjectCollection;
                    DynamicObjectCollection invoice = order["FInvoice"] as DynamicObjectCollection;
                    // A bill whose FEntity collection is missing or empty fails.
                    if (feeReimbEntries == null || feeReimbEntries.Count <= 0)
                    {
                        msg = "营销费用报销单无关联申请单ID，审核不通过";
                        Logger.Info("MEM", msg);
                        return result;
                    }
                    // Only the first invoice row decides the invoice type. With no invoice rows,
                    // invType stays empty and the amount comparison is skipped.
                    if (invoice != null && invoice.Count > 0)
                    {
                        invType = invoice[0]["FInvoiceType"].ToString();
                    }
                    if (!string.IsNullOrEmpty(invType) && invType == "1")
                    {
                        // Each row is compared: rows approving 100 and 50 against 50 and 100
                        // fail, though both total 150.
                        if (feeReimbEntries.Any(p => Convert.ToDecimal(p["FApproveAmount"]) != Convert.ToDecimal(p["FReimburseAmount"])))
                        {
                            msg = "发票类型为增值税发票时，每条分录的核准金额必须等于报销金额";
                            Logger.Info("MEM", msg);
                            return result;
                        }
                    }
                }
                else
                {
                    // A bill that cannot be loaded by its id reports the same retry message as a
                    // metadata failure.
                    msg = "元数据加载失败，请重试";
                    Logger.Info("MEM", msg);
                    return result;
                }
            }
            return true;
        }
        //获取营销费用申请单信息
        private DynamicObject GetReuqstBillInfo(long requestEntryId)
        {
            // For one fee request entry, returns the fee type's FNEEDEXEC flag and the highest
            // FSTATUS among its FEEIMPLEMENT rows. Because of the LEFT JOIN and ISNULL, the status
            // is 0 when the entry has no such rows.
            string sqlReimbEntry = string.Format(@"
                SELECT T2.FNEEDEXEC,ISNULL(MAX(T3.FSTATUS),0) AS FEXECSTATUS
                FROM T_MEM_FEEREQUEST T 
                INNER JOIN T_MEM_FEEREQUESTENTRY T1 ON T1.FID = T.FID
                INNER JOIN T_MEM_FEETYPE T2 ON T.FFEETYPEID=T2.FID
                LEFT JOIN T_MEM_FEEIMPLEMENT T3 ON T3.FENTRYID = T1.FENTRYID 
                WHERE T1.FENTRYID=@FENTRYID
                GROUP BY T3.FENTRYID,T2.FNEEDEXEC
            ");
            var sqlParam = new SqlParam("@FENTRYID", KDDbType.Int64, requestEntryId);
            var paramList = new List<SqlParam>();
            paramList.Add(sqlParam);
            var result = DBServiceHelper.ExecuteDynamicObject(this.Context, sqlReimbEntry, null, null, System.Data.CommandType.Text, paramList.ToArray());
            // Null when the entry id matches no request row.
            return result.FirstOrDefault();
        }
    }
}
