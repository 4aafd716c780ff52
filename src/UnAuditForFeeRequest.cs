/*
 * Hooks UnAuditForFeeRequestValidator into the fee-request un-audit operation, with AlwaysValidate
 * set and FBillHead as the checked entity, so un-auditing runs that validator's status check.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    [Description("反审核营销费用申请单")]
    public class UnAuditForFeeRequest : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            var validator = new UnAuditForFeeRequestValidator();
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);
        }
    }
}
