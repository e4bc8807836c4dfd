// Stand-in for the Kingdee BOS API: the host's services. Business data lives in memory in
// DataStore and is handed out as copies; only Save changes it. DBUtils runs SQL on MariaDB.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using MySqlConnector;

namespace Kingdee.BOS.ServiceHelper
{
    /// <summary>
    /// The host's business data: each form with its entry keys and its rows.
    /// </summary>
    public static class DataStore
    {
        public static Dictionary<string, BusinessInfo> Forms { get; } = new Dictionary<string, BusinessInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Copies of the rows of a form that meet a filter such as "Key = 'text' and Key = @Param
        /// and Key IN (1,2)"; values compare as text.
        /// </summary>
        internal static DynamicObject[] Find(string formId, string filter, List<SqlParam> paras)
        {
            if (!Forms.TryGetValue(formId, out BusinessInfo info))
            {
                return new DynamicObject[0];
            }
            var conditions = Regex.Matches(filter ?? "", @"(\w+)\s*(?:=\s*(?:'((?:[^']|'')*)'|(@\w+))|in\s*\(([^)]*)\))", RegexOptions.IgnoreCase).Cast<Match>();
            return info.Rows.Where(row => conditions.All(m =>
            {
                string[] wanted = m.Groups[2].Success ? new[] { m.Groups[2].Value.Replace("''", "'") }
                    : m.Groups[3].Success ? new[] { Convert.ToString(paras.First(p => p.Name == m.Groups[3].Value).Value) }
                    : m.Groups[4].Value.Split(',').Select(value => value.Trim()).ToArray();
                return wanted.Contains(Convert.ToString(Value(row, m.Groups[1].Value)));
            })).Select(row => row.Copy()).ToArray();
        }

        /// <summary>
        /// A key names a property as it is, else without its leading F (FBillNo is BillNo).
        /// </summary>
        internal static object Value(DynamicObject row, string key)
        {
            return row.ContainsKey(key) || !key.StartsWith("F", StringComparison.OrdinalIgnoreCase) ? row[key] : row[key.Substring(1)];
        }
    }

    public static class MetaDataServiceHelper
    {
        public static FormMetadata Load(Context ctx, string formId, bool loadFromCache = false)
        {
            return new FormMetadata { BusinessInfo = DataStore.Forms.TryGetValue(formId, out BusinessInfo info) ? info : new BusinessInfo(formId) };
        }
    }

    public static class BusinessDataServiceHelper
    {
        public static DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter para)
        {
            return DataStore.Find(para.FormId, para.FilterClauseWihtKey, null);
        }

        public static DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type)
        {
            return DataStore.Find(type.Name, "FID IN (" + string.Join(",", ids) + ")", null);
        }

        /// <summary>
        /// Replaces the stored row with the same Id; a row with no stored Id gets the next one.
        /// </summary>
        public static IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject data, object option, string operationNumber)
        {
            var result = new OperationResult();
            if (!DataStore.Forms.TryGetValue(info.FormId, out BusinessInfo stored))
            {
                result.ValidationErrors.Add(new ValidationErrorInfo("", "", 0, 0, "", "表单" + info.FormId + "不存在", "", ErrorLevel.Error));
                return result;
            }
            int at = stored.Rows.FindIndex(row => Convert.ToString(row["Id"]) == Convert.ToString(data["Id"]));
            if (at < 0)
            {
                data["Id"] = stored.Rows.Select(row => Convert.ToInt64(row["Id"])).DefaultIfEmpty().Max() + 1;
                stored.Rows.Add(data.Copy());
            }
            else
            {
                stored.Rows[at] = data.Copy();
            }
            return result;
        }
    }

    public static class QueryServiceHelper
    {
        /// <summary>
        /// Rows that hold just the selected keys, under the names selected.
        /// </summary>
        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList)
        {
            var rows = new DynamicObjectCollection(new DynamicObjectType(para.FormId));
            foreach (DynamicObject found in DataStore.Find(para.FormId, para.FilterClauseWihtKey, paramList))
            {
                DynamicObject row = rows.DynamicCollectionItemPropertyType.CreateInstance();
                para.SelectItems.ForEach(item => row[item.Key] = DataStore.Value(found, item.Key));
                rows.Add(row);
            }
            return rows;
        }
    }

    public static class DBServiceHelper
    {
        /// <summary>
        /// The store keeps no reference metadata, so the fields set by id stay as ids.
        /// </summary>
        public static void LoadReferenceObject(Context ctx, DynamicObject[] dataObjects, DynamicObjectType type, bool onlyDbProperty) { }
    }

    internal class ViewService : IViewService
    {
        public DynamicObject[] Load(Context ctx, BusinessInfo info, List<SelectorItemInfo> selectors, OQLFilter filter)
        {
            return DataStore.Find(info.FormId, filter.Filter, null);
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, BusinessInfo info, List<SelectorItemInfo> selectors, OQLFilter filter);
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        public static T GetService<T>() => (T)(object)new ViewService();
    }
}

namespace Kingdee.BOS.App.Data
{
    /// <summary>
    /// Runs SQL on MariaDB with sql_mode='ORACLE'; the connection string comes from KINGDEE_DB,
    /// by default the database that stubs/mariadb.sh makes.
    /// </summary>
    public static class DBUtils
    {
        public static MySqlConnection Open()
        {
            var connection = new MySqlConnection(Environment.GetEnvironmentVariable("KINGDEE_DB") ?? "Server=127.0.0.1;Database=kingdee;User ID=kingdee;Password=kingdee");
            connection.Open();
            new MySqlCommand("set sql_mode='ORACLE'", connection).ExecuteNonQuery();
            return connection;
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paras)
        {
            using (MySqlConnection connection = Open())
            {
                object value = Command(connection, sql, paras).ExecuteScalar();
                return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public static int Execute(Context ctx, string sql, List<SqlParam> paras)
        {
            using (MySqlConnection connection = Open())
            {
                return Command(connection, sql, paras).ExecuteNonQuery();
            }
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, IEnumerable<SqlParam> paras)
        {
            var command = new MySqlCommand(sql, connection);
            foreach (SqlParam para in paras ?? new SqlParam[0])
            {
                command.Parameters.AddWithValue(para.Name, para.Value);
            }
            return command;
        }
    }
}
