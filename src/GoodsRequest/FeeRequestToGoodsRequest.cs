/*
 * Fills the goods lines of goods request bills created by pushing down marketing fee request
 * bills. OnGetSourceData keeps the source rows in sourceData, which must be set before
 * OnAfterFieldMapping runs. OnAfterFieldMapping then loads each source fee bill in full.
 * CreateGoodsData clears the mapped lines of the matching target and adds one line per goods
 * sub-row of every fee entry. At the end, the referenced base data of all targets is loaded in one
 * call.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.SCM;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using System.ComponentModel;

namespace Kingdee.K3.SCM.App.MEM.ServicePlugin.GoodsRequest
{
    [Description("营销费用申请单下推助销品申请单")]
    public class FeeRequestToGoodsRequest : AbstractConvertPlugIn
    {
        /// <summary>
        /// Source rows kept between the two conversion events; there can be several rows per bill,
        /// hence the Distinct on FID.
        /// </summary>
        private DynamicObjectCollection sourceData;
        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            base.OnGetSourceData(e);
            this.sourceData = e.SourceData;
        }

        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
            // The target bills follow the source bills in the order of the source data, one each;
            // each target bill below is filled from its own source bill's goods lines.
            long[] sourceBillIds = this.sourceData.Select(p => Convert.ToInt64(p["FID"])).Distinct().ToArray();
            // Fee request metadata is loaded once, and its object type is reused for every
            // LoadSingle call.
            FormMetadata metaForm = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "MEM_FeeRequest", true) as FormMetadata;
            // Only the first source bill is loaded here. If it is missing, or there are no target
            // heads, the method returns without changing anything.
            DynamicObject srcObj = BusinessDataServiceHelper.LoadSingle(this.Context, sourceBillIds.FirstOrDefault(), metaForm.BusinessInfo.GetDynamicObjectType());
            ExtendedDataEntity[] results = e.TargetExtendDataEntitySet.FindByEntityKey("FBillHead");
            if (results == null || results.Length == 0 || srcObj ==null)
            {
                return;
            }
            DynamicObject _obj = null;
            List<DynamicObject> objList = new List<DynamicObject>();
            BusinessInfo info = e.TargetBusinessInfo;
            foreach (ExtendedDataEntity item in results)
            {
                _obj = item.DataEntity;
                // The target's DataEntityIndex picks the source bill id, so the n-th target is
                // filled from the n-th distinct FID.
                srcObj = BusinessDataServiceHelper.LoadSingle(this.Context, sourceBillIds[item.DataEntityIndex], metaForm.BusinessInfo.GetDynamicObjectType());
                CreateGoodsData(info, _obj,srcObj);
                objList.Add(_obj);
            }
            // Loads referenced objects for all targets at once from the _Id values just set; the
            // type comes from the last target and is shared by all of them.
            DBServiceHelper.LoadReferenceObject(this.Context, objList.ToArray(), _obj.DynamicObjectType, true);
            objList.Clear();
        }

        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            base.OnAfterCreateLink(e);
            ExtendedDataEntity[] results = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            if (results == null || results.Length == 0)
            {
                return;
            }
            BusinessInfo info = e.TargetBusinessInfo;
            DynamicObject _obj =null ;
            List<DynamicObject> objList = new List<DynamicObject>();
            List<SqlParam> ps;
            foreach (ExtendedDataEntity item in results)
            {
                ps = new List<SqlParam>();
                _obj = item.DataEntity;
                objList.Add(_obj);
            }
        }

        /// <summary>
        /// 创建生成助销品等明细
        /// </summary>
        /// <param name="info"></param>
        /// <param name="billObj"></param>
        /// <param name="srcObj"></param>
        private void CreateGoodsData(BusinessInfo info,DynamicObject billObj ,DynamicObject srcObj)
        {
            DynamicObjectCollection goodsColl = billObj["FEntity"] as DynamicObjectCollection;
            while (goodsColl.Count > 0)
            {
                // Every mapped row is removed, so only the appended rows stay.
                goodsColl.RemoveAt(0);
            }
            if (srcObj != null)
            {
                DynamicObjectCollection srcColl = srcObj["FEntity"] as DynamicObjectCollection;
                if (srcColl != null && srcColl.Count > 0)
                {
                    foreach (DynamicObject entity in srcColl)
                    {
                        // MEM_FEEREQUESTGOODS is the goods sub-collection of one fee entry;
                        // entries without goods rows add nothing.
                        DynamicObjectCollection submitGoods = entity["MEM_FEEREQUESTGOODS"] as DynamicObjectCollection;
                        if (submitGoods != null && submitGoods.Count > 0)
                        {
                            foreach (DynamicObject goods in submitGoods)
                            {
                                // Each goods sub-row becomes one target line: a bill whose two fee
                                // entries hold 3 and 1 goods rows gives 4 lines.
                                DynamicObject goodsObj = new DynamicObject(goodsColl.DynamicCollectionItemPropertyType);
                                //基础
                                goodsObj["FChannelId_Id"] = entity["FExecChannelID_Id"];//执行渠道
                                goodsObj["FMaterialId_Id"] = goods["FSubMaterialId_Id"];//助销品
                                goodsObj["FApplyQty"] = goods["FSubQty"];//申请数量
                                goodsObj["FApplyBaseQty"] = goods["FSubBaseQty"];//申请数量
                                // The quantity is what is left to push: FSubQty 100 with
                                // FLINKEDQTY 30 gives 70. ToString is called on both values, so
                                // neither may be null.
                                goodsObj["FQty"] = Convert.ToDecimal(goods["FSubQty"].ToString()) - Convert.ToDecimal(goods["FLINKEDQTY"].ToString());
                                // The same subtraction, in base units, using FSubBaseQty and
                                // FLINKEDBASEQTY.
                                goodsObj["FBaseQty"] = Convert.ToDecimal(goods["FSubBaseQty"].ToString()) - Convert.ToDecimal(goods["FLINKEDBASEQTY"].ToString());
                                goodsObj["FSaleUnitId_Id"] = goods["FSubUnitId_Id"];
                                goodsObj["FBaseUnitId_Id"] = goods["FBaseUnitId_Id"];
                                goodsObj["FEntryStartDate"] = entity["FStartTime"];
                                goodsObj["FEntryEndDate"] = entity["FEndTime"];
                                goodsObj["FApplyBaseQty"] = goods["FSubBaseQty"];
                                // The goods row Id and its fee entry Id are stored so each line
                                // traces back to its source rows.
                                goodsObj["FSRCSUBENTRYID"] = goods["Id"];
                                goodsObj["FSrcEntryId"] = entity["Id"];
                                goodsObj["FRemark"] = goods["FSubRemark"];
                                goodsColl.Add(goodsObj);
                            }
                        }
                    }
                }
            }           
        }
    }
}
