// Stand-in for the Kingdee BOS API: form metadata as far as the plug-ins read it. A form's
// BusinessInfo also holds its rows in the host's store (see DataStore).
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class FormMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }
    }

    public class BusinessInfo
    {
        private readonly Form form = new Form();

        public BusinessInfo(string formId, params string[] entryKeys)
        {
            FormId = formId;
            EntryKeys = entryKeys;
        }

        public string FormId { get; }
        public string[] EntryKeys { get; }
        public List<DynamicObject> Rows { get; } = new List<DynamicObject>();

        public Form GetForm() => form;

        public Entity GetEntity(string key) => new Entity(key);

        public DynamicObjectType GetDynamicObjectType() => new DynamicObjectType(FormId, EntryKeys);
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public static SelectorItemInfo[] CreateItems(params string[] keys) => keys.Select(key => new SelectorItemInfo(key)).ToArray();
    }

    public class OQLFilter
    {
        public string Filter { get; private set; }

        public static OQLFilter CreateHeadEntityFilter(string filter) => new OQLFilter { Filter = filter };
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        /// <summary>
        /// This stub always gives "FID", whereas Kingdee reads the primary key field name from the
        /// form's metadata.
        /// </summary>
        public string PkFieldName => "FID";
        public LinkSet LinkSet { get; } = new LinkSet();
    }

    public class LinkSet
    {
        public List<LinkEntity> LinkEntitys { get; } = new List<LinkEntity>();
    }

    public class LinkEntity
    {
        public string Key { get; set; }
        public string ParentEntityKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public Entity(string key)
        {
            Key = key;
            DynamicProperty = new DynamicProperty(key);
        }

        public string Key { get; }
        public DynamicProperty DynamicProperty { get; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    using Kingdee.BOS.Core.Metadata;

    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public string FilterClauseWihtKey { get; set; }
        public List<SelectorItemInfo> SelectItems { get; } = new List<SelectorItemInfo>();
    }
}
