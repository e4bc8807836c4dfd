/*
 * On approval of a subcontract tender review bill, moves the bill's applied quantities on the
 * contract's equipment list. For each bill it reloads the full tender bill by number and loads the
 * contract's equipment list whose type comes from the 'BZB' lookup. It then matches list rows to
 * tender rows by id. Each matched list row gains the applied quantity in F_QX_SubQty and loses it
 * from F_QX_NoSubQty, and the list is saved back. FbzbsqCounterAudit runs the same steps with the
 * signs reversed, so the two cancel out while the tender rows stay the same.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ToolsClass;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    [Description("工程分包招标申请评审审核处理插件")]
    public class FbzbsqApproval : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        public override void OnPreparePropertys(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreparePropertysEventArgs e)
        {
            base.OnPreparePropertys(e);
            e.FieldKeys.Add("F_QX_ContractBase");
            e.FieldKeys.Add("FBillNo");
        }
        public override void BeginOperationTransaction(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);
            foreach (var item in e.DataEntitys)
            {
                // A bill without a contract fails here with a null reference; the contract's
                // Number is the key used to find the equipment list.
                string ContractBillNo = (item["F_QX_ContractBase"] as DynamicObject)["Number"].ToString();
                string ReviewBillNo = item["BillNo"].ToString();
                //读取当前评审申请
                QueryBuilderParemeter contractPara = new QueryBuilderParemeter();
                contractPara.FormId = "QX_PM_SubContractTender";
                // The tender bill is loaded again to reach its FEntity rows and their FCFQty.
                // Single quotes are doubled so the number stays inside the SQL literal.
                contractPara.FilterClauseWihtKey = string.Format("FBillNo = '{0}'", ReviewBillNo.Replace("'", "''"));
                var reviewFormObj = MetaDataServiceHelper.Load(Context, "QX_PM_SubContractTender") as FormMetadata;
                DynamicObject[] reviewContractObjs = BusinessDataServiceHelper.Load(Context, reviewFormObj.BusinessInfo.GetDynamicObjectType(), contractPara);
                // First throws if no tender bill has this number.
                DynamicObjectCollection fEntity = reviewContractObjs.First()["FEntity"] as DynamicObjectCollection;

                //读取设备清单数据
                QueryBuilderParemeter reviewPara = new QueryBuilderParemeter();
                reviewPara.FormId = "QX_PM_ReviewDeviceList";
                // AssistantDataConvert is called with the filter FNumber = 'BZB', and its result
                // fills the device-type condition.
                reviewPara.FilterClauseWihtKey = string.Format("F_QX_ContractNo = '{0}' and F_QX_DeviceType='{1}' ", ContractBillNo.Replace("'", "''"), ToolsClass.ToolsClass.AssistantDataConvert(Context, "FNumber = 'BZB'", "FEntryID", "设备清单类型"));
                var reviewSheetFormObj = MetaDataServiceHelper.Load(Context, "QX_PM_ReviewDeviceList") as FormMetadata;
                DynamicObject[] reviewSheetObjs = BusinessDataServiceHelper.Load(Context, reviewSheetFormObj.BusinessInfo.GetDynamicObjectType(), reviewPara);
                // A contract without an equipment list of this type has no quantities to move.
                if (reviewSheetObjs.Length == 0)
                {
                    continue;
                }
                // Only the first equipment list found is changed, even when several match.
                DynamicObjectCollection reviewSheetFEntity = reviewSheetObjs.First()["FEntity"] as DynamicObjectCollection;
                // Holds the ids of list rows already adjusted, so a row matched by several tender
                // rows takes only the first one's quantity. For example, a list row matched by
                // tender rows with FCFQty 3 and 5 gains 3, not 8.
                List<string> list = new List<string>();
                foreach (DynamicObject reviewSubbel in reviewSheetFEntity)
                {
                    foreach (DynamicObject subbel in fEntity)
                    {
                        if (reviewSubbel["Id"].ToString() == subbel["F_QX_EntriyId"].ToString())
                        {
                            if (!list.Contains(reviewSubbel["Id"].ToString()))
                            {
                                // The casts require all three quantity fields to hold decimals.
                                // For example, SubQty 10, NoSubQty 40 and an applied quantity of 3
                                // become 13 and 37.
                                decimal F_QX_SubQty = (decimal)reviewSubbel["F_QX_SubQty"];
                                decimal F_QX_NoSubQty = (decimal)reviewSubbel["F_QX_NoSubQty"];
                                decimal F_QX_ApplyQty = (decimal)subbel["FCFQty"];  //分包取分包审批申请数量
                                reviewSubbel["F_QX_SubQty"] = F_QX_SubQty + F_QX_ApplyQty;
                                reviewSubbel["F_QX_NoSubQty"] = F_QX_NoSubQty - F_QX_ApplyQty;
                                list.Add(reviewSubbel["Id"].ToString());
                            }


                        }
                    }
                }
                //更新数据到数据库
                ToolsClass.ToolsClass.SaveData(reviewSheetObjs.First(), Context, "QX_PM_ReviewDeviceList");
            }
        }

    }
}
