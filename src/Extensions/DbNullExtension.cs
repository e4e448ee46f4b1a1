/*
 * Converts optional values into objects usable as database parameter values. Null is swapped for
 * the matching System.Data.SqlTypes null, so the result is never a plain C# null.
 */
using System;
using System.Data.SqlTypes;

namespace com.honeywell.usp.common.applicationlogger.Extensions
{
    public static class DbNullExtension
    {
        /// <summary>
        /// Empty strings count as missing too: "" becomes SqlString.Null, while "abc" is returned
        /// unchanged.
        /// </summary>
        public static object DbNullValue(this string value)
        {
            return string.IsNullOrEmpty(value) ? (object)SqlString.Null : value;
        }

        public static object DbNullValue(this int? value)
        {
            return value == null ? (object)SqlInt32.Null : (int)value;
        }

        public static object DbNullValue(this DateTime? value)
        {
            return value == null ? (object)SqlDateTime.Null : (DateTime)value;
        }

        public static object DbNullValue(this decimal? value)
        {
            return value == null ? (object)SqlDecimal.Null : (decimal)value;
        }

        public static object DbNullValue(this TimeSpan? value)
        {
            return value == null ? (object)SqlDateTime.Null : (TimeSpan)value;
        }

        public static object DbNullValue(this bool? value)
        {
            return value == null ? (object)SqlBoolean.Null : (bool)value;
        }

        public static object DbNullValue(this byte[] value)
        {
            return value == null ? (object)SqlBinary.Null : value;
        }
    }
}
