/*
 * Hooks SubmitForFeeRequestValidator into the fee-request submit operation, with AlwaysValidate
 * set and FBillHead as the checked entity, so submission runs that validator's status check.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    [Description("提交营销费用申请单")]
    public class SubmitForFeeReuqest : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            var validator = new SubmitForFeeRequestValidator();
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);
        }
    }
}
