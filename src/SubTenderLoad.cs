/*
 * Stamps the entries of each generated bill with linked entry ids and totals their FNFBAmount into
 * the header. AfterConvert gathers source bill ids from the link rows of every generated header,
 * per target bill keyed by its data entity index, and reloads those source bills in one query. For
 * each generated header it loads the SD_PM_GCLQD bill whose FId is its source bill's Id and pairs
 * the target entries with that bill's entries by position. It then writes each linked entry id
 * onto the target entry and sums FNFBAmount once per distinct id into F_QX_Nfbcbhj.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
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
using Kingdee.BOS.Util;


namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    [Description("工程分包招标申请单据转换插件")]
    public class SubTenderLoad : Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.AbstractConvertPlugIn
    {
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
                // Keying by data entity index keeps each generated bill's own source ids apart
                // from those of the others.
                int dataEntityIndex = extendedDataEntity.DataEntityIndex;
                if (!dictionary.ContainsKey(dataEntityIndex))
                {
                    dictionary.Add(dataEntityIndex, new HashSet<long>());
                }
                DynamicObjectCollection dynamicObjectCollection = entity.DynamicProperty.GetValue(extendedDataEntity.DataEntity) as DynamicObjectCollection;
                foreach (DynamicObject dynamicObject in dynamicObjectCollection)
                {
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
            selectorItemInfoList.Add(new SelectorItemInfo("F_QX_ContractBase"));    // 主合同基础资料

            // The batched IN list covers every distinct source id gathered from all generated
            // bills.
            string filterString = string.Format("{0} IN ({1})", e.SourceBusinessInfo.GetForm().PkFieldName, string.Join(",", srcBillIds));
            Kingdee.BOS.Orm.DataEntity.DynamicObject[] load = service.Load(base.Context, e.SourceBusinessInfo, selectorItemInfoList, OQLFilter.CreateHeadEntityFilter(filterString));  // 根据一个SELECT语句，           
            
            
            //从清单工程里带字段到招标页面
            Kingdee.BOS.Core.Metadata.FormMetadata formMetadata = MetaDataServiceHelper.Load(base.Context, "SD_PM_GCLQD") as Kingdee.BOS.Core.Metadata.FormMetadata;
            // Each target bill is linked and totalled from the bill of quantities it came from,
            // found through the per-bill id sets.
            foreach (ExtendedDataEntity result in e.Result.FindByEntityKey("FBillHead"))
            {
                // The first source bill in load order whose Id is in this target's set is used,
                // and First throws InvalidOperationException if none is.
                DynamicObject source = load.First(x => dictionary[result.DataEntityIndex].Contains(Convert.ToInt64(x["Id"])));
                QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
                queryBuilderParemeter.FormId = "SD_PM_GCLQD";
                // The matched source Id is quoted into the filter, e.g. Id 1001 gives FId =
                // '1001'.
                queryBuilderParemeter.FilterClauseWihtKey = string.Format(" FId = '{0}'", source["Id"]);
                Kingdee.BOS.Orm.DataEntity.DynamicObject[] dsDatas = BusinessDataServiceHelper.Load(Context, formMetadata.BusinessInfo.GetDynamicObjectType(), queryBuilderParemeter);
                var entryDatas = dsDatas.First()["FEntity"] as DynamicObjectCollection;

                var entry = result["FEntity"] as DynamicObjectCollection;
                // i pairs target entry i with loaded entry i, so the loaded bill needs at least as
                // many entries as the target; otherwise the indexer throws.
                int i = 0;

                // Holds the link ids already counted; Contains compares with Equals, so equal
                // boxed ids match even when they are separate objects.
                List<Object> ls = new List<object>();
                decimal nfbsum = 0;
                //根据分录
                foreach (var ent in entry)
                {
                    // Only the first link row of each loaded entry is read, and its Sid is the id
                    // copied to the target entry.
                    object sourceEntryId = (entryDatas[i]["FEntity_Link"] as DynamicObjectCollection)[0]["Sid"];
                    ent["F_QX_EntriyId"] = sourceEntryId;
                    // Amounts count once per distinct link id, e.g. entries with ids 5, 5, 8 and
                    // amounts 100, 100, 40 total 140.
                    if (!ls.Contains(sourceEntryId))
                    {
                        // The cast unboxes, so FNFBAmount must hold a decimal value.
                        nfbsum += (decimal)ent["FNFBAmount"];
                        ls.Add(sourceEntryId);
                    }
                    i= i + 1;
                }
                // A target without entries gets a total of 0.
                result["F_QX_Nfbcbhj"] = nfbsum;
            }
        }
    }
}
