// Stand-in of the host platform (not the real host): the context, SQL parameters, logging, JSON
// objects and options that the plug-ins use, plus the namespaces they import without using.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS
{
    /// <summary>Carries the database connection string of the stand-in host.</summary>
    public class Context
    {
        public string ConnectionString { get; set; }
    }

    public enum KDDbType
    {
        Int64,
        Object,
        Int64Array,
        udt_inttable
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            this.Name = name;
            this.DbType = type;
            this.Value = value;
        }

        public string Name { get; }

        public KDDbType DbType { get; }

        public object Value { get; }
    }
}

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Info(string module, string message)
        {
            Console.Error.WriteLine($"[{module}] {message}");
        }
    }
}

namespace Kingdee.BOS.JSON
{
    /// <summary>A JSON object; a missing key reads as null.</summary>
    public class JSONObject : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get { return this.TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }
}

namespace Kingdee.BOS.Orm
{
    public class OperateOption
    {
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        public static OperateOption Create()
        {
            return new OperateOption();
        }

        public void SetVariableValue(string name, object value)
        {
            this.variables[name] = value;
        }
    }
}

namespace Kingdee.K3.Core.SCM.Args
{
    public class ConvertArgs
    {
        public string SrcFormId { get; set; }

        public string DestFormId { get; set; }

        public string RuleName { get; set; }
    }
}

// Namespaces the plug-ins import but take nothing from.
namespace Kingdee.BOS.KDThread { internal class Unused { } }
namespace Kingdee.BOS.KDThread.Interface { internal class Unused { } }
namespace Kingdee.BOS.Resource { internal class Unused { } }
namespace Kingdee.BOS.Util { internal class Unused { } }
namespace Kingdee.BOS.SqlBuilder { internal class Unused { } }
namespace Kingdee.BOS.Core.Const { internal class Unused { } }
namespace Kingdee.BOS.Core.Bill { internal class Unused { } }
namespace Kingdee.BOS.Core.Bill.PlugIn { internal class Unused { } }
namespace Kingdee.BOS.Core.Bill.PlugIn.Args { internal class Unused { } }
namespace Kingdee.BOS.Core.BusinessFlow { internal class Unused { } }
namespace Kingdee.BOS.Core.SqlBuilder { internal class Unused { } }
namespace Kingdee.BOS.Core.List.PlugIn.Args { internal class Unused { } }
namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel { internal class Unused { } }
namespace Kingdee.BOS.Core.Metadata.FormElement { internal class Unused { } }
namespace Kingdee.BOS.Core.Metadata.EntityElement { internal class Unused { } }
namespace Kingdee.BOS.Core.Metadata.FieldElement { internal class Unused { } }
namespace Kingdee.BOS.Core.Metadata.BarElement { internal class Unused { } }
namespace Kingdee.BOS.Core.Metadata.QueryElement { internal class Unused { } }
namespace Kingdee.K3.Core.SCM { internal class Unused { } }
