// The user at the host's toolbar: runs one operation on stored bills, or pushes bills into another
// form and saves what the push made, on the stand-in host.
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace MemExample
{
    /// <summary>
    /// Command-line driver. The second argument picks the path: "Push" goes through the convert
    /// service and then Save, and any other word is run as a named operation through
    /// OperationRunner.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Because && binds tighter than ||, this reads as "fewer than three arguments, or Push
            // with fewer than four". So "F Push G" fails the check, and "F Push G 7" passes it.
            if (args.Length < 3 || args[1] == "Push" && args.Length < 4)
            {
                Console.Error.WriteLine("usage: <FormId> <Operation> <id>... | <SourceFormId> Push <TargetFormId> <id>...");
                // Exit code 2 means bad usage. It stays distinct from 1, which Main returns when
                // the operation or the save did not succeed.
                return 2;
            }
            // MEM_DB, when set, replaces the built-in local connection string.
            var ctx = new Context { ConnectionString = Environment.GetEnvironmentVariable("MEM_DB") ?? "Host=localhost;Username=mem;Password=mem;Database=mem" };
            // Ids stay strings and are passed as object keys. For example, "F Audit 101 102" calls
            // Run(ctx, "F", "Audit", {"101", "102"}), and a push takes its ids from the fourth
            // argument on.
            IOperationResult result = args[1] == "Push"
                ? Push(ctx, args[0], args[2], args.Skip(3).ToArray<object>())
                : OperationRunner.Run(ctx, args[0], args[1], args.Skip(2).ToArray<object>());
            foreach (var error in result.ValidationErrors)
            {
                Console.WriteLine($"{error.BillPKID}\t{error.Title}\t{error.Message}");
            }
            // Per-bill results are printed only when no validation error came back.
            if (result.ValidationErrors.Count == 0)
            {
                result.OperateResult.ForEach(r => Console.WriteLine($"{r.PKValue}\t{r.SuccessStatus}\t{r.Message}"));
            }
            return result.IsSuccess ? 0 : 1;
        }

        /// <summary>Pushes every entry of the source bills, saves the new bills and prints them.</summary>
        private static IOperationResult Push(Context ctx, string sourceFormId, string targetFormId, object[] ids)
        {
            IMetaDataService metadata = ServiceHelper.GetService<IMetaDataService>();
            // Uses the first convert rule between the two forms. LINQ's First throws
            // InvalidOperationException when none is returned.
            ConvertRuleElement rule = metadata.GetConvertRules(ctx, sourceFormId, targetFormId).First();
            DynamicObject[] sources = BusinessDataServiceHelper.Load(ctx, ids, metadata.Load(ctx, sourceFormId).BusinessInfo.GetDynamicObjectType());
            // Builds one selected row per row of the rule's source entity, each holding the bill
            // id and the entry id as strings. A bill with two entries therefore yields two rows
            // with the same bill id.
            ListSelectedRow[] rows = sources.SelectMany(b => ((DynamicObjectCollection)b[rule.SourceEntity])
                .Select(e => new ListSelectedRow(b["Id"].ToString(), e["Id"].ToString(), 0, sourceFormId))).ToArray();
            // Push is called with autoSave false. Its target bills are then handed to the Save
            // service below.
            ConvertOperationResult pushed = ServiceHelper.GetService<IConvertService>().Push(ctx, new PushArgs(rule, rows), OperateOption.Create(), false);
            DynamicObject[] bills = pushed.TargetDataEntities.Select(t => t.DataEntity).ToArray();
            BusinessInfo info = metadata.Load(ctx, targetFormId).BusinessInfo;
            IOperationResult saved = ServiceHelper.GetService<ISaveService>().Save(ctx, info, bills, OperateOption.Create());
            if (saved.IsSuccess)
            {
                // Keys are read from the same bill objects after the save, and those bills are
                // reloaded from storage for printing.
                object[] keys = bills.Select(b => b["Id"]).ToArray();
                BusinessDataServiceHelper.Load(ctx, keys, info.GetDynamicObjectType()).ToList().ForEach(b => Print(b, string.Empty));
            }
            // Only the save result is returned, so Main's exit code follows the save.
            return saved;
        }

        /// <summary>
        /// Writes Id and then each field name, taking the part before any '='. For example,
        /// "Qty=FQTY" prints as Qty=value. It then recurses into every row of each nested entity.
        /// </summary>
        private static void Print(DynamicObject obj, string indent)
        {
            var names = new[] { "Id" }.Concat(obj.DynamicObjectType.Fields.Select(f => f.Split('=')[0]));
            Console.WriteLine(indent + string.Join(" ", names.Select(n => $"{n}={obj[n]}")));
            foreach (var entity in obj.DynamicObjectType.Entities)
            {
                foreach (DynamicObject row in (DynamicObjectCollection)obj[entity.Name])
                {
                    // The prefix grows with each level. A row of entity E prints as "  E: Id=…",
                    // and a row of F nested in it as "  E:   F: Id=…".
                    Print(row, indent + "  " + entity.Name + ": ");
                }
            }
        }
    }
}
