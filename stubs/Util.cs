// Stand-in for the ISOR helpers cz.belletix.isor.Utils.
using System;

namespace cz.belletix.isor.Utils
{
    public static class Util
    {
        public static long? GetNullableLong(object value)
        {
            return value == null || value is DBNull ? (long?)null : Convert.ToInt64(value);
        }

        public static DateTime? GetNullableDate(object value)
        {
            return value == null || value is DBNull ? (DateTime?)null : Convert.ToDateTime(value);
        }

        public static string CutString(this string value, int length)
        {
            return value.Length > length ? value.Substring(0, length) : value;
        }
    }
}
