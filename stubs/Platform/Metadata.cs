// Stand-in of the host platform (not the real host): form metadata, convert rules and plug-in
// registrations, read from the plain data files in Metadata/ beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class FormMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }
    }

    public class BusinessInfo
    {
        private readonly DynamicObjectType type;

        internal BusinessInfo(string formId, DynamicObjectType type)
        {
            this.FormId = formId;
            this.type = type;
        }

        public string FormId { get; }

        public DynamicObjectType GetDynamicObjectType()
        {
            return this.type;
        }
    }

    /// <summary>
    /// Metadata/{FormId}.json holds a form (its DynamicObjectType), PlugIns.json the plug-in
    /// classes each form's operations run, ConvertRules.json the convert rules.
    /// </summary>
    internal static class MetadataStore
    {
        private static T Read<T>(string name)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Metadata", name + ".json");
            return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file)) : default(T);
        }

        internal static FormMetadata Load(string formId)
        {
            DynamicObjectType type = Read<DynamicObjectType>(formId);
            if (type == null)
            {
                return null;
            }
            type.Name = formId;
            return new FormMetadata { BusinessInfo = new BusinessInfo(formId, type) };
        }

        internal static List<string> PlugIns(string formId, string operation)
        {
            var all = Read<Dictionary<string, Dictionary<string, List<string>>>>("PlugIns");
            return all.TryGetValue(formId, out var operations) && operations.TryGetValue(operation, out var plugIns) ? plugIns : new List<string>();
        }

        internal static List<ConvertRuleElement> Rules(string sourceFormId, string targetFormId)
        {
            return Read<List<ConvertRuleElement>>("ConvertRules").Where(r => r.SourceFormId == sourceFormId && r.TargetFormId == targetFormId).ToList();
        }

        internal static T Create<T>(string className)
        {
            return (T)Activator.CreateInstance(Type.GetType(className, true));
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    /// <summary>
    /// A convert rule: the entry rows of SourceEntity become rows of TargetEntity; HeadMaps and
    /// EntryMaps are "TargetProperty=SourceProperty".
    /// </summary>
    public class ConvertRuleElement
    {
        public string Id { get; set; }

        public string SourceFormId { get; set; }

        public string TargetFormId { get; set; }

        public string SourceEntity { get; set; }

        public string TargetEntity { get; set; }

        public List<string> PlugIns { get; set; } = new List<string>();

        public List<ConvertPolicyElement> Policies { get; set; } = new List<ConvertPolicyElement>();

        public List<string> HeadMaps { get; set; } = new List<string>();

        public List<string> EntryMaps { get; set; } = new List<string>();

        public bool FreePush { get; set; }
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
    [JsonDerivedType(typeof(BillTypeMapPolicyElement), "BillTypeMap")]
    public class ConvertPolicyElement
    {
    }

    public class BillTypeMapPolicyElement : ConvertPolicyElement
    {
        public List<BillTypeMapElement> BillTypeMaps { get; set; } = new List<BillTypeMapElement>();
    }

    public class BillTypeMapElement
    {
        public string SourceBillTypeId { get; set; }

        public string TargetBillTypeId { get; set; }
    }
}
