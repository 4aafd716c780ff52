/*
 * Hooks into the cancel-submit operation of marketing fee requests and registers a
 * CancelSubmitForFeeRequestValidator on the bill header, so the selected bills are checked before
 * the submission is withdrawn.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    [System.ComponentModel.Description("撤销营销费用申请单")]
    public class CancelSubmitForFeeRequest : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            CancelSubmitForFeeRequestValidator vali = new CancelSubmitForFeeRequestValidator();
            vali.AlwaysValidate = true;//解决在validate方法中通过GetExtDataEntities方法获取数据包时获取的为空这个问题
            vali.EntityKey = "FBillHead";//验证的字段
            e.Validators.Add(vali);
        }
    }
}
