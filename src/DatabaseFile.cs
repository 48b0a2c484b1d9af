/*
 * Describes one file of a database on a server, with sizes in megabytes, and builds one from a
 * result row. FromDataRow reads each property from the column of the same name through GetValue,
 * which turns a missing column or DBNull into null. ToNullableDouble then converts any value that
 * is present with the invariant culture, so a query may return only some of these columns in any
 * numeric type.
 */
using System;
using System.Data;

namespace CYMEVEL.Data.Common
{
    public class DatabaseFile
    {
        public string DbName { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public double? CurrentSizeInMB { get; set; }

        public double? FreeSpaceInMB { get; set; }

        public double? CurrentGrowthInMB { get; set; }

        public double? MaxSizeInMB { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Reads the columns of the row that carry a property's name; the others stay null.
        /// </summary>
        public static DatabaseFile FromDataRow(DataRow row)
        {
            var file = new DatabaseFile();
            file.DbName = GetValue(row, "DbName")?.ToString();
            file.Name = GetValue(row, "Name")?.ToString();
            file.Type = GetValue(row, "Type")?.ToString();
            file.CurrentSizeInMB = ToNullableDouble(GetValue(row, "CurrentSizeInMB"));
            file.FreeSpaceInMB = ToNullableDouble(GetValue(row, "FreeSpaceInMB"));
            file.CurrentGrowthInMB = ToNullableDouble(GetValue(row, "CurrentGrowthInMB"));
            file.MaxSizeInMB = ToNullableDouble(GetValue(row, "MaxSizeInMB"));
            file.Path = GetValue(row, "Path")?.ToString();
            return file;
        }

        private static object GetValue(DataRow row, string columnName)
        {
            // Contains is checked first so that a row without the column gives null instead of
            // throwing.
            if (!row.Table.Columns.Contains(columnName) || Convert.IsDBNull(row[columnName])) return null;
            return row[columnName];
        }

        private static double? ToNullableDouble(object value)
        {
            // Any numeric cell works: the decimal 10.0m gives 10.0 and the int -1 gives -1.0, as
            // ReadsServerInformationOnSqlServer checks.
            return value == null ? (double?)null : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
