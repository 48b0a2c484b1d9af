namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// Ties a connection type, such as "Npgsql.NpgsqlConnection", to its engine.
    /// </summary>
    public class DBProviderTypeAssoc
    {
        public string FullQualifiedTypeName { get; set; }

        public DBProvider Provider { get; set; }
    }
}
