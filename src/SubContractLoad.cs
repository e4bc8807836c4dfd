/*
 * Fills main-contract details into each bill produced by a conversion. AfterConvert walks the link
 * rows of every generated header and collects the source bill ids twice: once in one set, for a
 * single batched reload of the source bills, and once per target bill, keyed by its data entity
 * index. For each generated header it finds its source bill and reads the main contract number
 * from it. It then loads the matching QX_PM_ConstructionContractReview bill and copies invoice
 * type, agreed end date, project manager name, current amount and payment clause onto the header.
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
    /// Conversion plug-in that fills each generated document's header with data from the main
    /// contract named in its source bill.
    /// </summary>
    [Description("工程分包合同单据转换插件")]
    public class SubContractLoad : Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.AbstractConvertPlugIn
    {
        public override void AfterConvert(Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args.AfterConvertEventArgs e)
        {
            Form form1 = e.TargetBusinessInfo.GetForm();  // 获取当前插件操作的目标单据
            Entity parentEntity = e.TargetBusinessInfo.GetEntity(form1.LinkSet.LinkEntitys[0].ParentEntityKey);  // 根据parentEntityKey获取目标单据中表头的实体标识
            Entity entity = e.TargetBusinessInfo.GetEntity(form1.LinkSet.LinkEntitys[0].Key);  // 根据key找到目标单据实体集合中的实体标识(分录) 
            HashSet<long> srcBillIds = new HashSet<long>();
            Dictionary<int,HashSet<long>> dictionary = new Dictionary<int, HashSet<long>>();
            ExtendedDataEntity[] extendedDataEntityArray = e.Result.FindByEntityKey(parentEntity.Key);  // 通过数据包获取需要转换的单据的表头
            foreach (ExtendedDataEntity extendedDataEntity in extendedDataEntityArray)
            {
                // The data entity index tells generated bills apart, so it keys each bill's set of
                // source ids; a bill whose link rows name ids 5 and 5 ends with the set {5}.
                int dataEntityIndex = extendedDataEntity.DataEntityIndex;
                if (!dictionary.ContainsKey(dataEntityIndex))
                {
                    dictionary.Add(dataEntityIndex,new HashSet<long>());
                }
                DynamicObjectCollection dynamicObjectCollection = entity.DynamicProperty.GetValue(extendedDataEntity.DataEntity) as DynamicObjectCollection;
                foreach (DynamicObject dynamicObject in dynamicObjectCollection)
                {
                    // Each link row names its source bill in SBillId, and the shared set gathers
                    // every distinct id so the source bills are read in one query below.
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
            selectorItemInfoList.Add(new SelectorItemInfo("F_QX_ContractBase"));  // 主合同(基础资料)

            // The ids become an IN list on the source primary key, e.g. ids 12 and 15 with key FID
            // give FID IN (12,15).
            string filterString = string.Format("{0} IN ({1})", e.SourceBusinessInfo.GetForm().PkFieldName, string.Join(",", srcBillIds));
            Kingdee.BOS.Orm.DataEntity.DynamicObject[] load = service.Load(base.Context, e.SourceBusinessInfo, selectorItemInfoList, OQLFilter.CreateHeadEntityFilter(filterString));  // 根据一个SELECT语句，           
            // The review form metadata is loaded once here, and its dynamic object type is reused
            // by every per-bill load in the loop.
            Kingdee.BOS.Core.Metadata.FormMetadata formMetadata = MetaDataServiceHelper.Load(base.Context, "QX_PM_ConstructionContractReview") as Kingdee.BOS.Core.Metadata.FormMetadata;
            // Each target header takes the main contract of its own source bill, found through the
            // per-bill id sets.
            foreach (ExtendedDataEntity result in e.Result.FindByEntityKey("FBillHead"))
            {
                // First returns the first loaded source bill, in load order, whose Id is in this
                // target's set, so a target drawn from several source bills takes its main
                // contract from one of them; with no match First throws InvalidOperationException.
                DynamicObject source = load.First(x => dictionary[result.DataEntityIndex].Contains(Convert.ToInt64(x["Id"])));
                QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
                queryBuilderParemeter.FormId = "QX_PM_ConstructionContractReview";
                // The Number of the main contract reference is matched against the review bill's
                // FBillNo, with single quotes doubled, so a number such as A'1 becomes the literal
                // 'A''1'.
                queryBuilderParemeter.FilterClauseWihtKey = string.Format(" FBillNo = '{0}'", Convert.ToString((source["F_QX_ContractBase"] as Kingdee.BOS.Orm.DataEntity.DynamicObject)["Number"]).Replace("'", "''"));
                Kingdee.BOS.Orm.DataEntity.DynamicObject[] dsDatas = BusinessDataServiceHelper.Load(Context, formMetadata.BusinessInfo.GetDynamicObjectType(), queryBuilderParemeter);

                // The invoice type is written twice, once to its key field and once to its
                // reference field; dsDatas.First() throws if no review bill has that number.
                result["F_QX_MainContractInvoiceType_Id"] = dsDatas.First()["F_QX_InvoiceType_Id"];
                result["F_QX_MainContractInvoiceType"] = dsDatas.First()["F_QX_InvoiceType"];
                // An empty agreed end date stays empty.
                result["F_QX_MainContractEndDate"] = (DateTime?)dsDatas.First()["F_QX_AgreedEndDate"];
                // Without a project or a project manager on the main contract the principal stays
                // empty.
                result["F_QX_Principal"] = ((dsDatas[0]["FProjectId"] as DynamicObject)?["F_QX_ProjectManager"] as DynamicObject)?["Name"]?.ToString();
                result["F_QX_MainContractSum"] = dsDatas[0]["F_QX_NowAmount"];
                result["F_QX_MainPaymentClause"] = dsDatas[0]["F_QX_PaymentClause"];
            }
        }

        public override void OnQueryBuilderParemeter(Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args.QueryBuilderParemeterEventArgs e)
        {
            // The main contract reference is added to the conversion's own source query as well as
            // to the explicit reload in AfterConvert.
            e.SelectItems.Add(new SelectorItemInfo("F_QX_ContractBase"));
        }
    }
}
