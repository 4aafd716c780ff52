/*
 * Fills in the target bills when marketing fee reimbursement bills are pushed into expense
 * reimbursement bills. OnGetSourceData keeps the source rows in sourceData, which
 * OnAfterFieldMapping reads, so the two events must run in that order. After field mapping, each
 * target bill gets the default requester from a system parameter. It also gets its expense org's
 * local currency, rate type and exchange rate. Through CreateInvoiceData it then gets payment,
 * bank and per-entry tax values taken from its own source bill. Referenced base data is loaded for
 * all targets in one call at the end.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugIn
{
    [Description("营销费用报销单下推财务费用报销单")]
    public class FeeReimbToERReimburse : AbstractConvertPlugIn
    {
        /// <summary>
        /// Set by OnGetSourceData and read by OnAfterFieldMapping. Its rows can repeat a FID, so
        /// ids are deduplicated before use.
        /// </summary>
        DynamicObjectCollection sourceData;

        ///<summary>
        ///取源单单据体数据后触发
        ///</summary>
        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            base.OnGetSourceData(e);
            sourceData = e.SourceData;
        }
        ///<summary>
        ///单据转换字段完成映射后触发
        ///</summary>
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            //加载营销费用报销单
            // The target bills follow the source bills in the order of the source data, one each.
            long[] ids = sourceData.Select(p => Convert.ToInt64(p["FID"])).Distinct().ToArray();
            FormMetadata meta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "MEM_FeeReimburse", true);
            // This first load only checks that the first source bill exists. Each target row
            // reloads its own source bill in the loop.
            DynamicObject srcObj = BusinessDataServiceHelper.LoadSingle(this.Context, ids.FirstOrDefault(), meta.BusinessInfo.GetDynamicObjectType());
            ExtendedDataEntity[] entities = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            if (entities == null || entities.Length == 0 || srcObj == null)
            {
                return;
            }
            DynamicObject targetObj = null;
            List<DynamicObject> loadLst = new List<DynamicObject>();
            var targetBusinessInfo = e.TargetBusinessInfo;

            // Read once and given to every target bill; the value is 0 when the parameter holds no
            // feeRequestStaff entry.
            long staffId = GetDefaultRequestEmploye();
            foreach (ExtendedDataEntity row in entities)
            {
                // Reloaded on each pass so that CreateInvoiceData reads this bill's invoice and
                // recipient rows.
                srcObj = BusinessDataServiceHelper.LoadSingle(this.Context, ids[row.DataEntityIndex], meta.BusinessInfo.GetDynamicObjectType());
                row.DataEntity["ProposerID_Id"] = staffId; //申请人id, 取系统参数中的默认申请人

                targetObj = row.DataEntity;
                long orgId = Convert.ToInt64(row.DataEntity["ExpenseOrgId_Id"]);
                // Stays 0 when no default currency comes back, and CreateInvoiceData then falls
                // back to 2 decimal places.
                long currencyId = 0;
                var service = Kingdee.K3.SCM.Contracts.ServiceFactory.GetService<Kingdee.K3.SCM.Contracts.ICommonService>(this.Context);
                JSONObject jsonObject = service.GetDefCurrencyAndExchangeTypeByBizOrgID(this.Context, orgId);
                if (jsonObject != null)
                {
                    if (jsonObject["FCyForID"] != null)
                    {
                        row.DataEntity["LocCurrencyID_Id"] = currencyId = Convert.ToInt64(jsonObject["FCyForID"]);
                    }
                    if (jsonObject["FRateType"] != null)
                    {
                        row.DataEntity["ExchangeTypeID_Id"] = Convert.ToInt64(jsonObject["FRateType"]);
                    }
                    //行汇率
                    decimal exchangrerate = Kingdee.K3.SCM.ServiceHelper.CommonServiceHelper.GetExchangeRate(this.Context, 
                        orgId, 
                        Convert.ToInt64(row.DataEntity["CurrencyID_Id"]), 
                        currencyId);
                    // The rate converts the target's bill currency (CurrencyID_Id) into the org's
                    // local currency. It is only set when the org lookup returned data.
                    row.DataEntity["ExchangeRate"] = exchangrerate;
                }
                CreateInvoiceData(targetBusinessInfo, targetObj, srcObj, currencyId);
                // Targets are collected so that their referenced base data loads in one call after
                // the loop. That call uses the type of the last target, which every target shares.
                loadLst.Add(targetObj);
            }
            //需要加载关联基础资料
            DBServiceHelper.LoadReferenceObject(this.Context, loadLst.ToArray(), targetObj.DynamicObjectType, true);
            loadLst.Clear();
        }
        ///<summary>
        ///创建关系之后触发
        ///</summary>
        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            base.OnAfterCreateLink(e);
            ExtendedDataEntity[] entities = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            if (entities == null || entities.Length == 0)
            {
                return;
            }
            DynamicObject targetObj = null;
            List<DynamicObject> tarObjs = new List<DynamicObject>();
            foreach (ExtendedDataEntity row in entities)
            {
                targetObj = row.DataEntity;
                tarObjs.Add(targetObj);
            }
        }

        public override void AfterConvert(AfterConvertEventArgs e)
        {
            base.AfterConvert(e);
        }

        /// <summary>
        /// 处理付款，金额，发票信息
        /// </summary>
        private void CreateInvoiceData(Kingdee.BOS.Core.Metadata.BusinessInfo info, DynamicObject billObj, DynamicObject srcObj, long cyId)
        {
            // Loaded only to read AMOUNTDIGITS, the precision of the local currency passed in as
            // cyId.
            FormMetadata cmeta = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "BD_Currency", true);
            DynamicObject currencyObj = null;
            if (cyId > 0)
            {
                currencyObj = BusinessDataServiceHelper.LoadSingle(this.Context, cyId, cmeta.BusinessInfo.GetDynamicObjectType());
            }
            //从发票获取增值税率
            DynamicObjectCollection invoices = srcObj["FInvoice"] as DynamicObjectCollection;
            DynamicObjectCollection recipients = srcObj["FRecipient"] as DynamicObjectCollection;
            decimal tax = 0;  //税率
            string invoiceType = string.Empty;
            string payAccount = string.Empty;
            string payAccountName = string.Empty;
            string payBank = string.Empty;
            // Defaults to 2 when cyId is 0 or the currency cannot be loaded.
            int digits = 2;  //精度
            if (currencyObj != null)
            {
                digits = Convert.ToInt32(currencyObj["AMOUNTDIGITS"]);
            }
            // Only the first invoice row supplies the tax rate and invoice type. With no invoices
            // the rate stays 0, so each entry gets zero tax and its full amount as the untaxed
            // amount.
            if (invoices != null && invoices.Count > 0)
            {
                tax = Convert.ToDecimal((invoices[0]["FTaxRate"]).ToString());
                invoiceType = invoices[0]["FInvoiceType"].ToString();  //发票类型
            }
            // Bank details come from the first recipient row only. With no recipient rows they are
            // written as empty strings.
            if (recipients != null && recipients.Count > 0)
            {
                payAccount = recipients[0]["FBankAccount"].ToString();  //收款账号
                payBank = recipients[0]["FBankBranch"].ToString();     //收款开户行
                payAccountName = recipients[0]["FBankAccountName"].ToString(); //收款户名
            }
            
            DynamicObjectCollection entries = billObj["ER_ExpenseReimbEntry"] as DynamicObjectCollection;

            //付款方式
            billObj["PaySettlleTypeID_Id"] = srcObj["FPayway_Id"];
            billObj["BankBranchT"] = payBank;
            billObj["BankAccountNameT"] = payAccountName;
            billObj["BankAccountT"] = payAccount;

            decimal taxAmt = 0;
            decimal taxSubmitAmt = 0;
            foreach (DynamicObject rest in entries)
            {
                // Removes tax from a tax-inclusive amount, with the rate as a percentage. A rate
                // of 13 on 113 gives 13*113/113 = 13.00 tax. A rate of 6 on 100 gives 5.6603… tax,
                // which rounds to 5.66. ToEven sends an exact half to the even digit, so 0.125 at
                // 2 digits becomes 0.12.
                taxAmt = Decimal.Round(tax * Convert.ToDecimal(rest["ExpenseAmount"])/(100 + tax), digits, MidpointRounding.ToEven);
                // Taken from the rounded tax, so an amount already at the currency's precision
                // splits exactly: 100 − 5.66 = 94.34.
                taxSubmitAmt = Decimal.Round(Convert.ToDecimal(rest["ExpenseAmount"]) - taxAmt, digits, MidpointRounding.ToEven);
                //税率	Tax
                //税额	Tax Amount
                //未税金额	Submit Amount
                //发票类型	Invoice Type
                rest["TaxRate"] = tax;
                rest["TaxAmt"] = taxAmt;
                rest["TaxSubmitAmt"] = taxSubmitAmt;
                rest["InvoiceType"] = invoiceType;
            }
        }

        public long GetDefaultRequestEmploye()
        {
            // Stays "0" when the parameter has no usable content, so the caller gets a staff id of
            // 0.
            string returnVal = "0";
            string sql = string.Format(@" 
                SELECT TOP 1 FCONTENT
                FROM T_ESS_SYSTEM_PARAMETER
                WHERE FID=101
            ");
            string dr = DBUtils.ExecuteScalar<string>(this.Context, sql, "0");//获取参数
            // Parsed only when the content holds "feeRequestStaff" after its first character. The
            // value of the root's feeRequestStaff child element must be numeric for the conversion
            // below.
            if (dr != null && dr != "0" && dr.IndexOf("feeRequestStaff") > 0)
            {
                XElement element = XElement.Parse(dr);
                returnVal = element.Element("feeRequestStaff").Value;
            }
            return Convert.ToInt64(returnVal);
        }
    }
}
