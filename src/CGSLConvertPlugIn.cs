/*
 * Sets the bill numbers of bills generated by converting receipt bills, using the same stock-in
 * lookup as CGSLChangeBillNo. AfterConvert first walks the conversion result and records the
 * source bill ids found in the link rows, both in total and for each generated bill. It then loads
 * the number and type of all those source bills in one query. Finally, each generated bill is
 * matched to one of its source bills and may take the number of that receipt's stock-in bill plus
 * "_1". OnQueryBuilderParemeter adds the number and type fields to the source query.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    [Description("采购收料单自动下推其他出库单，改变单据编号")]
    public class CGSLConvertPlugIn : AbstractConvertPlugIn
    {
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            var targetForm = e.TargetBusinessInfo.GetForm();
            // The first link entity supplies both keys: ParentEntityKey names the header entity,
            // and Key names the entry entity whose rows carry the source bill id SBillId.
            var mf = e.TargetBusinessInfo.GetEntity(targetForm.LinkSet.LinkEntitys[0].ParentEntityKey);
            var detail = e.TargetBusinessInfo.GetEntity(targetForm.LinkSet.LinkEntitys[0].Key);
            // Holds the distinct source ids across the whole result and feeds the single load
            // filter below.
            var srcBillIds = new HashSet<long>();
            // Keyed by target bill index: the source bill ids of each generated bill.
            var fromFormSrcBillIds = new Dictionary<int, HashSet<long>>();
            // One set is kept per generated bill index, and a source id appearing on several rows
            // of the same bill is stored once.
            foreach (var item in e.Result.FindByEntityKey(mf.Key))
            {
                var index = item.DataEntityIndex;
                if (!fromFormSrcBillIds.ContainsKey(index))
                {
                    fromFormSrcBillIds.Add(index, new HashSet<long>());
                }
                foreach (var row in detail.DynamicProperty.GetValue(item.DataEntity) as DynamicObjectCollection)
                {
                    var srcbillid = Convert.ToInt64(row["SBillId"]);
                    if (!srcBillIds.Contains(srcbillid))
                    {
                        srcBillIds.Add(srcbillid);
                    }
                    if (!fromFormSrcBillIds[index].Contains(srcbillid))
                    {
                        fromFormSrcBillIds[index].Add(srcbillid);
                    }
                }
            }

            var serv = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>();
            var selectors = new List<SelectorItemInfo>();
            selectors.Add(new SelectorItemInfo(e.SourceBusinessInfo.GetForm().PkFieldName));
            selectors.Add(new SelectorItemInfo("FBillNo"));
            selectors.Add(new SelectorItemInfo("FBillTypeId"));
            // The ids are joined as bare numbers; for example, ids 101 and 205 give "<key field>
            // IN (101,205)".
            string filter = $"{ e.SourceBusinessInfo.GetForm().PkFieldName} IN ({string.Join(",", srcBillIds)})";
            var load = serv.Load(Context, e.SourceBusinessInfo, selectors, OQLFilter.CreateHeadEntityFilter(filter));
            // Each target bill takes the bill type and number of its own source receipt.
            foreach (var target in e.Result.FindByEntityKey("FBillHead"))
            {
                // When a generated bill came from several receipts, First takes whichever loaded
                // receipt it meets first among them. If none of the loaded receipts matches, First
                // throws.
                var source = load.First(x => fromFormSrcBillIds[target.DataEntityIndex].Contains(Convert.ToInt64(x["Id"])));
                object oBillNo = source["BillNo"];
                object oBillType = source["BillTypeId_Id"];
                // The same fixed bill type and the same stock-in query as in CGSLChangeBillNo
                // decide whether the number changes.
                if (oBillType.ToString() == "5694e716758bb3")
                {
                    string sql = @"select t_STK_InStock.Fbillno from T_STK_INSTOCKENTRY
                                left join t_STK_InStock on t_STK_InStock.Fid=T_STK_INSTOCKENTRY.Fid
                                where  FSRCBILLTYPEID='PUR_ReceiveBill' and rownum<2 and T_STK_INSTOCKENTRY.Fsrcbillno=@BillNo  and FCANCELSTATUS='A'";
                    string rkbillno = DBUtils.ExecuteScalar<string>(Context, sql, null, new SqlParam("@BillNo", KDDbType.String, Convert.ToString(oBillNo)));
                    if (rkbillno != null)
                    {
                        // The same _1 suffix that CGSLChangeBillNo applies on approval.
                        target["BillNo"] = rkbillno.Trim() + "_1";
                    }
                }
            }
        }

        public override void OnQueryBuilderParemeter(QueryBuilderParemeterEventArgs e)
        {
            // Adds the source bill number and bill type fields to the query the conversion runs on
            // the source bills.
            e.SelectItems.Add(new Kingdee.BOS.Core.Metadata.SelectorItemInfo("FBillNo"));
            e.SelectItems.Add(new Kingdee.BOS.Core.Metadata.SelectorItemInfo("FBillTypeId"));
        }
    }

}
