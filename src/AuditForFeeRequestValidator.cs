/*
 * Blocks the audit of marketing fee requests that are not in status B or whose activity has
 * already ended. Validate takes the selected bills one at a time and hands each id to AuditOrders.
 * AuditOrders reloads the bill and checks its status, then calls GetReuqstBillInfo for each
 * entry's end time and the fee type's FNEEDEXEC flag. Each message AuditOrders returns becomes its
 * own validation error on that bill, so one bill can collect several.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin
{
    public class AuditForFeeRequestValidator : AbstractValidator
    {
        #region 审核费用申请单，如果活动已过期，提示不能审核
        //基类的方法，属性都这点东西 重写方法
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // With nothing selected there is nothing to check, and no errors are added.
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }

            //获取页面选择的参数
            var Ids = dataEntities.Select(p => Convert.ToInt64(p["Id"])).ToArray();
            string strmsg = string.Empty;
            //获取操作数据
            var row = true;
            string message = string.Format("营销费用申请单审核失败！");

            IOperationResult IOperationResult;
            long id = 0;
            List<string> ERIDlist = new List<string>();
            // Each bill is checked on its own, so a failing bill doesn't stop the others. ERIDlist
            // grows across the loop with the linked ids of bills that passed the status check.
            foreach (var item in dataEntities)
            {
                id = Convert.ToInt64(item["Id"]);
                IOperationResult = AuditOrders(id, ctx, ref ERIDlist);
                if (!IOperationResult.IsSuccess)
                {
                    row = false;
                    foreach (var ret in IOperationResult.ValidationErrors)
                    {
                        // One error is added per message from AuditOrders, keyed by the bill id
                        // and its entity and row index, all under code FeeRequestOrderCheck001
                        // with the shared failure title.
                        validateContext.AddError(null,
                        new ValidationErrorInfo(string.Empty, id.ToString(), item.DataEntityIndex, item.RowIndex, "FeeRequestOrderCheck001", ret.Message, message));
                    }
                }
            }
        }

        /// <summary>
        /// 校验营销费用申请单的单据状态及活动结束时间
        /// </summary>
        private IOperationResult AuditOrders(long id, Context ctx, ref List<string> ERIDlist)
        {
            // Only a failed check sets IsSuccess to false; when the bill can't be loaded, the
            // result is returned as created, with no errors.
            IOperationResult IOperationResult = new OperationResult();
            string mes = string.Empty;
            // The bill is reloaded by id through the MEM_FeeRequest metadata.
            FormMetadata meta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "MEM_FeeRequest");
            DynamicObject obj = BusinessDataServiceHelper.LoadSingle(ctx, id, meta.BusinessInfo.GetDynamicObjectType());

            string ERBillId = string.Empty;
            string BILLNO = string.Empty;
            if (obj != null)
            {
                ERBillId = obj["FERBILLID"] as string;
                BILLNO = obj["BILLNO"] as string;
                string processingStatus = obj["DOCUMENTSTATUS"] as string;
                // Any status other than B fails at once with a single error, and the entry dates
                // are then not checked at all.
                if (processingStatus != "B")
                {
                    mes = "营销费用申请单ID为" + BILLNO + "单据状态不为审核中，不允许审核";
                    ValidationErrorInfo val1 = new ValidationErrorInfo(string.Empty, "0", 0, 0, "0", mes, "营销费用申请单审核");
                    Logger.Info("MEM", mes);
                    IOperationResult.ValidationErrors.Add(val1);//记录没有通过审核的ID编号，提示用户查看没有通过审核的单据ID
                    IOperationResult.IsSuccess = false;
                    return IOperationResult;
                }

                // A linked expense request id is kept only when it is neither empty nor a single
                // space; duplicates are allowed at this point.
                if (!string.IsNullOrEmpty(ERBillId) && ERBillId != " ")
                {
                    ERIDlist.Add(ERBillId);
                }

                //判断时间关系
                DynamicObjectCollection reuqstBillInfo = GetReuqstBillInfo(id);
                DynamicObject reuqstBillObj;
                int ind = 0;
                // ind counts the returned rows from 1 and appears in the message as the entry
                // number; e.g. the third row with an end time before now is reported as entry 3.
                foreach (var item in reuqstBillInfo)
                {
                    ind += 1;
                    reuqstBillObj = item;
                    var minEndTime = reuqstBillObj["MINENDDATE"];
                    var needExec = reuqstBillObj["FNEEDEXEC"].ToString();
                    // Only fee types flagged 1 are checked for expiry, and a null end time passes.
                    // Every expired entry adds its own error instead of stopping at the first.
                    if (needExec == "1")
                    {
                        if (minEndTime != null && Convert.ToDateTime(minEndTime) < DateTime.Now)
                        {
                            mes = string.Format("订单{0}第{1}条分录活动时间已结束，营销费用申请单审核不通过;"
                                        , BILLNO, ind);
                            ValidationErrorInfo val1 = new ValidationErrorInfo(string.Empty, "0", 0, 0, "0", mes, "营销费用申请单审核");
                            IOperationResult.ValidationErrors.Add(val1);
                            Logger.Info("MEM", mes);
                            IOperationResult.IsSuccess = false;
                        }                      
                    }
                }
                if (!IOperationResult.IsSuccess)
                {
                    return IOperationResult;
                }
            }
            return IOperationResult;
        }

        /// <summary>
        /// 审核关联的财务费用申请单
        /// </summary>
        private IOperationResult AuditEROrders(List<string> ERIDlist, Context ctx )
        {
            IOperationResult IOperationResult = new OperationResult();
            string mes = string.Empty;

            // An empty list returns at once with one logged error and no audit call.
            if (ERIDlist.Count <= 0)
            {
                mes = "关联的财务费用申请单ID为空";
                Logger.Info("MEM", "关联审核的财务费用申请单ID为空");
                ValidationErrorInfo val2 = new ValidationErrorInfo(string.Empty, "0", 0, 0, "0", mes, "营销费用申请单审核");
                IOperationResult.ValidationErrors.Add(val2);
                return IOperationResult;
            }
            FormMetadata meta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(base.Context, "ER_ExpenseRequest");
            BusinessInfo info = meta.BusinessInfo;
            OperateOption ao = OperateOption.Create();
            IAuditService ias = Kingdee.BOS.App.ServiceHelper.GetService<IAuditService>();
            // Duplicate ids are removed, and the ER_ExpenseRequest bills are audited as one batch
            // with default options; the service's result is returned as is.
            IOperationResult = ias.Audit(base.Context, info, ERIDlist.Distinct().ToArray(), ao);

            return IOperationResult;
        }

        /// <summary>
        /// Returns one row per entry of the request whose header FID is given, holding that entry's
        /// FENDTIME minimum and the fee type's FNEEDEXEC. Despite the parameter name, the value
        /// passed in is the header id from AuditOrders.
        /// </summary>
        private DynamicObjectCollection GetReuqstBillInfo(long requestEntryId)
        {
            string strSql = string.Format(@"
                SELECT T2.FNEEDEXEC,MIN(FENDTIME) AS MINENDDATE
                FROM T_MEM_FEEREQUEST T 
                INNER JOIN T_MEM_FEEREQUESTENTRY T1 ON T1.FID = T.FID
                INNER JOIN T_MEM_FEETYPE T2 ON T.FFEETYPEID=T2.FID
                WHERE T.FID=@FID
                GROUP BY T1.FENTRYID,T2.FNEEDEXEC
            ");
            SqlParam param = new SqlParam("@FID", KDDbType.Int64, requestEntryId);
            var paramList = new List<SqlParam>();
            paramList.Add(param);
            DynamicObjectCollection result = DBServiceHelper.ExecuteDynamicObject(base.Context, strSql, null, null, CommandType.Text, paramList.ToArray());
            return result;
        }
        #endregion
    }
}
