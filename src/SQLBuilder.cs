namespace CYMEVEL.Data.Common
{
    public static class SQLBuilder
    {
        /// <summary>
        /// Returns SQL whose first column lists the sequence names, or null for an engine without
        /// sequences.
        /// </summary>
        public static string GetSequencesSQL(DBProvider provider)
        {
            switch (provider)
            {
                case DBProvider.Postgres:
                    return "SELECT sequence_name FROM information_schema.sequences";
                case DBProvider.MSSqlServer:
                    return "SELECT name FROM sys.sequences";
                case DBProvider.Oracle:
                case DBProvider.ODP:
                case DBProvider.ODPManaged:
                    return "SELECT sequence_name FROM user_sequences";
                default:
                    return null;
            }
        }
    }
}
