/*
 * Lets a marketing fee reimbursement submit go ahead only when every loaded bill is in status D or
 * A. Validate passes all ids to AuditEROrders, which reloads each bill and stops at the first one
 * in another status, handing back its message. On failure the same message is added to every
 * selected bill under code FeeRequestOrderCheck003, not only to the bill at fault.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    public class SubmitForFeeReimburseValidator : AbstractValidator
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
            // One failure fails the whole batch; e.g. three bills with the second in status C give
            // all three the same error.
            if (!row)
            {
                var message = string.Format("营销费用报销单提交失败！");

                foreach (var item in dataEntities)
                {
                    long id = Convert.ToInt64(item["Id"]);
                    validateContext.AddError(null,
                        new ValidationErrorInfo(string.Empty, id.ToString(), item.DataEntityIndex, item.RowIndex, "FeeRequestOrderCheck003", strmsg, message));
                }
            }
        }

        /// <summary>
        /// 校验营销费用报销单的单据状态是否允许提交
        /// </summary>
        private bool AuditEROrders(long[] ids, Context ctx, out string msg)
        {
            msg = string.Empty;
            List<string> billIds = new List<string>();

            bool flag = false;
            for (int i = 0; i < ids.Length; i++)
            {
                FormMetadata meta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MEM_FeeReimburse");
                DynamicObject obj = BusinessDataServiceHelper.LoadSingle(ctx, ids[i], meta.BusinessInfo.GetDynamicObjectType());

                string erBillId = string.Empty;
                string processingStatus = string.Empty;
                // An id with no stored bill is skipped and never fails the check.
                if (obj != null)
                {
                    erBillId = obj["FERBILLID"] as string;
                    processingStatus = obj["DOCUMENTSTATUS"] as string;
                    // The first bill in any other status ends the loop and returns false, so the
                    // bills after it are not examined.
                    if (processingStatus != "D" && processingStatus != "A")
                    {
                        msg = "仅允许提交保存和重新审核状态的营销费用报销单";
                        Logger.Info("MEM", "仅允许提交保存和重新审核状态的营销费用报销单");
                        return flag;
                    }
                    if (!string.IsNullOrEmpty(erBillId) && erBillId != " ")
                    {
                        billIds.Add(erBillId);
                    }
                }


            }

            // This line is reached only when no loaded bill failed, which includes the case where
            // none could be loaded.
            return true;
        }
    }
}
