/*
 * On approval of a subcontract payment application, writes the bill's date and amount back to the
 * monthly payment plan it came from. F_QX_SourceBillNo locates the plan by bill number. Every plan
 * row whose F_QX_SubContractBill equals the bill's F_QX_subpid then takes the bill's FCreateDate
 * and F_QX_applyamount, and the plan is saved. OnPreparePropertys adds the four fields this reads.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.ComponentModel;
using System.Linq;
using ToolsClass;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    [Description("工程分包合同付款申请单审批回写")]
    public class GcfbfksqdApproval : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        public override void BeginOperationTransaction(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);
            foreach (var item in e.DataEntitys)
            {
                //读取月度支付计划
                QueryBuilderParemeter planPara = new QueryBuilderParemeter();
                planPara.FormId = "QX_PM_MonPaymentPlan";
                // Quotes in the source number are doubled so it stays inside the SQL literal.
                planPara.FilterClauseWihtKey = string.Format("FBILLNO = '{0}'", Convert.ToString(item["F_QX_SourceBillNo"]).Replace("'", "''"));
                var planFormObj = MetaDataServiceHelper.Load(Context, "QX_PM_MonPaymentPlan") as FormMetadata;
                DynamicObject[] planObjs = BusinessDataServiceHelper.Load(Context, planFormObj.BusinessInfo.GetDynamicObjectType(), planPara);
                // First throws when no plan has that number, and only the first plan found is
                // changed.
                DynamicObjectCollection fEntity = planObjs.First()["FEntity"] as DynamicObjectCollection;
                foreach (DynamicObject subdto in fEntity)
                {
                    // The match compares text. Every matching row is overwritten, and a null in
                    // either field throws on ToString.
                    if (subdto["F_QX_SubContractBill"].ToString() == item["F_QX_subpid"].ToString())
                    {
                        //回写结算日期
                        subdto["F_QX_BalanceDate"] = item["FCreateDate"];
                        //回写结算金额
                        subdto["F_QX_BalanceAmount"] = item["F_QX_applyamount"];
                    }
                }
                // The plan is saved even when no row matched.
                ToolsClass.ToolsClass.SaveData(planObjs.First(), Context, "QX_PM_MonPaymentPlan");
            }
        }
        public override void OnPreparePropertys(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreparePropertysEventArgs e)
        {
            base.OnPreparePropertys(e);
            e.FieldKeys.Add("F_QX_SourceBillNo");
            e.FieldKeys.Add("F_QX_applyamount");
            e.FieldKeys.Add("F_QX_subpid");
            e.FieldKeys.Add("FCreateDate");
        }

    }
}
