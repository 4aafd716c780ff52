/*
 * Registers a validator through an operation plug-in and defines that validator for marketing fee
 * reimbursement bills. OnAddValidators attaches the validator to the bill header with
 * AlwaysValidate set. Validate passes the bill ids to AuditEROrders and, if the result is false,
 * adds error FeeRequestOrderCheck004 with the returned reason to every bill in the batch.
 * AuditEROrders reloads each bill by id and collects its FERBILLID value into a local list when
 * that value is filled.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    [Description("撤销营销费用报销单")]
    public class CancelSubmitForReimburse : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            var res = new CancelSubmitForFeeReimburseValidator();
            res.AlwaysValidate = true;
            // Attaching to FBillHead makes each validated entity a whole bill, which is why
            // Validate reads the bill id from "Id".
            res.EntityKey = "FBillHead";
            e.Validators.Add(res);
        }
    }
    public class CancelSubmitForFeeReimburseValidator: AbstractValidator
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
            // info stays empty unless AuditEROrders writes to it. On a false result, the same
            // reason and message go onto every bill in the batch.
            bool result = AuditEROrders(ids, ctx, ref info);
            if (!result)
            {
                string msg = "营销费用报销单撤销失败！";
                foreach (ExtendedDataEntity entity in dataEntities)
                {
                    var entityId = Convert.ToInt64(entity["Id"]);
                    validateContext.AddError(null, new ValidationErrorInfo(
                        "",
                        entityId.ToString(),
                        entity.DataEntityIndex,
                        entity.RowIndex,
                        "FeeRequestOrderCheck004",
                        info,
                        msg, ErrorLevel.Error));
                }
            }
        }

        private bool AuditEROrders(long[] ids, Context ctx, ref string msg)
        {
            List<string> sourceIds = new List<string>();
            for (int i = 0; i < ids.Length; i++)
            {
                FormMetadata meta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MEM_FeeReimburse", true);
                // Each id is loaded as a separate bill, using the reimbursement form's metadata
                // that is fetched on every pass.
                DynamicObject order = BusinessDataServiceHelper.LoadSingle(ctx, ids[i], meta.BusinessInfo.GetDynamicObjectType());
                string openProcId = string.Empty;
                if (order != null)
                {
                    // FERBILLID is read as a string. Null, empty and single-space values are left
                    // out, so only filled ids are gathered.
                    openProcId = order["FERBILLID"] as string;
                    if (!string.IsNullOrEmpty(openProcId) && openProcId != " ")
                    {
                        sourceIds.Add(openProcId);
                    }
                }
            }

            return true;
        }
    }
}
