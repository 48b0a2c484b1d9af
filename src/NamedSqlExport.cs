/*
 * Plain settable data holder for a named SQL query, its output name and its column names.
 */
namespace CYMEVEL.Data.Common
{
    public class NamedSqlExport
    {
        public string Name { get; set; }

        public string OutputName { get; set; }

        public string[] ColumnNames { get; set; }

        public string Sql { get; set; }
    }
}
