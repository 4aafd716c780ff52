/*
 * Hooks into the submit of marketing fee reimbursements by registering a
 * SubmitForFeeReimburseValidator on the bill header. If any selected bill is not in a status that
 * may be submitted, that validator marks every selected bill with the same error, and the submit
 * stops.
 */
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    [Description("提交营销费用报销单")]
    public class SubmitForFeeReimburse : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            SubmitForFeeReimburseValidator vali = new SubmitForFeeReimburseValidator();
            vali.AlwaysValidate = true;//解决在validate方法中通过GetExtDataEntities方法获取数据包时获取的为空这个问题
            vali.EntityKey = "FBillHead";//验证的字段
            e.Validators.Add(vali);
        }
    }
}
