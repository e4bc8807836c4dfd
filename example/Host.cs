// The host's part: reads a scenario, fills the store and the database, creates the plug-in by its
// class name from the plug-in assembly, calls its events in the host's order and prints the
// outcome as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Example
{
    /// <summary>
    /// Run keeps its business data in the static DataStore.Forms and its tables in one shared
    /// database, so it empties both before it fills them. Each scenario therefore starts from only
    /// its own data, but two runs at the same time would overwrite each other.
    /// </summary>
    public static class Host
    {
        public static int Main(string[] args)
        {
            try
            {
                // The scenario path is the first argument. Without one, args[0] throws, and the
                // catch below prints the message and returns 1.
                Console.WriteLine(Run(File.ReadAllText(args[0])));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        public static string Run(string scenarioJson)
        {
            JsonElement scenario = JsonDocument.Parse(scenarioJson).RootElement;
            // Each GetProperty throws KeyNotFoundException when the scenario lacks that key, so
            // userId, formId, forms, tables, bills and plugIn are all required.
            var ctx = new Context { UserId = scenario.GetProperty("userId").GetInt64() };
            string formId = scenario.GetProperty("formId").GetString();
            DataStore.Forms.Clear();
            foreach (JsonProperty form in scenario.GetProperty("forms").EnumerateObject())
            {
                // The entry keys are kept on the BusinessInfo, which GetDynamicObjectType hands
                // back. The stored rows themselves are built from JSON by Rows and hold only the
                // properties the JSON gives.
                var info = new BusinessInfo(form.Name, form.Value.GetProperty("entries").EnumerateArray().Select(key => key.GetString()).ToArray());
                info.Rows.AddRange(Rows(form.Value.GetProperty("rows"), form.Name));
                DataStore.Forms[form.Name] = info;
            }
            // This is materialised as an array because the tables are enumerated twice: once here
            // to fill them and once in the outcome to read them back.
            JsonProperty[] tables = scenario.GetProperty("tables").EnumerateObject().ToArray();
            foreach (JsonProperty table in tables)
            {
                // Emptying the table first means the read-back at the end shows only the
                // scenario's rows plus whatever the plug-in wrote.
                DBUtils.Execute(ctx, "delete from " + table.Name, null);
                foreach (DynamicObject row in Rows(table.Value, table.Name))
                {
                    // The column list and parameter names come from the row's keys. For example,
                    // {"FID":1,"FNAME":"a"} gives "insert into T (FID,FNAME) values
                    // (@FID,@FNAME)", and the values then bind by those names.
                    string sql = string.Format("insert into {0} ({1}) values ({2})", table.Name, string.Join(",", row.Keys), string.Join(",", row.Keys.Select(key => "@" + key)));
                    DBUtils.Execute(ctx, sql, row.Select(pair => new SqlParam("@" + pair.Key, KDDbType.String, pair.Value)).ToList());
                }
            }
            // These bill objects are the ones handed to the plug-in and printed. The copies added
            // to the store below are parsed separately, so changes to one set do not show in the
            // other.
            DynamicObject[] bills = Rows(scenario.GetProperty("bills"), formId).ToArray();
            var errors = new List<ValidationErrorInfo>();
            string name = scenario.GetProperty("plugIn").GetString();
            // The type is matched by simple name in any namespace of the PlugIn assembly. Single
            // throws when no type, or more than one type, has that name, and CreateInstance needs
            // a public parameterless constructor.
            object plugIn = Activator.CreateInstance(Assembly.Load("PlugIn").GetTypes().Single(type => type.Name == name));
            // Anything that is not an operation plug-in is cast to a conversion plug-in in the
            // else branch. Any other type fails that cast, and Main reports it.
            if (plugIn is AbstractOperationServicePlugIn operation)
            {
                // The bill form may be missing from "forms", so it gets an empty one with no entry
                // keys to hold the bills.
                if (!DataStore.Forms.ContainsKey(formId))
                {
                    DataStore.Forms[formId] = new BusinessInfo(formId);
                }
                DataStore.Forms[formId].Rows.AddRange(Rows(scenario.GetProperty("bills"), formId));
                operation.Context = ctx;
                // The events run in this order: prepare properties, add validators, run them, then
                // before, begin and end transaction.
                operation.OnPreparePropertys(new PreparePropertysEventArgs());
                var added = new AddValidatorsEventArgs();
                operation.OnAddValidators(added);
                var validateContext = new ValidateContext();
                foreach (AbstractValidator validator in added.Validators)
                {
                    // FindByEntityKey gives each validator the bills for "FBillHead" or the rows
                    // of its entry otherwise. Each item carries its bill's index, which is what
                    // the errors refer to.
                    validator.Validate(new ExtendedDataEntitySet(bills).FindByEntityKey(validator.EntityKey), validateContext, ctx);
                }
                errors.AddRange(validateContext.Errors);
                // Bills with any error at their index are dropped, and the survivors are
                // renumbered. For example, an error at index 1 of three bills leaves the old bills
                // 0 and 2 as indexes 0 and 1 for the transaction events.
                bills = bills.Where((bill, index) => !validateContext.Errors.Any(error => error.DataEntityIndex == index)).ToArray();
                operation.BeforeExecuteOperationTransaction(new BeforeExecuteOperationTransaction { SelectedRows = new ExtendedDataEntitySet(bills).FindByEntityKey("FBillHead") });
                operation.BeginOperationTransaction(new BeginOperationTransactionArgs { DataEntitys = bills });
                operation.EndOperationTransaction(new EndOperationTransactionArgs { DataEntitys = bills });
                // The plug-in's own result errors come after the validation errors in the printed
                // list.
                errors.AddRange(operation.OperationResult.ValidationErrors);
            }
            else
            {
                var conversion = (AbstractConvertPlugIn)plugIn;
                conversion.Context = ctx;
                conversion.OnQueryBuilderParemeter(new QueryBuilderParemeterEventArgs());
                var target = new BusinessInfo(formId);
                JsonElement link = scenario.GetProperty("link");
                target.GetForm().LinkSet.LinkEntitys.Add(new LinkEntity { Key = link.GetProperty("key").GetString(), ParentEntityKey = link.GetProperty("parentKey").GetString() });
                var source = new BusinessInfo(scenario.GetProperty("source").GetString());
                // Result wraps the same bills array, so whatever AfterConvert sets on the bills
                // appears in the outcome.
                conversion.AfterConvert(new AfterConvertEventArgs { SourceBusinessInfo = source, TargetBusinessInfo = target, Result = new ExtendedDataEntitySet(bills) });
            }
            // The outcome holds the bills after the events, every stored form's rows (including
            // those a Save added or replaced), each scenario table read back from the database,
            // and the error messages in order.
            var outcome = new
            {
                bills,
                forms = DataStore.Forms.ToDictionary(form => form.Key, form => form.Value.Rows),
                tables = tables.ToDictionary(table => table.Name, table => ReadTable(table.Name)),
                errors = errors.Select(error => error.Message)
            };
            return JsonSerializer.Serialize(outcome, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        private static IEnumerable<DynamicObject> Rows(JsonElement rows, string name)
        {
            // The cast throws InvalidCastException when an element of the array is not a JSON
            // object.
            return rows.EnumerateArray().Select(row => (DynamicObject)Value(row, name)).ToList();
        }

        /// <summary>
        /// JSON objects become DynamicObjects, arrays DynamicObjectCollections, numbers decimal and
        /// ISO dates DateTime.
        /// </summary>
        private static object Value(JsonElement json, string name)
        {
            // The name passed down becomes the type name of nested objects and collections, so an
            // "FEntity" array becomes a collection typed "FEntity".
            switch (json.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new DynamicObject(new DynamicObjectType(name));
                    foreach (JsonProperty property in json.EnumerateObject())
                    {
                        obj[property.Name] = Value(property.Value, property.Name);
                    }
                    return obj;
                case JsonValueKind.Array:
                    var rows = new DynamicObjectCollection(new DynamicObjectType(name));
                    rows.AddRange(Rows(json, name));
                    return rows;
                case JsonValueKind.Number:
                    return json.GetDecimal();
                case JsonValueKind.String:
                    // A string that System.Text.Json accepts as an ISO 8601 date, such as
                    // "2026-03-05", becomes a DateTime; any other string stays text.
                    return json.TryGetDateTime(out DateTime date) ? date : json.GetString();
                case JsonValueKind.Null:
                    return null;
                default:
                    // Only True and False reach this branch from parsed JSON.
                    return json.GetBoolean();
            }
        }

        private static List<Dictionary<string, object>> ReadTable(string table)
        {
            var rows = new List<Dictionary<string, object>>();
            // DBUtils.Open gives a new connection per table with sql_mode already set to ORACLE.
            using (var connection = DBUtils.Open())
            using (var reader = new MySqlConnector.MySqlCommand("select * from " + table, connection).ExecuteReader())
            {
                while (reader.Read())
                {
                    // Each row maps column name to value, with DBNull turned into null so the JSON
                    // shows null.
                    rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
                }
            }
            return rows;
        }
    }
}
