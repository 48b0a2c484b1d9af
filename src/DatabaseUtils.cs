using System.Linq;

namespace CYMEVEL.Data.Common
{
    public static class DatabaseUtils
    {
        /// <summary>
        /// Quotes each value as a SQL string literal and joins them, so {"int", "nvarchar"} with
        /// ", " gives 'int', 'nvarchar'.
        /// </summary>
        public static string JoinSqlArray(string[] values, string separator)
        {
            return string.Join(separator, values.Select(i => EscapeString(i, DBProvider.Any)));
        }

        /// <summary>
        /// Returns the value as a quoted SQL string literal: O'Brien gives 'O''Brien'. MySQL also
        /// reads a backslash as an escape, so there it is doubled as well.
        /// </summary>
        public static string EscapeString(string value, DBProvider provider)
        {
            var str = value ?? string.Empty;
            if (provider == DBProvider.MySql) str = str.Replace("\\", "\\\\");
            return "'" + str.Replace("'", "''") + "'";
        }
    }
}
