/*
 * Names one database on a server and holds the files it is stored in.
 */
using System.Collections.Generic;

namespace CYMEVEL.Data.Common
{
    public class SQLDatabaseInfo
    {
        public string Name { get; set; }

        public List<DatabaseFile> DatabaseFiles { get; } = new List<DatabaseFile>();
    }
}
