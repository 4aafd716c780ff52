/*
 * Checks fee-request bills before un-audit. Validate passes each selected bill's id to
 * UnAuditOrders, which loads the bill and returns a failed result carrying one fatal error when
 * its DOCUMENTSTATUS is not "C". Validate copies each error of a failed result onto that bill, so
 * unlike the submit check, only the offending bills are rejected. The FERBILLID of each bill that
 * passes is appended to the shared ERIDlist, skipping empty values and a single space.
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
using Kingdee.BOS.Core.DynamicForm;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    internal class UnAuditForFeeRequestValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }
            long[] Ids = dataEntities.Select(p => Convert.ToInt64(p["Id"])).ToArray();
            string text = string.Empty;
            bool flag = true;
            string text2 = "营销费用申请单反审核失败！";
            IOperationResult operationResult;
            long id = 0;
            List<string> ERIDlist = new List<string>();
            foreach (ExtendedDataEntity item in dataEntities)
            {
                id = Convert.ToInt64(item["Id"]);
                // Each bill is checked on its own; one bill's result does not change how another
                // is judged.
                operationResult = this.UnAuditOrders(id, ctx, ref ERIDlist);
                if (!operationResult.IsSuccess)
                {
                    flag = false;
                    foreach (ValidationErrorInfo validationError in operationResult.ValidationErrors)
                    {
                        // The message from UnAuditOrders is kept, but the placeholder id and
                        // indexes it was built with are replaced by this bill's id, entity index
                        // and row index, under code FeeRequestOrderCheck002.
                        validateContext.AddError(null, new ValidationErrorInfo("", id.ToString(), item.DataEntityIndex, item.RowIndex, "FeeRequestOrderCheck002", validationError.Message, text2, ErrorLevel.FatalError));
                    }
                    
                }
            }
        }
        
        private IOperationResult UnAuditOrders(long id, Context ctx, ref List<string> ERIDlist)
        {
            IOperationResult result = new OperationResult();
            string text = string.Empty;
            // Metadata for MEM_FeeRequest gives the object type used to load the bill by id.
            FormMetadata formMetadata = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MEM_FeeRequest");
            DynamicObject dynamicObject = BusinessDataServiceHelper.LoadSingle(ctx, id, formMetadata.BusinessInfo.GetDynamicObjectType());
            string text2 = string.Empty;
            string text3 = string.Empty;
            // A bill that does not load skips every check and returns the new result untouched.
            if (dynamicObject != null)
            {
                text2 = (dynamicObject["FERBILLID"] as string);
                text3 = (dynamicObject["DOCUMENTSTATUS"] as string);
                // Only "C", which the message names as audited, may be un-audited; any other
                // status fails here.
                if (text3 != "C")
                {
                    text = $"仅允许反审核已审核的财务申请单";
                    Logger.Info("MEM", $"仅允许反审核已审核的财务申请单");
                    ValidationErrorInfo val = new ValidationErrorInfo("", "0", 0, 0, "0", text, "营销费用申请单反审核", ErrorLevel.FatalError);
                    result.ValidationErrors.Add(val);
                    result.IsSuccess = false;
                    // Returning early keeps a rejected bill's FERBILLID out of ERIDlist.
                    return result;
                }
                
                // Null, empty and single-space ids are not collected.
                if (!string.IsNullOrEmpty(text2) && text2 != " ")
                {
                    ERIDlist.Add(text2);
                }
            }
            return result;
        }
        
        private IOperationResult UnAuditEROrders(List<string> ERIDlist, Context ctx)
        {
            IOperationResult result = new OperationResult();
            string text = string.Empty;
            if (ERIDlist.Count <= 0)
            {
                text = $"关联的财务费用申请单ID为空";
                Logger.Info("MEM", $"关联审核的财务费用申请单ID为空");
                ValidationErrorInfo val = new ValidationErrorInfo("", "0", 0, 0, "0", text, "营销费用申请单反审核", ErrorLevel.FatalError);
                result.ValidationErrors.Add(val);
                return result;
            }
            FormMetadata formMetadata = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(base.Context, "ER_ExpenseRequest");
            BusinessInfo businessInfo = formMetadata.BusinessInfo;
            OperateOption operateOption = OperateOption.Create();
            IAuditService service = Kingdee.BOS.App.ServiceHelper.GetService<IAuditService>();
            result = service.UnAudit(base.Context, businessInfo, ERIDlist.Distinct().ToArray(), operateOption);
            return result;
        }
    }
}
