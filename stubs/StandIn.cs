// Stand-in for database servers these machines can't run (SQL Server, Oracle, Access). It
// evaluates no SQL and holds no data of its own: a connection records the statements it is sent
// and answers each one with the table its caller loaded under a piece of that statement's text.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace StandIns
{
    public abstract class StandInConnection : DbConnection
    {
        private readonly List<KeyValuePair<string, DataTable>> m_answers = new List<KeyValuePair<string, DataTable>>();
        private ConnectionState m_state = ConnectionState.Closed;
        private string m_database = string.Empty;

        /// <summary>
        /// Every statement sent, in order.
        /// </summary>
        public List<string> Statements { get; } = new List<string>();

        public override string ConnectionString { get; set; } = string.Empty;

        public override string Database => m_database;

        public override string DataSource => "stand-in";

        public override string ServerVersion => string.Empty;

        public override ConnectionState State => m_state;

        /// <summary>
        /// Answers a later statement that contains piece, ignoring case, with table.
        /// </summary>
        public void Answer(string piece, DataTable table)
        {
            m_answers.Add(new KeyValuePair<string, DataTable>(piece, table));
        }

        public override void ChangeDatabase(string databaseName)
        {
            m_database = databaseName;
        }

        public override void Open()
        {
            // Open here only sets the state and reaches no server, while a real provider's Open
            // connects and throws when it cannot.
            m_state = ConnectionState.Open;
        }

        public override void Close()
        {
            m_state = ConnectionState.Closed;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (m_state != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
            return new StandInTransaction(this, isolationLevel);
        }

        internal DataTable Send(string sql)
        {
            if (m_state != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
            Statements.Add(sql);
            foreach (var answer in m_answers)
            {
                if (sql.IndexOf(answer.Key, StringComparison.OrdinalIgnoreCase) >= 0) return answer.Value;
            }
            return null;
        }
    }

    public abstract class StandInCommand : DbCommand
    {
        // A real provider's parameter collection holds the parameters; they are not read.
        private readonly System.Data.SqlClient.SqlCommand m_parameterHolder = new System.Data.SqlClient.SqlCommand();

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get; set; }

        protected override DbParameterCollection DbParameterCollection => m_parameterHolder.Parameters;

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        public override int ExecuteNonQuery()
        {
            var table = Send();
            // Returns the answer table's row count, or 0 without an answer, not the number of rows
            // the statement changed as a real provider does.
            return table == null ? 0 : table.Rows.Count;
        }

        public override object ExecuteScalar()
        {
            var table = Send();
            return table == null || table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        protected override DbParameter CreateDbParameter()
        {
            return new System.Data.SqlClient.SqlParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var table = Send();
            if (table == null)
            {
                table = new DataTable();
                table.Columns.Add("Column1");
            }
            return table.CreateDataReader();
        }

        private DataTable Send()
        {
            return ((StandInConnection)DbConnection).Send(CommandText);
        }
    }

    internal class StandInTransaction : DbTransaction
    {
        private readonly DbConnection m_connection;
        private readonly IsolationLevel m_isolationLevel;

        public StandInTransaction(DbConnection connection, IsolationLevel isolationLevel)
        {
            m_connection = connection;
            m_isolationLevel = isolationLevel;
        }

        public override IsolationLevel IsolationLevel => m_isolationLevel;

        protected override DbConnection DbConnection => m_connection;

        /// <summary>
        /// Commit and Rollback have empty bodies here, while a real provider's transaction commits
        /// or undoes its work on the server.
        /// </summary>
        public override void Commit()
        {
        }

        public override void Rollback()
        {
        }
    }
}
