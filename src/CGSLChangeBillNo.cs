/*
 * Renames downstream bills after a receipt bill is processed. It only acts on receipt bills that
 * have status C and one fixed bill type. For each such bill it looks up the number of a
 * T_STK_INSTOCK bill that was made from the receipt. It then writes that number plus "_1" onto
 * every linked T_STK_MISDELIVERY bill with FCANCELSTATUS 'A'. OnPreparePropertys adds the three
 * fields that BeginOperationTransaction later reads from each bill.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using System.Linq;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    [Description("采购收料单审核生成下游单据")]
    public class CGSLChangeBillNo : AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            base.OnPreparePropertys(e);
            // These keys name the fields that the transaction step reads below as BillNo,
            // BillTypeId_Id and DocumentStatus.
            e.FieldKeys.Add("FBillNo");
            e.FieldKeys.Add("FBillTypeID");
            e.FieldKeys.Add("FDocumentStatus");
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);
            foreach (var item in e.DataEntitys)
            {
                object oBillNo = item["BillNo"];
                // BillTypeId_Id is the id of the bill type reference, and it is compared as text
                // against a fixed id below.
                object oBillType = item["BillTypeId_Id"];
                // A bill not in status C is skipped; the later bills of the batch still go on.
                if (item["DocumentStatus"].ToString() != "C")
                {
                    continue;
                }
                // Only bills of this one bill type go on, and all others are left unchanged.
                if (oBillType.ToString() == "5694e716758bb3")
                {
                    // The query finds the number of a T_STK_INSTOCK bill with FCANCELSTATUS 'A'
                    // whose entry names this receipt as its source. rownum<2 keeps at most one
                    // row, so when several match, only one of them is used.
                    string sql = @"select t_STK_InStock.Fbillno from T_STK_INSTOCKENTRY
                                left join t_STK_InStock on t_STK_InStock.Fid=T_STK_INSTOCKENTRY.Fid
                                where  FSRCBILLTYPEID='PUR_ReceiveBill' and rownum<2 and T_STK_INSTOCKENTRY.Fsrcbillno=@BillNo  and FCANCELSTATUS='A'";
                    string rkbillno = DBUtils.ExecuteScalar<string>(Context, sql, null, new SqlParam("@BillNo", KDDbType.String, Convert.ToString(oBillNo)));
                    // With a null result nothing is renamed.
                    if (rkbillno != null)
                    {
                        // Every T_STK_MISDELIVERY header with FCANCELSTATUS 'A' that has a row
                        // sourced from this receipt gets the same number. For example, a stock-in
                        // number 'X001 ' becomes 'X001_1' after Trim.
                        sql = "update T_STK_MISDELIVERY set FBILLNO=@NewBillNo where fid in( select fid from T_STK_MISDELIVERYENTRY_R where FSRCBILLNO=@BillNo and FSRCBILLTYPEID='PUR_ReceiveBill')  and FCANCELSTATUS='A'";
                        List<SqlParam> paras = new List<SqlParam>
                        {
                            new SqlParam("@NewBillNo", KDDbType.String, rkbillno.Trim() + "_1"),
                            new SqlParam("@BillNo", KDDbType.String, Convert.ToString(oBillNo))
                        };
                        DBUtils.Execute(Context, sql, paras);
                    }
                }
            }
        }

    }
}
