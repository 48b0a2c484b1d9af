// Stand-in for Oracle, which these machines can't run: named like the real provider's classes,
// it records statements and answers them as StandInConnection does.
using System.Data.Common;

namespace StandIns.Oracle
{
    public class OracleConnection : StandInConnection
    {
        protected override DbCommand CreateDbCommand()
        {
            return new OracleCommand { Connection = this };
        }
    }

    public class OracleCommand : StandInCommand
    {
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter()
        {
        }

        public OracleDataAdapter(DbCommand command)
        {
            SelectCommand = command;
        }
    }
}
