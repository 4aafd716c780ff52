/*
 * Hooks into the audit of marketing fee requests and registers an AuditForFeeRequestValidator on
 * the bill header, so each selected bill's status and activity end dates are checked before the
 * audit goes through.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.K3.SCM.App.MEM.ServicePlugin;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugIn
{
    [Description("审核营销费用申请单")]
    public class AuditForFeeRequest : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            AuditForFeeRequestValidator vali = new AuditForFeeRequestValidator();
            vali.AlwaysValidate = true;//解决在validate方法中通过GetExtDataEntities方法获取数据包时获取的为空这个问题
            vali.EntityKey = "FBillHead";//验证的字段
            e.Validators.Add(vali);
        }

    }
}
