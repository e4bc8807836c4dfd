/*
 * Turns each approved purchase receive bill into a new miscellaneous stock-in bill owned by the
 * organization coded 101, then updates the declaration-ledger quantities linked from the receive
 * entries once the approval commits. Before the transaction, each selected bill is reloaded in
 * full. Its entries are remapped to that organization's materials and to the warehouse whose
 * number equals the bill's project number, and the result is saved. Any missing mapping or failed
 * save throws, which stops the operation. The ledger fields read after the commit are requested up
 * front, so they are present on the entries handed to the final step.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CYTEVIO.K3.PM.FB.Service.PlugIn
{
    /// <summary>
    /// Runs as an operation service plugin, so the platform fires its hooks in this order: field
    /// preparation, then bill creation before the transaction, then ledger updates after the
    /// commit.
    /// </summary>
    [Kingdee.BOS.Util.HotUpdate]
    [System.ComponentModel.Description("QX_YCRECCheckGenMis：审核【采购收料单】确定生成【杂项入库单】,此单据传至WMS")]
    public class YcRecGenCheck : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        //EndOperationTransaction：在操作结束后，且事务已提交 触发
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);

            // These packages hold only the fields the operation loads, which is why
            // OnPreparePropertys adds the two ledger keys.
            DynamicObject[] billobjArray = e.DataEntitys;
            // 循环单据
            foreach (DynamicObject bill in billobjArray)
            {
                // Entries are read from the bill package passed to the operation, not reloaded
                // from the database.
                foreach (DynamicObject dyobj in (bill["PUR_ReceiveEntry"] as DynamicObjectCollection))
                {
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyobj["F_QX_SBID"]))
                    {
                        string sbid = dyobj["F_QX_SBID"].ToString();
                        string sbentryid = dyobj["F_QX_SBEntryID"].ToString();
                        // A non-empty return string is treated as an error message, and an empty
                        // one as success.
                        string sbresult = ToolsClass.ToolsClass.UpdateSBQty(this.Context, sbid, sbentryid);

                        // Each failure becomes its own validation error keyed by the bill's
                        // internal Id, so one bill can collect several messages while the loop
                        // goes on to the next entry.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sbresult))
                        {
                            // 当前循环的操作结果中增加了一个校验错误
                            this.OperationResult.ValidationErrors.Add(new ValidationErrorInfo("FBillNo", bill["Id"].ToString(), 0, 0, "####",
                                sbresult, // 当前循环错误的信息
                                "", ErrorLevel.Error));
                        }
                    }
                    else
                    {
                        // An entry without a declaration-ledger ID is skipped; the later entries
                        // that have one are still updated.
                        continue;
                    }
                }       
            }              
        }

        // OnPreparePropertys:在值计算、权限控制、审批控制、状态录入、编码规则、单据转换等操作时执行
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Without these keys, the entry rows passed to EndOperationTransaction would not carry
            // the ledger IDs.
            base.OnPreparePropertys(e);
            // 添加需要参与的字段
            e.FieldKeys.Add("F_QX_SBID"); //申报台账ID
            e.FieldKeys.Add("F_QX_SBEntryID");//申报台账分录ID
        }

        // BeforeExecuteOperationTransaction：单据操作执行前
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            // Runs before the approval transaction, so a KDException thrown here fails the
            // operation, and the post-commit ledger update is not reached.
            base.BeforeExecuteOperationTransaction(e);
            // 获取当前操作的主界面标识
            foreach (var selectedRow in e.SelectedRows)
            {
                // 获取单据元数据           
                FormMetadata meta = MetaDataServiceHelper.Load(this.Context, "PUR_ReceiveBill", true) as FormMetadata;
                // 加载单据数据
                DynamicObject[] objs = BusinessDataServiceHelper.Load(this.Context, new object[] { selectedRow["Id"] }, meta.BusinessInfo.GetDynamicObjectType());               

                // 单据分录
                DynamicObjectCollection FEntryRows = objs[0]["PUR_ReceiveEntry"] as DynamicObjectCollection;
                // 目标组织，固定为编码101的组织
                string targetOrgId = ToolsClass.ToolsClass.getOrgID(this.Context, "101");

                // 创建目标单
                // 获取业务模型
                BusinessInfo info = (MetaDataServiceHelper.Load(base.Context, "STK_MISCELLANEOUS", true) as FormMetadata).BusinessInfo;
                // A fresh stock-in package is built for each selected bill, so each receive bill
                // yields exactly one target bill holding all of its entries.
                DynamicObjectType dynamicObjectType = info.GetDynamicObjectType();
                // 一对多转换容器（对象数据包）
                DynamicObject dynamicObject = new DynamicObject(dynamicObjectType);

                // 头部信息
                dynamicObject["FStockOrgId_Id"] = targetOrgId; // 组织
                dynamicObject["FDate"] = DateTime.Now; // 日期
                dynamicObject["BILLTYPEID_Id"] = "d772ead981e748d69dda1caac7583f8c";//单据类型
                // Stock organization and owner are both the 101 organization, which matches the
                // owner-organization type set below.
                dynamicObject["OwnerIdHead_ID"] = targetOrgId; // 货主
                dynamicObject["StockDirect"] = "GENERAL";//出入库类型
                // Stores the source bill number on the new header, linking the stock-in bill back
                // to its receive bill.
                dynamicObject["F_QX_SLBill"] = objs[0]["BillNo"];

                dynamicObject["OwnerTypeIdHead"] = "BD_OwnerOrg";//货主类型

                // 取采购收料单上项目编号对象
                QueryBuilderParemeter parameter = new QueryBuilderParemeter();
                parameter.FormId = "QX_BD_ProjectInfo";
                parameter.SelectItems.AddRange(SelectorItemInfo.CreateItems("FNumber"));
                parameter.FilterClauseWihtKey = "FID = @FID";
                // The bill's project ID selects one project row, and that row's number is later
                // reused as the warehouse number for every entry.
                List<SqlParam> projectParams = new List<SqlParam> { new SqlParam("@FID", KDDbType.String, objs[0]["F_QX_Project_ID"].ToString()) };
                DynamicObjectCollection projectcollection = QueryServiceHelper.GetDynamicObjectCollection(this.Context, parameter, projectParams);
                // If no project row matches, First throws and the approval fails before any entry
                // is mapped.
                string strProjectNumber = projectcollection.First()["FNumber"].ToString();
                projectcollection.Clear();
                // The department is copied unchanged from the receive bill.
                dynamicObject["DEPTID"] = objs[0]["ReceiveDeptId"];// 部门
                dynamicObject["CANCELSTATUS"] = "A";//作废状态

                dynamicObject["FFormId"] = "STK_MISCELLANEOUS";//框架对象类型               

                // 创建明细模型
                DynamicObjectCollection dynamicObjectCollection = dynamicObject["STK_MISCELLANEOUSENTRY"] as DynamicObjectCollection;

                // Creates one target entry for each receive entry, in the same order.
                foreach (DynamicObject insertrow in FEntryRows)
                {
                    // 获取一行
                    DynamicObject dynamicObject2 = dynamicObjectCollection.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;
                    // 明细内容赋值

                    // 匹配目标组织物料

                    // 先取源物料，获取物料编码
                    parameter = new QueryBuilderParemeter();
                    parameter.FormId = "BD_MATERIAL";
                    parameter.SelectItems.AddRange(SelectorItemInfo.CreateItems("FMATERIALID", "FNumber"));
                    parameter.FilterClauseWihtKey = "FMATERIALID = @FMATERIALID";
                    // Materials are kept per organization, so the source material ID is first
                    // turned into its number and then looked up again under the 101 organization.
                    List<SqlParam> materialParams = new List<SqlParam> { new SqlParam("@FMATERIALID", KDDbType.String, insertrow["MATERIALID_ID"].ToString()) };
                    DynamicObjectCollection matcollection = QueryServiceHelper.GetDynamicObjectCollection(this.Context, parameter, materialParams);
                    string strMaterialNumber = matcollection.First()["FNumber"].ToString();
                    matcollection.Clear();

                    // 通过匹配到的物料编码与目标组织 找到该物料
                    parameter.FilterClauseWihtKey = "FNumber = @FNumber and FUseorgID = @FUseorgID";
                    List<SqlParam> targetMaterialParams = new List<SqlParam>
                    {
                        new SqlParam("@FNumber", KDDbType.String, strMaterialNumber),
                        new SqlParam("@FUseorgID", KDDbType.String, targetOrgId)
                    };
                    // For example, a receive entry whose material is numbered M-01 gets the
                    // FMATERIALID of the M-01 row whose use organization is 101.
                    matcollection = QueryServiceHelper.GetDynamicObjectCollection(this.Context, parameter, targetMaterialParams);
                    // 若未匹配到该物料，则单据操作结果设为失败
                    if (matcollection.Count == 0)
                    {
                        // Cancelling and throwing aborts the whole approval, including entries
                        // already prepared for this bill.
                        e.Cancel = true;
                        throw new KDException("", "物料未分配到101组织,审核失败！");
                    }
                    string strMaterialID = matcollection.First()["FMATERIALID"].ToString();
                    matcollection.Clear();

                    // Clearing the columns before switching to the warehouse form keeps the
                    // material columns out of that query.
                    parameter.SelectItems.Clear();
                    // 物料赋值
                    dynamicObject2["MATERIALID_ID"] = strMaterialID;
                    // 其他信息赋值
                    dynamicObject2["STOCKSTATUSID_ID"] = 10000;//库存状态                                                                                                    
                    //查询目标组织下编码为项目编号的仓库ID
                    parameter.FormId = "BD_STOCK";
                    parameter.SelectItems.AddRange(SelectorItemInfo.CreateItems("FStockID"));
                    parameter.FilterClauseWihtKey = "FNumber = @FNumber and FUseorgID = @FUseorgID";
                    List<SqlParam> stockParams = new List<SqlParam>
                    {
                        new SqlParam("@FNumber", KDDbType.String, strProjectNumber),
                        new SqlParam("@FUseorgID", KDDbType.String, targetOrgId)
                    };
                    // Example: project number P100 selects the warehouse numbered P100 in
                    // organization 101; if no such warehouse exists, First throws and the approval
                    // fails.
                    DynamicObjectCollection stockcollection = QueryServiceHelper.GetDynamicObjectCollection(this.Context, parameter, stockParams);
                    string strStockID = stockcollection.First()["FStockID"].ToString(); // 项目编号对应的仓库
                    dynamicObject2["FSTOCKID_ID"] = strStockID;
                    dynamicObject2["FUnitID_ID"] = insertrow["UnitID_ID"];
                    // The quantity comes from the entry's actual received quantity.
                    dynamicObject2["FQty"] = insertrow["ActlandQty"];
                    dynamicObject2["KEEPERID_ID"] = targetOrgId;
                    // Owner and keeper types are copied from the source entry, while the owner and
                    // keeper IDs are set to the 101 organization.
                    dynamicObject2["OWNERTYPEID"] = insertrow["OWNERTYPEID"];
                    dynamicObject2["OWNERID_ID"] = targetOrgId;
                    dynamicObject2["KEEPERTYPEID"] = insertrow["KEEPERTYPEID"];                                        

                    // Base unit and base quantity repeat the entry's unit and quantity, so no unit
                    // conversion is applied.
                    dynamicObject2["BASEUNITID_ID"] = insertrow["UnitID_ID"];
                    dynamicObject2["FBaseQty"] = insertrow["ActlandQty"];

                    dynamicObject2["F_QX_QCWLMS"] = insertrow["F_QX_QCWLMS"];                  

                    dynamicObjectCollection.Add(dynamicObject2);
                }

                DynamicObject[] billobjArray = new DynamicObject[] { dynamicObject };
                // SaveDate throws on any save failure, so reaching the next selected row means
                // this bill was saved.
                SaveDate(billobjArray);
            }      
        }

        /// <summary>
        /// 执行保存操作
        /// </summary>
        /// <param name="billobjArray"></param>
        /// <returns></returns>
        public DynamicObject SaveDate(DynamicObject[] billobjArray)
        {
            // Saves each package with the miscellaneous stock-in metadata. Every validation
            // message from failed saves is collected and thrown together after the loop, so later
            // packages are still attempted before the failure is raised. The method returns null
            // whenever it returns.
            var meta = MetaDataServiceHelper.Load(base.Context, "STK_MISCELLANEOUS", true) as FormMetadata;
            BusinessInfo metabusinessInfo = meta.BusinessInfo;
            int num = 0;
            string strResult = "";
            // Turns the ID-only reference fields, such as material, warehouse and unit, into full
            // referenced objects before saving.
            DBServiceHelper.LoadReferenceObject(base.Context, billobjArray, metabusinessInfo.GetDynamicObjectType(), true);
            for (int i = 0; i < billobjArray.Length; i++)
            {
                IOperationResult iOperationResult = BusinessDataServiceHelper.Save(base.Context, metabusinessInfo, billobjArray[i], null, "");
                // 如果操作结果成功，则计数对象加一
                if (iOperationResult.IsSuccess == true)
                {
                    num++;
                }
                else
                {
                    StringBuilder strbuilder = new StringBuilder();
                    for (int j = 0; j < iOperationResult.ValidationErrors.Count; j++)
                    {
                        var error = iOperationResult.ValidationErrors[j];
                        // Null or empty messages are dropped from the combined text.
                        if (!string.IsNullOrEmpty(error.Message))
                        {
                            strbuilder.AppendLine(error.Message + ";");
                        }
                    }
                    // Example: a failed save with messages A and B adds the prefix 保存失败： followed
                    // by A and B, each ending in a semicolon and a line break.
                    strResult = strResult + string.Format("保存失败：{0}", strbuilder.ToString());
                }
            }
            // A failed save fails the approval with the collected messages.
            if (strResult != "")
            {
                // Throwing here makes the calling approval fail with the combined text of all
                // failed saves.
                throw new KDException("", strResult);
            }
            return null;
        }

    }
}
