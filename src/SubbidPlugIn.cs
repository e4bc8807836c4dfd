/*
 * Operation plugin that adds SubbidValicator, bound to the FEntity entity, to the operation's
 * validators. Its other two overrides only call the base methods.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    public class SubbidPlugIn : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            base.OnPreparePropertys(e);
        }

        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            base.OnAddValidators(e);
            // EntityKey sets FEntity as the entity the validator is bound to.
            var validator = new SubbidValicator() { EntityKey = "FEntity" };
            e.Validators.Add(validator);
        }

        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
        }

    }
}
