// Stand-in for the Kingdee BOS API: DynamicObject, a property bag whose names ignore case and
// whose unknown names read null, its collections and its types.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject : Dictionary<string, object>
    {
        /// <summary>
        /// This stub is an open case-insensitive dictionary, so any name can be set and unknown
        /// names read null. Kingdee's DynamicObject has only the properties its type defines.
        /// </summary>
        public DynamicObject(DynamicObjectType type) : base(StringComparer.OrdinalIgnoreCase)
        {
            foreach (string key in type.EntryKeys)
            {
                base[key] = new DynamicObjectCollection(new DynamicObjectType(key));
            }
        }

        public new object this[string name]
        {
            get { return TryGetValue(name, out object value) ? value : null; }
            set { base[name] = value; }
        }

        internal DynamicObject Copy()
        {
            var copy = new DynamicObject(new DynamicObjectType(null));
            foreach (var pair in this)
            {
                copy[pair.Key] = pair.Value is DynamicObject obj ? obj.Copy() : pair.Value is DynamicObjectCollection rows ? rows.Copy() : pair.Value;
            }
            return copy;
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType itemType)
        {
            DynamicCollectionItemPropertyType = itemType;
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; }

        internal DynamicObjectCollection Copy()
        {
            var copy = new DynamicObjectCollection(DynamicCollectionItemPropertyType);
            copy.AddRange(this.Select(row => row.Copy()));
            return copy;
        }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    using Kingdee.BOS.Orm.DataEntity;

    public class DynamicObjectType
    {
        public DynamicObjectType(string name, params string[] entryKeys)
        {
            Name = name;
            EntryKeys = entryKeys;
        }

        public string Name { get; }
        public string[] EntryKeys { get; }

        public DynamicObject CreateInstance() => new DynamicObject(this);
    }

    public class DynamicProperty
    {
        public DynamicProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public object GetValue(DynamicObject obj) => obj[Name];
    }
}
