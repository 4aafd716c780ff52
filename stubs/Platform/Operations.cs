// Stand-in of the host platform (not the real host): operation plug-ins, validators, operation
// results and the runner that performs an operation on bills the way the host does.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Core
{
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity, int dataEntityIndex, int rowIndex)
        {
            this.DataEntity = dataEntity;
            this.DataEntityIndex = dataEntityIndex;
            this.RowIndex = rowIndex;
        }

        public DynamicObject DataEntity { get; }

        public int DataEntityIndex { get; }

        public int RowIndex { get; }

        public object this[string name]
        {
            get { return this.DataEntity[name]; }
        }
    }

    public class ExtendedDataEntitySet
    {
        private readonly Dictionary<string, ExtendedDataEntity[]> entities = new Dictionary<string, ExtendedDataEntity[]>();

        internal ExtendedDataEntitySet(string entityKey, ExtendedDataEntity[] rows)
        {
            this.entities[entityKey] = rows;
        }

        public ExtendedDataEntity[] FindByEntityKey(string entityKey)
        {
            return this.entities.TryGetValue(entityKey, out ExtendedDataEntity[] rows) ? rows : new ExtendedDataEntity[0];
        }
    }
}

namespace Kingdee.BOS.Core.Validation
{
    public enum ErrorLevel
    {
        Error,
        FatalError
    }

    public class ValidationErrorInfo
    {
        /// <summary>
        /// This stub keeps only the bill key, message and title and drops the other arguments,
        /// which the platform's class keeps.
        /// </summary>
        public ValidationErrorInfo(string fieldKey, string billPKID, int dataEntityIndex, int rowIndex, string id, string message, string title, ErrorLevel level = ErrorLevel.Error)
        {
            this.BillPKID = billPKID;
            this.Message = message;
            this.Title = title;
        }

        public string BillPKID { get; }

        public string Message { get; }

        public string Title { get; }
    }

    public class ValidateContext
    {
        internal List<ValidationErrorInfo> Errors { get; } = new List<ValidationErrorInfo>();

        public void AddError(object dataEntity, ValidationErrorInfo error)
        {
            this.Errors.Add(error);
        }
    }

    public abstract class AbstractValidator
    {
        public bool AlwaysValidate { get; set; }

        public string EntityKey { get; set; }

        public Context Context { get; set; }

        public abstract void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx);
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public class OperateResult
    {
        public string Message { get; set; }

        public bool SuccessStatus { get; set; }

        public object PKValue { get; set; }
    }

    public interface IOperationResult
    {
        bool IsSuccess { get; set; }

        List<ValidationErrorInfo> ValidationErrors { get; }

        List<OperateResult> OperateResult { get; }

        IEnumerable<DynamicObject> SuccessDataEnity { get; set; }
    }

    /// <summary>Fails once it is set false or once it holds a validation error.</summary>
    public class OperationResult : IOperationResult
    {
        private bool success = true;

        public bool IsSuccess
        {
            get { return this.success && this.ValidationErrors.Count == 0; }
            set { this.success = value; }
        }

        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();

        public List<OperateResult> OperateResult { get; } = new List<OperateResult>();

        public IEnumerable<DynamicObject> SuccessDataEnity { get; set; } = new DynamicObject[0];
    }

    public static class OperationResultExt
    {
        public static void MergeResult(IOperationResult target, IOperationResult source)
        {
            target.OperateResult.AddRange(source.OperateResult);
            target.ValidationErrors.AddRange(source.ValidationErrors);
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class AddValidatorsEventArgs
    {
        public List<AbstractValidator> Validators { get; } = new List<AbstractValidator>();
    }

    public class BeforeExecuteOperationTransaction
    {
        public IEnumerable<ExtendedDataEntity> SelectedRows { get; set; }
    }

    public class EndOperationTransactionArgs
    {
        public DynamicObject[] DataEntitys { get; set; }
    }

    public class AfterExecuteOperationTransaction
    {
        public DynamicObject[] DataEntitys { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; set; }

        public IOperationResult OperationResult { get; set; }

        public virtual void OnAddValidators(AddValidatorsEventArgs e)
        {
        }

        public virtual void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
        }

        public virtual void EndOperationTransaction(EndOperationTransactionArgs e)
        {
        }

        public virtual void AfterExecuteOperationTransaction(AfterExecuteOperationTransaction e)
        {
        }
    }
}

namespace Kingdee.BOS.App
{
    /// <summary>
    /// Performs an operation (Save, Draft, Submit, CancelAssign, Audit, UnAudit, Delete) on bills
    /// of a form: the plug-ins that the form registers for it, their validators, then one
    /// transaction around the Before and End events and the operation's own write.
    /// </summary>
    public static class OperationRunner
    {
        private static readonly Dictionary<string, string> Statuses = new Dictionary<string, string>
        {
            { "Submit", "B" }, { "Audit", "C" }, { "UnAudit", "D" }, { "CancelAssign", "D" }
        };

        public static IOperationResult Run(Context ctx, string formId, string operation, DynamicObject[] bills)
        {
            var result = new OperationResult();
            BusinessInfo info = MetadataStore.Load(formId).BusinessInfo;
            List<AbstractOperationServicePlugIn> plugIns = MetadataStore.PlugIns(formId, operation).Select(MetadataStore.Create<AbstractOperationServicePlugIn>).ToList();
            var validatorArgs = new AddValidatorsEventArgs();
            foreach (AbstractOperationServicePlugIn plugIn in plugIns)
            {
                plugIn.Context = ctx;
                plugIn.OperationResult = result;
                plugIn.OnAddValidators(validatorArgs);
            }
            ExtendedDataEntity[] rows = bills.Select((bill, i) => new ExtendedDataEntity(bill, i, 0)).ToArray();
            var validateContext = new ValidateContext();
            foreach (AbstractValidator validator in validatorArgs.Validators)
            {
                validator.Context = ctx;
                validator.Validate(rows, validateContext, ctx);
            }
            result.ValidationErrors.AddRange(validateContext.Errors);
            if (!result.IsSuccess)
            {
                return result;
            }
            try
            {
                using (var scope = new SessionScope())
                {
                    scope.Begin(ctx);
                    plugIns.ForEach(p => p.BeforeExecuteOperationTransaction(new BeforeExecuteOperationTransaction { SelectedRows = rows }));
                    if (operation == "Save" || operation == "Draft")
                    {
                        DataStore.Save(ctx, info.GetDynamicObjectType(), bills, operation == "Save" ? "A" : "Z");
                    }
                    else if (operation == "Delete")
                    {
                        DataStore.Delete(ctx, info.GetDynamicObjectType(), bills.Select(b => Convert.ToInt64(b["Id"])).ToArray());
                    }
                    else
                    {
                        DataStore.SetStatus(ctx, info.GetDynamicObjectType(), bills, Statuses[operation]);
                    }
                    plugIns.ForEach(p => p.EndOperationTransaction(new EndOperationTransactionArgs { DataEntitys = bills }));
                    scope.Commit();
                }
                result.OperateResult.AddRange(bills.Select(b => new OperateResult { PKValue = b["Id"], SuccessStatus = true, Message = string.Empty }));
                result.SuccessDataEnity = bills;
                plugIns.ForEach(p => p.AfterExecuteOperationTransaction(new AfterExecuteOperationTransaction { DataEntitys = bills }));
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ValidationErrors.AddRange(rows.Select(r => new ValidationErrorInfo(string.Empty, Convert.ToString(r["Id"]), r.DataEntityIndex, 0, string.Empty, ex.Message, operation)));
            }
            return result;
        }

        /// <summary>Loads the stored bills with these keys and runs the operation on them.</summary>
        public static IOperationResult Run(Context ctx, string formId, string operation, object[] pks)
        {
            DynamicObjectType type = MetadataStore.Load(formId).BusinessInfo.GetDynamicObjectType();
            return Run(ctx, formId, operation, BusinessDataServiceHelper.Load(ctx, pks, type));
        }
    }
}
