// Stand-in for Access (OleDb with Jet), which these machines can't run: named like the real
// provider's classes, it records statements and answers them as StandInConnection does.
using System.Data.Common;

namespace StandIns.Access
{
    public class OleDbConnection : StandInConnection
    {
        protected override DbCommand CreateDbCommand()
        {
            return new OleDbCommand { Connection = this };
        }
    }

    public class OleDbCommand : StandInCommand
    {
    }

    public class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter()
        {
        }

        public OleDbDataAdapter(DbCommand command)
        {
            SelectCommand = command;
        }
    }
}
