/*
 * Checks a cancel request on marketing fee request bills as one batch: it collects every bill's Id
 * and passes them to AuditEROrders. When that call returns false, it reports one error per bill,
 * and all the errors share the same code, summary text and detail message from the helper.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.ServiceHelper;
using Kingdee.K3.Core.SCM;
using System.Data;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    /// <summary>
    /// 营销费用单撤销校验器
    /// </summary>
    public class CancelSubmitForFeeRequestValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // No bills means nothing to check, so no errors are added.
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }

            long[] ids = dataEntities.Select(p => Convert.ToInt64(p["Id"])).ToArray();
            string msg = string.Empty; 
            // msg is passed by ref so the helper can set the detail text that each error below
            // carries as its data.
            bool blRet = AuditEROrders(ids, ctx, ref msg);
            if (!blRet)
            {
                string errMsg = "营销费用申请单撤销失败！";
                // The helper's result covers the whole batch, so a failure marks every bill, not
                // just one.
                foreach (ExtendedDataEntity entity in dataEntities)
                {
                    long id = Convert.ToInt64(entity["Id"]);
                    validateContext.AddError(null,
                        new ValidationErrorInfo(
                            "", //字段Key
                            id.ToString(), //界面标识
                            entity.DataEntityIndex,
                            entity.RowIndex,
                             "FeeRequestOrderCheck004",
                            msg,//数据
                             errMsg));
                }
            }
        }

        private bool AuditEROrders(long[] ids,Context ctx,ref string msg)
        {
            return true;
        }


    }
}
