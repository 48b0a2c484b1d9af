/*
 * Describes one index or constraint of a table or view, with its columns in order.
 */
namespace CYMEVEL.Data.Common
{
    public class DBIndex
    {
        public string TableView { get; set; }

        public string IndexName { get; set; }

        public string[] Columns { get; set; }

        public string IndexType { get; set; }

        public string ConstraintType { get; set; }
    }
}
