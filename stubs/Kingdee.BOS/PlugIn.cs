// Stand-in for the Kingdee BOS API: the plug-in base classes, event arguments, validation and
// operation results that the host hands to the plug-ins.
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core
{
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity, int dataEntityIndex)
        {
            DataEntity = dataEntity;
            DataEntityIndex = dataEntityIndex;
        }

        public DynamicObject DataEntity { get; }
        public int DataEntityIndex { get; }

        public object this[string name]
        {
            get { return DataEntity[name]; }
            set { DataEntity[name] = value; }
        }
    }

    /// <summary>
    /// Bills with their entries: "FBillHead" gives the bills, any other key the rows of that entry
    /// in each bill, each with its bill's index.
    /// </summary>
    public class ExtendedDataEntitySet
    {
        private readonly DynamicObject[] bills;

        public ExtendedDataEntitySet(DynamicObject[] bills)
        {
            this.bills = bills;
        }

        public ExtendedDataEntity[] FindByEntityKey(string entityKey)
        {
            if (entityKey == "FBillHead")
            {
                return bills.Select((bill, index) => new ExtendedDataEntity(bill, index)).ToArray();
            }
            return bills.SelectMany((bill, index) => ((DynamicObjectCollection)bill[entityKey]).Select(row => new ExtendedDataEntity(row, index))).ToArray();
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public interface IOperationResult
    {
        bool IsSuccess { get; }
        List<ValidationErrorInfo> ValidationErrors { get; }
    }

    public class OperationResult : IOperationResult
    {
        public bool IsSuccess => ValidationErrors.Count == 0;
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; set; }
        public IOperationResult OperationResult { get; } = new OperationResult();

        public virtual void OnPreparePropertys(PreparePropertysEventArgs e) { }
        public virtual void OnAddValidators(AddValidatorsEventArgs e) { }
        public virtual void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e) { }
        public virtual void BeginOperationTransaction(BeginOperationTransactionArgs e) { }
        public virtual void EndOperationTransaction(EndOperationTransactionArgs e) { }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class PreparePropertysEventArgs
    {
        public List<string> FieldKeys { get; } = new List<string>();
    }

    public class AddValidatorsEventArgs
    {
        public List<AbstractValidator> Validators { get; } = new List<AbstractValidator>();
    }

    public class BeforeExecuteOperationTransaction
    {
        public ExtendedDataEntity[] SelectedRows { get; set; }
        public bool Cancel { get; set; }
    }

    public class BeginOperationTransactionArgs
    {
        public DynamicObject[] DataEntitys { get; set; }
    }

    public class EndOperationTransactionArgs
    {
        public DynamicObject[] DataEntitys { get; set; }
    }
}

namespace Kingdee.BOS.Core.Validation
{
    public enum ErrorLevel { Error, FatalError }

    public abstract class AbstractValidator
    {
        public string EntityKey { get; set; }

        public abstract void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx);
    }

    public class ValidateContext
    {
        public List<ValidationErrorInfo> Errors { get; } = new List<ValidationErrorInfo>();

        public void AddError(ExtendedDataEntity dataEntity, ValidationErrorInfo error) => Errors.Add(error);
    }

    public class ValidationErrorInfo
    {
        /// <summary>
        /// This stub keeps only the bill index and message and ignores the field key, primary key
        /// value, row index, id, title and level, which Kingdee's ValidationErrorInfo keeps as
        /// properties.
        /// </summary>
        public ValidationErrorInfo(string displayToFieldKey, string pkValue, int dataEntityIndex, int rowIndex, string id, string message, string title, ErrorLevel level)
        {
            DataEntityIndex = dataEntityIndex;
            Message = message;
        }

        public int DataEntityIndex { get; }
        public string Message { get; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn
{
    public abstract class AbstractConvertPlugIn
    {
        public Context Context { get; set; }

        public virtual void OnQueryBuilderParemeter(QueryBuilderParemeterEventArgs e) { }
        public virtual void AfterConvert(AfterConvertEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args
{
    public class QueryBuilderParemeterEventArgs
    {
        public List<SelectorItemInfo> SelectItems { get; } = new List<SelectorItemInfo>();
    }

    public class AfterConvertEventArgs
    {
        public BusinessInfo SourceBusinessInfo { get; set; }
        public BusinessInfo TargetBusinessInfo { get; set; }
        public ExtendedDataEntitySet Result { get; set; }
    }
}
