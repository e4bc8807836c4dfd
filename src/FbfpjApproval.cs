/*
 * Copies the outcome of a subcontractor evaluation bill onto the supplier it names. For each bill
 * that has a subcontractor set, two SQL updates write the bill's status values and conclusion type
 * into t_bd_supplier, and the conclusion type into t_BD_SupplierBase. Bills whose subcontractor
 * field is empty are skipped. OnPreparePropertys adds the four fields read here.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.Data;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    [Description("分包方评价审批")]
    public class FbfpjApproval : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            base.OnPreparePropertys(e);
            e.FieldKeys.Add("F_QX_DieOut");
            e.FieldKeys.Add("F_QX_Disabled");
            e.FieldKeys.Add("F_QX_SubConstantID");
            e.FieldKeys.Add("F_QX_Conclusion");    //分包方结论类型
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);
            foreach (var item in e.DataEntitys)
            {
                object useState= item["F_QX_DieOut"];
                object isForbid = item["F_QX_Disabled"];
                // An empty subcontractor field gives a null id, and the check below skips the bill.
                object supplierId= (item["F_QX_SubConstantID"] as DynamicObject)?["Id"];
                object conclusionType = item["F_QX_Conclusion"];
                if (supplierId!=null)
                {
                    // The bill's two status values and its conclusion type go into the supplier
                    // row. The current user is recorded in both user columns, and both date
                    // columns get the database time from sysdate.
                    string sql = "update t_bd_supplier set fttzt_qx=@UseState, fforbidstatus=@ForbidStatus,FTTR_QX=@UserId, FFORBIDERID=@ForbidderId,F_QX_COMTYPE=@ComType,fttrq_qx = sysdate,FFORBIDDATE = sysdate where fsupplierid=@SupplierId ";
                    List<SqlParam> paras = new List<SqlParam>
                    {
                        new SqlParam("@UseState", KDDbType.String, Convert.ToString(useState)),
                        new SqlParam("@ForbidStatus", KDDbType.String, Convert.ToString(isForbid)),
                        new SqlParam("@UserId", KDDbType.String, Convert.ToString(Context.UserId)),
                        new SqlParam("@ForbidderId", KDDbType.String, Convert.ToString(Context.UserId)),
                        new SqlParam("@ComType", KDDbType.String, Convert.ToString(conclusionType)),
                        new SqlParam("@SupplierId", KDDbType.String, Convert.ToString(supplierId))
                    };

                    DBUtils.Execute(Context, sql, paras);
                   // The conclusion type is written a second time into t_BD_SupplierBase for the
                   // same supplier id.
                   sql = "update t_BD_SupplierBase set F_QX_COMTYPE=@ComType where fsupplierid=@SupplierId ";
                    paras = new List<SqlParam>
                    {
                        new SqlParam("@ComType", KDDbType.String, Convert.ToString(conclusionType)),
                        new SqlParam("@SupplierId", KDDbType.String, Convert.ToString(supplierId))
                    };
                    DBUtils.Execute(Context, sql, paras);
                }
            }
        }
    }
}
