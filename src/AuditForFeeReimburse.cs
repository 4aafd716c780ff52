/*
 * Runs after the operation's transaction on marketing fee reimbursement bills (MEM_FeeReimburse),
 * after adding one validator on the bill head. It first adds the bills' reimbursed and approved
 * amounts to the linked fee request entries and recomputes each request's reimburse status with
 * two SQL MERGE statements. It then groups the bills by the use organization of their settle
 * customer and reads the FIsAutoPushER parameter for those organizations. Bills of organizations
 * with it set are pushed to ER_ExpReimbursement through the named convert rule, one push per
 * source bill type, and the new bills are drafted, saved and submitted. Per-bill outcomes are
 * gathered by primary key and merged into the plug-in's OperationResult.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.KDThread.Interface;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.Core.SCM.Args;
using Kingdee.K3.SCM.App.MEM.ServicePlugin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugIn
{
    /// <summary>
    /// 审核营销费用报销单
    /// </summary>
    [Description("审核营销费用报销单")]
    public class AuditForFeeReimburse : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Registers a single validator on the bill head, so its checks run as part of the
        /// operation before the transaction logic below.
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            AuditForFeeReimburseValidator auditForFeeReimburseValidator = new AuditForFeeReimburseValidator();
            // 当前单据无论何种操作都会触发
            auditForFeeReimburseValidator.AlwaysValidate = true;
            // 指定要校验的单据体
            auditForFeeReimburseValidator.EntityKey = "FBillHead";

            e.Validators.Add(auditForFeeReimburseValidator);
        }

        public override void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
            base.AfterExecuteOperationTransaction(e);
            // Returns at once on a null or empty entity list, so neither the SQL updates nor the
            // push run with no ids.
            if (e.DataEntitys == null || (e.DataEntitys != null && e.DataEntitys.Count() == 0))
            {
                return;
            }
            //审核的所有营销费用报销单ID
            var pkIds = e.DataEntitys.Select(p => Convert.ToInt64(p["Id"])).Distinct().ToArray();
            // feeReimburseIds gathers the ids to push; myExpRebursementDic maps a customer's use
            // organization id to the ids of the bills that settle with that customer.
            List<long> feeReimburseIds = new List<long>();
            Dictionary<long, List<long>> myExpRebursementDic = new Dictionary<long, List<long>>();

            // Runs before the metadata load and the parameter check, so the request amounts and
            // status are updated for every bill in e.DataEntitys, whether or not the bill is later
            // pushed.
            UpdateFeeRequestData(pkIds);

            //根据所有营销费用报销单ID查出费用报销单（承担成本组织下参数设置自动生成费用报销单）
            string[] pkIdsArray = pkIds.Select(p => p.ToString()).ToArray();
            // If the form metadata can't be loaded the method returns here, after the fee request
            // update has already been written.
            var feeReimburseObj = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(Context, "MEM_FeeReimburse", true) as FormMetadata;
            if (feeReimburseObj == null)
                return;
            // Reloads the full bills by id so that the settle customer reference and its use
            // organization can be read.
            DynamicObject[] feeReimburseEntitys = BusinessDataServiceHelper.Load(Context, pkIdsArray, feeReimburseObj.BusinessInfo.GetDynamicObjectType());
            if (feeReimburseEntitys != null)
            {
                foreach (var feeReimburseRow in feeReimburseEntitys)
                {
                    // A bill with no settle customer joins no group and is never pushed.
                    var customerRow = feeReimburseRow["FSettleCUSTId"] as DynamicObject;
                    if (customerRow == null)
                        continue;
                    // Example: bills 101 and 102 whose customer has use org 1 and bill 103 with
                    // use org 2 give {1: [101, 102], 2: [103]}.
                    long useOrg = Convert.ToInt64(customerRow["UseOrgId_Id"]);
                    if (myExpRebursementDic.Keys.Contains(useOrg))
                    {
                        myExpRebursementDic[useOrg].Add(Convert.ToInt64(feeReimburseRow["ID"]));
                    }
                    else
                    {
                        myExpRebursementDic.Add(useOrg, new List<long> { Convert.ToInt64(feeReimburseRow["ID"]) });
                    }
                }
            }
            string formId = "MEM_SYSPARAMETER";
            string key = "FIsAutoPushER";
            List<long> organizationIds = new List<long>();
            organizationIds = myExpRebursementDic.Keys.ToList();
            // Reads the auto-push parameter for all grouped organizations in one call; the result
            // is looked up by organization id below.
            var autoParams = SystemParameterServiceHelper.GetParamter(Context, organizationIds, 0, formId, key);

            foreach (long organizationID in organizationIds)
            {

                // Only organizations whose parameter converts to true add their bills; in the
                // example above, with org 1 on and org 2 off, feeReimburseIds becomes [101, 102].
                if (Convert.ToBoolean(autoParams[Convert.ToInt64(organizationID)]))
                {
                    feeReimburseIds.AddRange(myExpRebursementDic[organizationID]);
                }
            }
            //自动生成费用报销单并提交、审核
            if (feeReimburseIds.Count > 0)
            {
                // The returned bills are not used here; outcomes reach the user only through the
                // merge into this.OperationResult inside the called method.
                AutoCreatePaybillByExpReimbursement(this.Context, feeReimburseIds.ToArray());
            }
        }
        /// <summary>
        /// 更新费报单
        /// </summary>
        /// <param name="ids"></param>
        private void UpdateFeeRequestData(long[] ids)
        {
            // Sums the reimbursed and approved amounts of the given bills' entries per request
            // entry and adds them to that entry. The SET expressions read the pre-update values,
            // so with an entry at reimbursed 100, approved 80 and the bills adding 50 and 40, it
            // ends at reimbursed 150, approved 120 and unapproved 100+50-80-40 = 30.
            string strSql = string.Format(@"
                MERGE INTO T_MEM_FEEREQUESTENTRY TT
                    USING
                    (
	                    SELECT SUM(T0.FREIMBURSEDAMOUNT) FREIMBURSEDAMOUNT,SUM(T0.FAPPROVEDAMOUNT) FAPPROVEDAMOUNT,T0.FREQUESTENTRYID FROM 
	                    T_MEM_FEEREIMBURSEENTRY T0
	                    WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
	                    GROUP BY T0.FREQUESTENTRYID
                    ) TT1 ON (TT.FENTRYID=TT1.FREQUESTENTRYID)
                    WHEN MATCHED THEN
                    UPDATE 
                    SET TT.FREIMBURSEDAMOUNT=TT.FREIMBURSEDAMOUNT+TT1.FREIMBURSEDAMOUNT,
	                    TT.FAPPROVEDAMOUNT=TT.FAPPROVEDAMOUNT+TT1.FAPPROVEDAMOUNT,
	                    TT.FUNAPPROVEDAMOUNT=TT.FREIMBURSEDAMOUNT+TT1.FREIMBURSEDAMOUNT-TT.FAPPROVEDAMOUNT-TT1.FAPPROVEDAMOUNT;
            ");
            // All ids go in one parameter; both statements turn @FID back into rows with
            // fn_StrSplit on commas.
            SqlParam p = new SqlParam("@FID", KDDbType.Object, ids);
            DBUtils.Execute(this.Context, strSql, p);

            #region 更新费用状态
            // Must run after the first MERGE so it sees the new amounts. For every request reached
            // through the bills' entries it looks at all the request's entries: YBX when the
            // summed apply minus reimbursed amount is zero, else BFBX when any amount is
            // reimbursed, else WBX. Example: apply 100 and 50 with reimbursed 100 and 0 sums to 50
            // outstanding and 100 reimbursed, giving BFBX.
            strSql = string.Format(@"
                MERGE INTO T_MEM_FEEREQUEST TT
                    USING
                    (
	                    SELECT FID,
		                        CASE WHEN SUM(TRES.FAPPLYAMOUNT-TRES.FREIMBURSEDAMOUNT)=0 THEN 'YBX'
		                        WHEN SUM(TRES.FREIMBURSEDAMOUNT)>0 THEN 'BFBX'
		                        ELSE 'WBX' END AS FEESTATUS
	                    FROM T_MEM_FEEREQUESTENTRY TRES
	                    WHERE TRES.FID IN(
		                    SELECT DISTINCT T1.FID FROM 
		                    T_MEM_FEEREIMBURSEENTRY T0
		                    INNER JOIN T_MEM_FEEREQUESTENTRY T1 ON T0.FREQUESTENTRYID = T1.FENTRYID
		                    WHERE T0.FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))
		                    )
	                    GROUP BY TRES.FID
                    ) TT1 ON (TT.FID=TT1.FID)
                    WHEN MATCHED THEN
                    UPDATE 
                    SET TT.FREIMBURSESTATUS=TT1.FEESTATUS;
            ");
            // Reuses the same @FID parameter, so both statements cover the same set of bills.
            DBUtils.Execute(this.Context, strSql, p);
            #endregion
        }
        /// <summary>
        /// 自动下推并保存生成费用报销单
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        private DynamicObject[] AutoCreatePaybillByExpReimbursement(Context ctx, long[] ids)
        {
            // Collects copies of the per-bill outcomes of every push so they can be merged into
            // the plug-in's result in one step.
            IOperationResult result = new OperationResult();
            List<DynamicObject> newList = new List<DynamicObject>();
            // Returns one row per entry of each bill, together with the bill's type, because the
            // push selects entry rows.
            string sql = string.Format(@"
                SELECT T0.FID, T1.FENTRYID, T0.FBILLTYPEID  
                FROM T_MEM_FEEREIMBURSE T0
                INNER JOIN T_MEM_FEEREIMBURSEENTRY T1 ON T0.FID=T1.FID
                WHERE T0.FID IN (SELECT FID FROM TABLE(fn_StrSplit(@FID,',',1))) 
            ");
            SqlParam[] parameters = new SqlParam[] { new SqlParam("@FID", KDDbType.Object, ids) };
            var dataList = DBUtils.ExecuteDynamicObject(ctx, sql, parameters: parameters);
            // With no entry rows there is nothing to push and nothing is merged into the operation
            // result.
            if (dataList == null || dataList.Count == 0)
            {
                return newList.ToArray();
            }
            var selectRowsDic = new Dictionary<string, ListSelectedRowCollection>();
            string billTypeID = "";
            foreach (DynamicObject itm in dataList)
            {
                string sFID = Convert.ToString(itm["FID"]);
                string sFENTRYID = Convert.ToString(itm["FENTRYID"]);
                billTypeID = Convert.ToString(itm["FBILLTYPEID"]); 
                // Each selected row names one entry of a source bill. Rows are grouped by source
                // bill type so each push can use one target bill type; e.g. bill 101 with entries
                // 1 and 2 of type A and bill 103 with entry 5 of type B give A: [101/1, 101/2] and
                // B: [103/5].
                ListSelectedRow reRow = new ListSelectedRow(sFID, sFENTRYID, 0, "MEM_FeeReimburse");
                if (selectRowsDic.ContainsKey(billTypeID))
                {
                    ListSelectedRowCollection rowsData = selectRowsDic[billTypeID];
                    rowsData.Add(reRow);
                }
                else
                {
                    ListSelectedRowCollection newRowsDate = new ListSelectedRowCollection();
                    newRowsDate.Add(reRow);
                    selectRowsDic.Add(billTypeID, newRowsDate);
                }
            }
            // One ConvertArgs serves every group; only the selected rows and the source bill type
            // change per push.
            var convertArgs = new ConvertArgs();
            convertArgs.SrcFormId = "MEM_FeeReimburse";
            convertArgs.DestFormId = "ER_ExpReimbursement";
            convertArgs.RuleName = "MEM_FeeReimbueseToERReimburse";
            foreach (string key in selectRowsDic.Keys)
            {
                // One push, draft, save and submit run per bill type group; a failure in one group
                // doesn't stop the later groups.
                var billData = CreateBillByConvertRule(ctx, convertArgs, selectRowsDic[key], key, out Dictionary<string, OperateResult> billOperateResults);

                // Copies message, status and primary key of each recorded bill outcome into the
                // collected result.
                foreach (var opt in billOperateResults)
                {
                    OperateResult reOpt = new OperateResult();
                    reOpt.Message = opt.Value.Message;
                    reOpt.SuccessStatus = opt.Value.SuccessStatus;
                    reOpt.PKValue = opt.Value.PKValue;
                    result.OperateResult.Add(reOpt);
                }
                if (billData != null && billData.Length > 0)
                {
                    newList.AddRange(billData);
                }
            }
            if (result != null)
            {
                //合并操作结果
                OperationResultExt.MergeResult(this.OperationResult, result);
            }
            return newList.ToArray();
        }

        private DynamicObject[] CreateBillByConvertRule(Context ctx, ConvertArgs args, ListSelectedRowCollection selectRows, string sourceBillTypeId, out Dictionary<string, OperateResult> billOperateResults, bool isWriteLog = false, string writeLogPath = "")
        {
            // Outcomes are keyed by bill primary key as a string. A later stage overwrites an
            // earlier entry for the same key, so each bill keeps the outcome of the last stage
            // that reported it.
            billOperateResults = new Dictionary<string, OperateResult>();
            // Stays null when the push fails or an exception is thrown; the caller checks for null
            // before using the bills.
            DynamicObject[] aimBills = null;
            try {
                var operationResult = PushSaleOrder(ctx, args, selectRows, sourceBillTypeId);

                if (operationResult.IsSuccess)
                {
                    var formMetaData = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, "ER_ExpReimbursement", true) as FormMetadata;
                    BusinessInfo businessInfo = formMetaData.BusinessInfo;
                    OperateOption option = OperateOption.Create();
                    // These are the converted bills as built by the push; they are returned even
                    // if the draft or save below rejects some of them.
                    aimBills = operationResult.TargetDataEntities.Select(p => p.DataEntity).ToArray();
                    // Drafts first; only bills the draft accepts are passed on to the save.
                    IOperationResult ret = Kingdee.BOS.App.ServiceHelper.GetService<IDraftService>().Draft(ctx, businessInfo, aimBills, option);
                    //将暂存的错误明细返回
                    if (ret.ValidationErrors != null && ret.ValidationErrors.Count > 0)
                    {
                        foreach (ValidationErrorInfo error in ret.ValidationErrors)
                        {
                            OperateResult oper = new OperateResult();
                            oper.Message = error.Message;
                            oper.SuccessStatus = false;
                            oper.PKValue = error.BillPKID;
                            if (billOperateResults.Keys.Contains(error.BillPKID))
                            {
                                billOperateResults[error.BillPKID] = oper;
                            }
                            else
                            {
                                billOperateResults.Add(error.BillPKID, oper);
                            }
                        }
                    }
                    //如果创建费用管理单据成功，则执行保存操作
                    if (ret.SuccessDataEnity != null && ret.SuccessDataEnity.Count() > 0)
                    {
                        // Saves only the drafted bills; save errors are recorded under the bill's
                        // primary key, replacing any draft outcome.
                        IOperationResult ret1 = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>().Save(ctx, businessInfo, ret.SuccessDataEnity.ToArray(), option);
                        //将保存的错误明细返回
                        if (ret1.ValidationErrors != null && ret1.ValidationErrors.Count > 0)
                        {
                            foreach (ValidationErrorInfo error in ret1.ValidationErrors)
                            {
                                OperateResult oper = new OperateResult();
                                oper.Message = error.Message;
                                oper.SuccessStatus = false;
                                oper.PKValue = error.BillPKID;
                                if (billOperateResults.Keys.Contains(error.BillPKID))
                                {
                                    billOperateResults[error.BillPKID] = oper;
                                }
                                else
                                {
                                    billOperateResults.Add(error.BillPKID, oper);
                                }
                            }
                        }
                        if (ret1.SuccessDataEnity != null && ret1.SuccessDataEnity.Count() > 0)
                        {
                            foreach (OperateResult optReturn in ret1.OperateResult)
                            {
                                string sPKValue = Convert.ToString(optReturn.PKValue);
                                OperateResult oper = new OperateResult();
                                oper.Message = optReturn.Message;
                                // Each saved bill is first recorded as a success; the submit below
                                // may turn that same object into a failure.
                                oper.SuccessStatus = true;
                                oper.PKValue = optReturn.PKValue;
                                if (billOperateResults.Keys.Contains(sPKValue))
                                {
                                    billOperateResults[sPKValue] = oper;
                                }
                                else
                                {
                                    billOperateResults.Add(sPKValue, oper);
                                }
                                #region 提交费用报销单
                                OperateOption operOption = OperateOption.Create();
                                IOperationResult operRet = null;
                                ISubmitService submitService = Kingdee.BOS.App.ServiceHelper.GetService<ISubmitService>();
                                // Submits the saved bills one at a time by primary key, so one
                                // failed submit doesn't stop the rest.
                                operRet = submitService.Submit(this.Context, businessInfo, new object[] { sPKValue }, "Submit", operOption);
                                // A failed submit is written to the log and turns the save result
                                // recorded above into a failure; only its first validation message
                                // is kept.
                                if (!operRet.IsSuccess)
                                {
                                    var errMessage = string.Empty;
                                    if (operRet.ValidationErrors != null && operRet.ValidationErrors.Count > 0 && operRet.ValidationErrors[0] != null)
                                    {
                                        errMessage = operRet.ValidationErrors[0].Message;
                                    }
                                    oper.Message = errMessage;
                                    oper.SuccessStatus = false;
                                    Kingdee.BOS.Log.Logger.Info("MEM", $">>>>>>>>>>>>>>>>>>营销费用报销单自动下推费用报销单提交失败,{errMessage}");
                                }
                                #endregion
                            }
                        }
                    }
                }
                else if (operationResult.ValidationErrors != null && operationResult.ValidationErrors.Count() > 0)
                {
                    // When the push itself fails, its validation errors are recorded; a failed
                    // push that reports no errors leaves the dictionary empty.
                    foreach (ValidationErrorInfo error in operationResult.ValidationErrors)
                    {
                        OperateResult oper = new OperateResult();
                        oper.Message = error.Message;
                        oper.SuccessStatus = false;
                        oper.PKValue = error.BillPKID;
                        if (billOperateResults.Keys.Contains(error.BillPKID))
                        {
                            billOperateResults[error.BillPKID] = oper;
                        }
                        else
                        {
                            billOperateResults.Add(error.BillPKID, oper);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during push, draft, save or submit is recorded as one extra entry
                // under "-3", and outcomes recorded before it are kept.
                OperateResult oper = new OperateResult();
                oper.Message = ex.Message.ToString();
                oper.SuccessStatus = false;
                oper.PKValue = -3;
                billOperateResults.Add("-3", oper);
            }
            return aimBills;
        }

        private ConvertOperationResult PushSaleOrder(Context ctx, ConvertArgs args, ListSelectedRowCollection selectRows, string sourceBillTypeId)
        {
            // Stays empty when no bill type map of the rule matches the source bill type.
            string targetBillTypeId = "";
            var rule = GetRule(ctx, args.SrcFormId, args.DestFormId, args.RuleName);
            foreach (ConvertPolicyElement polic in rule.Policies)
            {
                // Uses an exact type comparison, so only policies whose runtime type is
                // BillTypeMapPolicyElement itself are read.
                if (polic.GetType() == typeof(BillTypeMapPolicyElement))
                {
                    BillTypeMapPolicyElement temp = (BillTypeMapPolicyElement)polic;
                    var billTypeMaps = temp.BillTypeMaps;
                    if (billTypeMaps != null && billTypeMaps.Count() > 0)
                    {
                        foreach (BillTypeMapElement map in billTypeMaps)
                        {
                            // && binds tighter than ||, so a map matches when its source bill type
                            // equals sourceBillTypeId or when it is "(All)". The first match in a
                            // policy wins, but break only ends the inner loop, so a later bill
                            // type policy can replace the value.
                            if (sourceBillTypeId != null && sourceBillTypeId.Equals(map.SourceBillTypeId) || map.SourceBillTypeId == "(All)")
                            {
                                targetBillTypeId = map.TargetBillTypeId;
                                break;
                            }
                        }
                    }
                }
            }
            // Builds the push from the rule found above and every entry row selected for this bill
            // type.
            PushArgs pushArgs = new PushArgs(rule, selectRows.ToArray());
            pushArgs.TargetBillTypeId = targetBillTypeId;
            OperateOption option = OperateOption.Create();
            // Asks the push to check the user's permissions.
            option.SetVariableValue("ValidatePermission", true);
            var convertService = Kingdee.BOS.App.ServiceHelper.GetService<IConvertService>();
            ConvertOperationResult convertOperationResult = convertService.Push(ctx, pushArgs, option, true);
            return convertOperationResult;
        }

        /// <summary>
        /// Returns the conversion rule of that name between the two forms, or null when none
        /// exists; a null rule makes the caller fail when it reads the policies, and that exception
        /// is reported as the "-3" result.
        /// </summary>
        private ConvertRuleElement GetRule(Context ctx, string sourceBill, string targetBill, string ruleName)
        {
            // The metadata service is closed in the finally block on every path, including when
            // the lookup throws.
            IMetaDataService chk = ServiceFactory.GetMetaDataService(ctx);
            try
            {
                List<ConvertRuleElement> ruleList = new List<ConvertRuleElement>();
                ruleList = chk.GetConvertRules(ctx, sourceBill, targetBill);
                // The match compares the given name with the rule's Id, and the first rule with
                // that Id is taken.
                var rule = ruleList.FirstOrDefault(p => p.Id == ruleName);
                if (rule != null)
                {
                    // FreePush is set on the rule instance that is returned, so the push built
                    // from it carries that setting.
                    rule.FreePush = true;
                }
                return rule;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                ServiceFactory.CloseService(chk);
            }
        }
    }
}
