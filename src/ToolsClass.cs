using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System.Collections.Generic;
using System.Linq;

namespace ToolsClass
{
    /// <summary>
    /// Helpers shared by the plug-ins: organisation and assistant data lookups, the received
    /// quantity of a declaration ledger entry, and saving a bill.
    /// </summary>
    public static class ToolsClass
    {
        /// <summary>
        /// The id of the organisation with the given number, or null when there is none.
        /// </summary>
        public static string getOrgID(Context ctx, string number)
        {
            string sql = "select FORGID from T_ORG_ORGANIZATIONS where FNUMBER=@Number";
            return DBUtils.ExecuteScalar<string>(ctx, sql, null, new SqlParam("@Number", KDDbType.String, number));
        }

        /// <summary>
        /// The given field of the assistant data entry that meets the filter, for example
        /// "FNumber = 'BZB'", within the assistant data type named typeName.
        /// </summary>
        public static string AssistantDataConvert(Context ctx, string filter, string field, string typeName)
        {
            string sql = string.Format(@"select {0} from T_BAS_ASSISTANTDATAENTRY
                                inner join T_BAS_ASSISTANTDATA_L on T_BAS_ASSISTANTDATA_L.FID=T_BAS_ASSISTANTDATAENTRY.FID
                                where T_BAS_ASSISTANTDATA_L.FNAME=@TypeName and {1}", field, filter);
            return DBUtils.ExecuteScalar<string>(ctx, sql, null, new SqlParam("@TypeName", KDDbType.String, typeName));
        }

        /// <summary>
        /// Sets the received quantity of a declaration ledger entry to the quantity received on
        /// approved, non-cancelled goods receipts. Returns null, or a message when the entry is missing.
        /// </summary>
        public static string UpdateSBQty(Context ctx, string sbid, string sbentryid)
        {
            string sql = @"update T_QX_SBTZENTRY set F_QX_RECEIVEQTY=(select nvl(sum(T_PUR_RECEIVEENTRY.FACTLANDQTY),0) from T_PUR_RECEIVEENTRY
                                inner join T_PUR_RECEIVE on T_PUR_RECEIVE.FID=T_PUR_RECEIVEENTRY.FID
                                where T_PUR_RECEIVEENTRY.F_QX_SBID=@SBID and T_PUR_RECEIVEENTRY.F_QX_SBENTRYID=@SBEntryID
                                and T_PUR_RECEIVE.FDOCUMENTSTATUS='C' and T_PUR_RECEIVE.FCANCELSTATUS='A')
                                where FID=@SBID and FENTRYID=@SBEntryID";
            List<SqlParam> paras = new List<SqlParam>
            {
                new SqlParam("@SBID", KDDbType.String, sbid),
                new SqlParam("@SBEntryID", KDDbType.String, sbentryid)
            };
            if (DBUtils.Execute(ctx, sql, paras) == 0)
            {
                return string.Format("申报台账分录不存在：FID={0}，FENTRYID={1}", sbid, sbentryid);
            }
            return null;
        }

        /// <summary>
        /// Saves a bill of the given form; a failed save throws with the save's messages.
        /// </summary>
        public static void SaveData(DynamicObject data, Context ctx, string formId)
        {
            BusinessInfo info = (MetaDataServiceHelper.Load(ctx, formId) as FormMetadata).BusinessInfo;
            IOperationResult result = BusinessDataServiceHelper.Save(ctx, info, data, null, "");
            if (!result.IsSuccess)
            {
                throw new KDException("", string.Join(";", result.ValidationErrors.Select(error => error.Message)));
            }
        }
    }
}
