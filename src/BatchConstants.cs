using System.Data;

namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// Receives SQL text and returns the text to use in its place.
    /// </summary>
    public delegate string SqlModifyCallback(string sql);

    /// <summary>
    /// Describes what happens to an import file once it has been processed.
    /// </summary>
    public enum ImportDoneMethod { Delete, DoneFile, ChangeExtension };

    /// <summary>
    /// Receives a progress message about work done on a connection.
    /// </summary>
    public delegate void VerboseMessageDelegate(IDbConnection connection, string message);

    public enum DBProvider { Any, MSSqlServer, Access, MySql, Oracle, ODP, ODPManaged, Postgres };

    public enum SystemDirectory { Backup, Databases, Log };
}
