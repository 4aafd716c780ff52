/*
 * Allows an unaudit of marketing fee reimbursements only when every loaded bill is in status C.
 * Validate hands all ids to AuditEROrders, which reloads each bill and stops at the first bill in
 * another status. That one message then goes onto every selected bill under code
 * FeeRequestOrderCheck002.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Contracts;
namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    class UnAuditForFeeReimburseValidator : AbstractValidator
    {
        //基类的方法，属性都这点东西 重写方法
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }

            //获取页面选择的参数
            var Ids = dataEntities.Select(p => Convert.ToInt64(p["Id"])).ToArray();
            string strmsg = string.Empty;
            //获取操作数据
            var row = AuditEROrders(Ids, ctx, out strmsg);
            // One bill in the wrong status fails them all; e.g. with two bills, one in C and one
            // in A, both get the error.
            if (!row)
            {
                var message = string.Format("营销费用报销单反审核失败！");

                foreach (var item in dataEntities)
                {
                    long id = Convert.ToInt64(item["Id"]);
                    validateContext.AddError(null,
                        new ValidationErrorInfo(string.Empty, id.ToString(), item.DataEntityIndex, item.RowIndex, "FeeRequestOrderCheck002", strmsg, message));
                }
            }
        }
        /// <summary>
        /// 校验营销费用报销单是否为已审核状态
        /// </summary>
        private bool AuditEROrders(long[] ids, Context ctx, out string msg)
        {
            msg = string.Empty;
            List<string> billIds = new List<string>();

            bool flag = false;
            for (int i = 0; i < ids.Length; i++)
            {
                // The MEM_FeeReimburse metadata is loaded on each pass, and each bill is read
                // afresh by id.
                FormMetadata meta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MEM_FeeReimburse");
                DynamicObject obj = BusinessDataServiceHelper.LoadSingle(ctx, ids[i], meta.BusinessInfo.GetDynamicObjectType());

                string erBillId = string.Empty;
                string processingStatus = string.Empty;
                // An id with no stored bill is skipped and never fails the check.
                if (obj != null)
                {
                    erBillId = obj["FERBILLID"] as string;
                    processingStatus = obj["DOCUMENTSTATUS"] as string;
                    // The first bill not in status C returns false with its message at once, and
                    // the bills after it are not loaded.
                    if (processingStatus != "C")
                    {
                        msg = "仅允许反审核已审核的财务报销单";
                        Logger.Info("MEM", "仅允许反审核已审核的财务报销单");
                        return flag;
                    }
                    if (!string.IsNullOrEmpty(erBillId) && erBillId != " ")
                    {
                        billIds.Add(erBillId);
                    }
                }

            }
            // This line is reached only when no loaded bill was in the wrong status.
            return true;
        }

    }
}
