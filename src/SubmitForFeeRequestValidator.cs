/*
 * Checks fee-request bills before submission. Validate gathers the ids of the selected bills and
 * hands them to AuditEROrders, which loads each bill and stops at the first one whose
 * DOCUMENTSTATUS is not "D" or "A", setting the message through its ref parameter. When that check
 * fails, Validate adds the same fatal error to every selected bill, so one bill in the wrong
 * status blocks the whole batch. Bills that cannot be loaded are skipped rather than reported.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Const;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    public class SubmitForFeeRequestValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }
            long[] Ids = dataEntities.Select(p => Convert.ToInt64(p["Id"])).ToArray();
            string msg = string.Empty;
            // msg is only filled when AuditEROrders returns false; on success it stays empty.
            bool AuditOrders = this.AuditEROrders(Ids, ctx, ref msg);
            
            bool flag3 = !AuditOrders;
            if (flag3)
            {
                string text3 = "营销费用申请单提交失败！";
                foreach (ExtendedDataEntity item3 in dataEntities)
                {
                    long id = Convert.ToInt64(item3["Id"]);
                    // Each error carries the bill's id, entity index and row index so the platform
                    // can tie it back to that bill, under code FeeRequestOrderCheck003.
                    validateContext.AddError(null, new ValidationErrorInfo("", id.ToString(), item3.DataEntityIndex, item3.RowIndex, "FeeRequestOrderCheck003", $"{msg}", text3, ErrorLevel.FatalError));
                }
            }
        }
        
        private bool AuditEROrders(long[] ids, Context ctx, ref string msg)
        {
            bool flag = false;
            List<string> list = new List<string>();
            for (int i = 0; i < ids.Length; i++)
            {
                // Metadata for MEM_FeeRequest is loaded on each pass, then used to load the bill
                // with that id.
                FormMetadata formMetadata = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MEM_FeeRequest");
                DynamicObject dynamicObject = BusinessDataServiceHelper.LoadSingle(ctx, ids[i], formMetadata.BusinessInfo.GetDynamicObjectType());
                string text = string.Empty;
                string text2 = string.Empty;
                if (dynamicObject != null)
                {
                    text = (dynamicObject["FERBILLID"] as string);

                    text2 = (dynamicObject["DOCUMENTSTATUS"] as string);
                    // Only "D" and "A" pass, the states the message names as saved and re-audit.
                    if (text2 != "D" && text2 != "A")
                    {
                        msg = $"仅允许提交保存和重新审核状态的营销费用申请单";
                        Logger.Info("MEM", $"仅允许提交保存和重新审核状态的营销费用申请单");
                        return flag;
                    }
                    
                    if (!string.IsNullOrEmpty(text) && text != " ")
                    {
                        list.Add(text);
                    }
                }
            }
            // Reached when every loaded bill passed, including when none could be loaded.
            return true;
        }
    }
}
