// Stand-in for the Kingdee BOS API: the context, SQL parameters, exception and utilities.
using System;

namespace Kingdee.BOS
{
    public class Context
    {
        public long UserId { get; set; }
    }

    public enum KDDbType { String }

    public class SqlParam
    {
        /// <summary>
        /// This stub drops the type argument, which the Kingdee SqlParam keeps with the name and
        /// value.
        /// </summary>
        public SqlParam(string name, KDDbType type, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message) { }
    }
}

namespace Kingdee.BOS.Util
{
    public class HotUpdateAttribute : Attribute { }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(object value) => string.IsNullOrWhiteSpace(Convert.ToString(value));
    }
}
