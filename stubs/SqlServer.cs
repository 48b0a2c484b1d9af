// Stand-in for SQL Server, which these machines can't run: named like the real provider's classes,
// it records statements and answers them as StandInConnection does.
using System.Data.Common;

namespace StandIns.SqlServer
{
    public class SqlConnection : StandInConnection
    {
        protected override DbCommand CreateDbCommand()
        {
            return new SqlCommand { Connection = this };
        }
    }

    public class SqlCommand : StandInCommand
    {
    }

    public class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter()
        {
        }

        public SqlDataAdapter(DbCommand command)
        {
            SelectCommand = command;
        }
    }
}
