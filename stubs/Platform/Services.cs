// Stand-in of the host platform (not the real host): the services the plug-ins ask for: metadata,
// the operations through the runner, the push of bills by convert rule, the business flow links,
// and the supply chain services that read org defaults and exchange rates from host tables.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Contracts
{
    public interface IMetaDataService
    {
        /// <summary>The form's metadata, or null for an unknown form.</summary>
        FormMetadata Load(Context ctx, string formId, bool loadReferenceMetadata = false);

        List<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId);
    }

    public interface IAuditService
    {
        IOperationResult Audit(Context ctx, BusinessInfo info, object[] pks, OperateOption option);

        IOperationResult UnAudit(Context ctx, BusinessInfo info, object[] pks, OperateOption option);
    }

    public interface IDraftService
    {
        IOperationResult Draft(Context ctx, BusinessInfo info, DynamicObject[] dataEntities, OperateOption option);
    }

    public interface ISaveService
    {
        IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] dataEntities, OperateOption option);
    }

    public interface ISubmitService
    {
        IOperationResult Submit(Context ctx, BusinessInfo info, object[] pks, string operationNumber, OperateOption option);
    }

    public interface IConvertService
    {
        ConvertOperationResult Push(Context ctx, PushArgs args, OperateOption option, bool autoSave);
    }

    public interface IBusinessFlowDataService
    {
        ReadInstDatasWithHisResult LoadInstDatasWithHis(Context ctx, ReadInstDatasWithHisArgs args);
    }

    public static class ServiceFactory
    {
        public static IMetaDataService GetMetaDataService(Context ctx)
        {
            return HostService.Instance;
        }

        public static void CloseService(object service)
        {
        }
    }

    /// <summary>One object behind every service interface of the stand-in.</summary>
    internal class HostService : IMetaDataService, IAuditService, IDraftService, ISaveService, ISubmitService, IConvertService, IBusinessFlowDataService
    {
        internal static readonly HostService Instance = new HostService();

        public FormMetadata Load(Context ctx, string formId, bool loadReferenceMetadata = false)
        {
            return MetadataStore.Load(formId);
        }

        public List<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId)
        {
            return MetadataStore.Rules(sourceFormId, targetFormId);
        }

        public IOperationResult Audit(Context ctx, BusinessInfo info, object[] pks, OperateOption option)
        {
            return App.OperationRunner.Run(ctx, info.FormId, "Audit", pks);
        }

        public IOperationResult UnAudit(Context ctx, BusinessInfo info, object[] pks, OperateOption option)
        {
            return App.OperationRunner.Run(ctx, info.FormId, "UnAudit", pks);
        }

        public IOperationResult Draft(Context ctx, BusinessInfo info, DynamicObject[] dataEntities, OperateOption option)
        {
            return App.OperationRunner.Run(ctx, info.FormId, "Draft", dataEntities);
        }

        public IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] dataEntities, OperateOption option)
        {
            return App.OperationRunner.Run(ctx, info.FormId, "Save", dataEntities);
        }

        public IOperationResult Submit(Context ctx, BusinessInfo info, object[] pks, string operationNumber, OperateOption option)
        {
            return App.OperationRunner.Run(ctx, info.FormId, operationNumber, pks);
        }

        /// <summary>
        /// One target bill per source bill of the selected rows, head maps applied, one entry row
        /// per selected source entry with the entry maps applied, then the rule's plug-ins. Nothing
        /// is saved. The permission check of the option is not rebuilt.
        /// </summary>
        public ConvertOperationResult Push(Context ctx, PushArgs args, OperateOption option, bool autoSave)
        {
            ConvertRuleElement rule = args.ConvertRule;
            DynamicObjectType sourceType = MetadataStore.Load(rule.SourceFormId).BusinessInfo.GetDynamicObjectType();
            BusinessInfo targetInfo = MetadataStore.Load(rule.TargetFormId).BusinessInfo;
            var sourceData = new DynamicObjectCollection(new DynamicObjectType { Name = "SourceData", Fields = { "FID", "FENTRYID" } });
            var heads = new List<DynamicObject>();
            foreach (DynamicObject source in BusinessDataServiceHelper.Load(ctx, args.SelectedRows.Select(r => (object)r.PrimaryKeyValue).Distinct().ToArray(), sourceType))
            {
                var target = new DynamicObject(targetInfo.GetDynamicObjectType());
                Map(rule.HeadMaps, source, target);
                target["FBillTypeID"] = args.TargetBillTypeId;
                var targetRows = (DynamicObjectCollection)target[rule.TargetEntity];
                foreach (ListSelectedRow selected in args.SelectedRows.Where(r => Convert.ToInt64(r.PrimaryKeyValue) == Convert.ToInt64(source["Id"])))
                {
                    DynamicObject sourceRow = ((DynamicObjectCollection)source[rule.SourceEntity]).First(r => Convert.ToInt64(r["Id"]) == Convert.ToInt64(selected.EntryPrimaryKeyValue));
                    var targetRow = new DynamicObject(targetRows.DynamicCollectionItemPropertyType);
                    Map(rule.EntryMaps, sourceRow, targetRow);
                    targetRows.Add(targetRow);
                    var data = new DynamicObject(sourceData.DynamicCollectionItemPropertyType);
                    data["FID"] = source["Id"];
                    data["FENTRYID"] = sourceRow["Id"];
                    sourceData.Add(data);
                }
                heads.Add(target);
            }
            ExtendedDataEntity[] targets = heads.Select((h, i) => new ExtendedDataEntity(h, i, 0)).ToArray();
            var set = new ExtendedDataEntitySet("FBillHead", targets);
            List<AbstractConvertPlugIn> plugIns = rule.PlugIns.Select(MetadataStore.Create<AbstractConvertPlugIn>).ToList();
            plugIns.ForEach(p => p.Context = ctx);
            plugIns.ForEach(p => p.OnGetSourceData(new GetSourceDataEventArgs { SourceData = sourceData }));
            plugIns.ForEach(p => p.OnAfterFieldMapping(new AfterFieldMappingEventArgs { TargetExtendDataEntitySet = set, TargetBusinessInfo = targetInfo }));
            plugIns.ForEach(p => p.OnAfterCreateLink(new CreateLinkEventArgs { TargetExtendedDataEntities = set, TargetBusinessInfo = targetInfo }));
            plugIns.ForEach(p => p.AfterConvert(new AfterConvertEventArgs()));
            return new ConvertOperationResult { TargetDataEntities = targets };
        }

        private static void Map(List<string> maps, DynamicObject source, DynamicObject target)
        {
            foreach (string[] map in maps.Select(m => m.Split('=')))
            {
                target[map[0]] = source[map[1]];
            }
        }

        /// <summary>
        /// TmpTableEntry: a session temp table with every link row of the flow instances that the
        /// given entries take part in; the other three tables are made too, for the caller to drop.
        /// </summary>
        public ReadInstDatasWithHisResult LoadInstDatasWithHis(Context ctx, ReadInstDatasWithHisArgs args)
        {
            string table = MetadataStore.Load(args.FormId).BusinessInfo.GetDynamicObjectType().Entities.First(e => e.Name == args.EntityKey).Table;
            string suffix = Guid.NewGuid().ToString("N");
            var result = new ReadInstDatasWithHisResult
            {
                TmpTableMasterIds = "TMP_MASTER_" + suffix,
                TmpTableInst = "TMP_INST_" + suffix,
                TmpTableEntry = "TMP_ENTRY_" + suffix,
                TmpTableAmount = "TMP_AMOUNT_" + suffix
            };
            string sql = $@"CREATE TEMP TABLE {result.TmpTableEntry} AS SELECT * FROM T_BF_INSTANCEENTRY WHERE FINSTANCEID IN
                (SELECT FINSTANCEID FROM T_BF_INSTANCEENTRY WHERE (FSTABLENAME=@table AND FSID = ANY(@ids)) OR (FTTABLENAME=@table AND FTID = ANY(@ids)));
                CREATE TEMP TABLE {result.TmpTableInst} AS SELECT DISTINCT FINSTANCEID FROM {result.TmpTableEntry};
                CREATE TEMP TABLE {result.TmpTableMasterIds} (FID BIGINT);
                CREATE TEMP TABLE {result.TmpTableAmount} (FENTRYID BIGINT, FAMOUNT DECIMAL(23,10));";
            SessionScope.Run(ctx, sql, new[] { new SqlParam("@ids", KDDbType.Int64Array, args.EntryIds) }, cmd =>
            {
                cmd.Parameters.AddWithValue("table", table);
                return cmd.ExecuteNonQuery();
            });
            return result;
        }
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        public static T GetService<T>()
        {
            return (T)(object)HostService.Instance;
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    public class ConvertOperationResult : OperationResult
    {
        public ExtendedDataEntity[] TargetDataEntities { get; set; }
    }
}

namespace Kingdee.BOS.Core.List
{
    public class ListSelectedRow
    {
        /// <summary>
        /// This stub keeps only the two key values and drops the row key and form id, which the
        /// platform's class keeps.
        /// </summary>
        public ListSelectedRow(string primaryKeyValue, string entryPrimaryKeyValue, int rowKey, string formId)
        {
            this.PrimaryKeyValue = primaryKeyValue;
            this.EntryPrimaryKeyValue = entryPrimaryKeyValue;
        }

        public string PrimaryKeyValue { get; }

        public string EntryPrimaryKeyValue { get; }
    }

    public class ListSelectedRowCollection : List<ListSelectedRow>
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs
{
    public class PushArgs
    {
        public PushArgs(ConvertRuleElement rule, ListSelectedRow[] selectedRows)
        {
            this.ConvertRule = rule;
            this.SelectedRows = selectedRows;
        }

        public ConvertRuleElement ConvertRule { get; }

        public ListSelectedRow[] SelectedRows { get; }

        public string TargetBillTypeId { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args
{
    public class GetSourceDataEventArgs
    {
        public DynamicObjectCollection SourceData { get; set; }
    }

    public class AfterFieldMappingEventArgs
    {
        public ExtendedDataEntitySet TargetExtendDataEntitySet { get; set; }

        public BusinessInfo TargetBusinessInfo { get; set; }
    }

    public class CreateLinkEventArgs
    {
        public ExtendedDataEntitySet TargetExtendedDataEntities { get; set; }

        public BusinessInfo TargetBusinessInfo { get; set; }
    }

    public class AfterConvertEventArgs
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn
{
    public abstract class AbstractConvertPlugIn
    {
        public Context Context { get; set; }

        public virtual void OnGetSourceData(GetSourceDataEventArgs e)
        {
        }

        public virtual void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
        }

        public virtual void OnAfterCreateLink(CreateLinkEventArgs e)
        {
        }

        public virtual void AfterConvert(AfterConvertEventArgs e)
        {
        }
    }
}

namespace Kingdee.BOS.Core.BusinessFlow.ServiceArgs
{
    public class ReadInstDatasWithHisArgs
    {
        public ReadInstDatasWithHisArgs(string formId, string entityKey, long[] entryIds)
        {
            this.FormId = formId;
            this.EntityKey = entityKey;
            this.EntryIds = entryIds;
        }

        public string FormId { get; }

        public string EntityKey { get; }

        public long[] EntryIds { get; }
    }

    public class ReadInstDatasWithHisResult
    {
        public string TmpTableMasterIds { get; set; }

        public string TmpTableInst { get; set; }

        public string TmpTableEntry { get; set; }

        public string TmpTableAmount { get; set; }
    }
}

namespace Kingdee.K3.SCM.Contracts
{
    public interface ICommonService
    {
        JSONObject GetDefCurrencyAndExchangeTypeByBizOrgID(Context ctx, long orgId);
    }

    public static class ServiceFactory
    {
        public static T GetService<T>(Context ctx)
        {
            return (T)(object)new CommonService();
        }
    }

    internal class CommonService : ICommonService
    {
        /// <summary>The org's default currency (FCyForID) and rate type (FRateType), null when it has none.</summary>
        public JSONObject GetDefCurrencyAndExchangeTypeByBizOrgID(Context ctx, long orgId)
        {
            DynamicObject row = DBUtils.ExecuteDynamicObject(ctx, "SELECT FCURRENCYID, FRATETYPEID FROM T_BAS_ORGDEFAULT WHERE FORGID=@org", parameters: new SqlParam("@org", KDDbType.Int64, orgId)).FirstOrDefault();
            return row == null ? null : new JSONObject { { "FCyForID", row["FCURRENCYID"] }, { "FRateType", row["FRATETYPEID"] } };
        }
    }
}

namespace Kingdee.K3.SCM.ServiceHelper
{
    public static class CommonServiceHelper
    {
        /// <summary>1 from a currency to itself, else the org's rate from the host rate table (0 when none).</summary>
        public static decimal GetExchangeRate(Context ctx, long orgId, long fromCurrencyId, long toCurrencyId)
        {
            if (fromCurrencyId == toCurrencyId)
            {
                return 1m;
            }
            string sql = "SELECT FRATE FROM T_BD_RATE WHERE FORGID=@org AND FCYFORID=@from AND FCYTOID=@to";
            return DBUtils.ExecuteScalar(ctx, sql, 0m, new SqlParam("@org", KDDbType.Int64, orgId), new SqlParam("@from", KDDbType.Int64, fromCurrencyId), new SqlParam("@to", KDDbType.Int64, toCurrencyId));
        }
    }
}
