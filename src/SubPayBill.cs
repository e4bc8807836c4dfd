/*
 * Fills bank details and main-contract amounts into each bill produced by a conversion.
 * AfterConvert gathers the source bill ids from the link rows of every generated header, both in
 * one set for a single batched reload of the source bills and per target bill keyed by its data
 * entity index. For each generated header it finds its source bill. It then runs two separate
 * lookups: one copies the default bank account of the subcontracting supplier from BD_Supplier,
 * and the other copies the current, invoiced and paid amounts of the main contract from
 * QX_PM_ConstructionContractReview. OnQueryBuilderParemeter adds both reference fields to the
 * conversion's source query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    /// <summary>
    /// Does its work in AfterConvert, once all target bills exist, and the header fields it sets
    /// there replace any values the conversion rules mapped to them.
    /// </summary>
    [Description("工程分包合同单据转换插件")]
    public class SubPayBill : Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.AbstractConvertPlugIn
    {
        /// <summary>
        /// The supplier step and the main-contract step are independent: a missing subcontractor
        /// skips only the bank fields, and a missing main contract skips the amounts of that
        /// bill.
        /// </summary>
        public override void AfterConvert(Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args.AfterConvertEventArgs e)
        {
            Form form1 = e.TargetBusinessInfo.GetForm();  // 获取当前插件操作的目标单据
            Entity parentEntity = e.TargetBusinessInfo.GetEntity(form1.LinkSet.LinkEntitys[0].ParentEntityKey);  // 根据parentEntityKey获取目标单据中表头的实体标识
            Entity entity = e.TargetBusinessInfo.GetEntity(form1.LinkSet.LinkEntitys[0].Key);  // 根据key找到目标单据实体集合中的实体标识(分录) 
            HashSet<long> srcBillIds = new HashSet<long>();
            Dictionary<int, HashSet<long>> dictionary = new Dictionary<int, HashSet<long>>();
            ExtendedDataEntity[] extendedDataEntityArray = e.Result.FindByEntityKey(parentEntity.Key);  // 通过数据包获取需要转换的单据的表头
            foreach (ExtendedDataEntity extendedDataEntity in extendedDataEntityArray)
            {
                // Index-keyed sets let one target that links several source bills hold all their
                // ids, e.g. link rows with SBillId 4, 6, 4 give {4, 6}.
                int dataEntityIndex = extendedDataEntity.DataEntityIndex;
                if (!dictionary.ContainsKey(dataEntityIndex))
                {
                    dictionary.Add(dataEntityIndex, new HashSet<long>());
                }
                DynamicObjectCollection dynamicObjectCollection = entity.DynamicProperty.GetValue(extendedDataEntity.DataEntity) as DynamicObjectCollection;
                foreach (DynamicObject dynamicObject in dynamicObjectCollection)
                {
                    // Every distinct id also enters the shared set, which feeds the single IN
                    // query below.
                    long item = Convert.ToInt64(dynamicObject["SBillId"]);
                    if (!srcBillIds.Contains(item))
                    {
                        srcBillIds.Add(item);
                    }
                    if (!dictionary[dataEntityIndex].Contains(item))
                    {
                        dictionary[dataEntityIndex].Add(item);
                    }
                }
            }
            IViewService service = ServiceHelper.GetService<IViewService>();
            // 传入需要检索的属性
            List<SelectorItemInfo> selectorItemInfoList = new List<SelectorItemInfo>();
            selectorItemInfoList.Add(new SelectorItemInfo(e.SourceBusinessInfo.GetForm().PkFieldName));
            selectorItemInfoList.Add(new SelectorItemInfo("F_QX_MainConBase"));  // 主合同(基础分包合同)
            selectorItemInfoList.Add(new SelectorItemInfo("F_QX_Subcontractors"));  // 分包商

            // Ids are joined into an IN list, e.g. {7, 9} gives "FID IN (7,9)".
            string filterString = string.Format("{0} IN ({1})", e.SourceBusinessInfo.GetForm().PkFieldName, string.Join(",", srcBillIds));
            Kingdee.BOS.Orm.DataEntity.DynamicObject[] load = service.Load(base.Context, e.SourceBusinessInfo, selectorItemInfoList, OQLFilter.CreateHeadEntityFilter(filterString));  // 根据一个SELECT语句，           
            // Both form metadata objects are loaded once before the loop, and each per-bill load
            // uses only their dynamic object types.
            Kingdee.BOS.Core.Metadata.FormMetadata formMetadata0 = MetaDataServiceHelper.Load(base.Context, "BD_Supplier") as Kingdee.BOS.Core.Metadata.FormMetadata;
            Kingdee.BOS.Core.Metadata.FormMetadata formMetadata = MetaDataServiceHelper.Load(base.Context, "QX_PM_ConstructionContractReview") as Kingdee.BOS.Core.Metadata.FormMetadata;
            // Each target bill takes the subcontractor and main contract of its own source bill,
            // found through the per-bill id sets.
            foreach (ExtendedDataEntity result in e.Result.FindByEntityKey("FBillHead"))
            {
                // When the target's set matches several loaded source bills, the first in load
                // order supplies both the subcontractor and the main contract; if none matches,
                // First throws InvalidOperationException.
                DynamicObject source = load.First(x => dictionary[result.DataEntityIndex].Contains(Convert.ToInt64(x["Id"])));
                if (source["F_QX_Subcontractors"] != null)
                {
                    QueryBuilderParemeter queryBuilderParemeter0 = new QueryBuilderParemeter();
                    queryBuilderParemeter0.FormId = "BD_Supplier";
                    // The supplier is found by an FNumber equal to the Number of the subcontractor
                    // reference, with single quotes doubled inside the quoted literal, e.g. S'01
                    // becomes 'S''01'.
                    queryBuilderParemeter0.FilterClauseWihtKey = string.Format(" FNumber = '{0}'", Convert.ToString((source["F_QX_Subcontractors"] as Kingdee.BOS.Orm.DataEntity.DynamicObject)["Number"]).Replace("'", "''"));
                    Kingdee.BOS.Orm.DataEntity.DynamicObject[] dsDatas0 = BusinessDataServiceHelper.Load(Context, formMetadata0.BusinessInfo.GetDynamicObjectType(), queryBuilderParemeter0);
                    // The bank entries come from the first supplier found, and First throws when
                    // no supplier has that number.
                    var entryDatas0 = dsDatas0.First()["SupplierBank"] as DynamicObjectCollection;
                    foreach (var item in entryDatas0)
                    {
                        // Every row flagged as default is copied, so with two default rows the
                        // later one wins; with none, the bank fields keep whatever the conversion
                        // gave them.
                        if ((bool)item["IsDefault"])
                        {
                            result["BANKACCOUNTNAMET"] = item["BankHolder"];
                            result["F_QX_ZH"] = item["BankCode"];
                            // A default account without a bank name leaves the bank name empty.
                            result["F_QX_KHH"] = item["OpenBankName"]?.ToString();
                        }
                    }
                }
                if (source["F_QX_MainConBase"] == null)
                {
                    continue;
                }
                // The main contract is looked up the same way, by an FBillNo equal to the Number
                // of the main contract reference.
                QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
                queryBuilderParemeter.FormId = "QX_PM_ConstructionContractReview";
                queryBuilderParemeter.FilterClauseWihtKey = string.Format(" FBillNo = '{0}'", Convert.ToString((source["F_QX_MainConBase"] as Kingdee.BOS.Orm.DataEntity.DynamicObject)["Number"]).Replace("'", "''"));
                Kingdee.BOS.Orm.DataEntity.DynamicObject[] dsDatas = BusinessDataServiceHelper.Load(Context, formMetadata.BusinessInfo.GetDynamicObjectType(), queryBuilderParemeter);
                // The current, invoiced and paid amounts come from the first review bill with that
                // number.
                result["F_QX_phtAmount"] = dsDatas.First()["F_QX_NowAmount"];
                result["F_QX_billamount"] = dsDatas.First()["F_QX_Invoicing"];
                result["F_QX_paysum"] = dsDatas.First()["F_QX_Paymented"];
                // Apply and check amounts are set to zero on every generated bill that has a main
                // contract, overwriting any mapped value.
                result["F_QX_applyamount"] = 0;
                result["F_QX_Checksamount"] = 0;
            }
        }

        /// <summary>
        /// Both reference fields must be in the source query; otherwise the reads of the source bills
        /// above find no value.
        /// </summary>
        public override void OnQueryBuilderParemeter(Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args.QueryBuilderParemeterEventArgs e)
        {
            e.SelectItems.Add(new SelectorItemInfo("F_QX_MainConBase"));
            e.SelectItems.Add(new SelectorItemInfo("F_QX_Subcontractors"));
        }
    }
}
