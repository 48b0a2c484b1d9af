/*
 * Changes the data type of one column of an Oracle table while keeping its name and its data. The
 * column's current definition is read from ALL_TAB_COLUMNS. If it already matches the requested
 * type, nothing happens; otherwise a bare type is resolved to a full one and one of two rename
 * sequences runs. Both sequences add a column of the new type, copy values across in committed
 * chunks of CAST updates, check that no row was left behind, and then mark the previous column
 * unused and drop it. Identifiers are split on dots, stripped of brackets or quotes, and re-quoted
 * for every statement.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// Chooses which column gets the temporary name during conversion: Old moves the existing
    /// column aside first, while New builds the converted column beside it and swaps the names at
    /// the end.
    /// </summary>
    public enum IntermediateColumnMode
    {
        Old = 0,
        New = 1
    }

    public class MaintainanceUtils
    {
        /// <summary>
        /// Used when building temporary names: the base is cut so that base plus suffixes fit in 30
        /// characters.
        /// </summary>
        private const int OracleMaxColumnNameLength = 30;
        /// <summary>
        /// Rows copied per UPDATE statement, and also the number of name candidates
        /// GenerateTempColumnName tries.
        /// </summary>
        private const int MigrationChunkSize = 1000;

        /// <summary>
        /// Used for every query and DDL statement; the constructor has checked that it is an Oracle
        /// connection.
        /// </summary>
        private readonly IDbConnection m_connection;
        /// <summary>
        /// Table name, optionally owner-qualified as OWNER.TABLE, held in upper case.
        /// </summary>
        private readonly string m_tableName;

        /// <summary>
        /// Validates the arguments up front, so a non-Oracle connection fails here rather than
        /// partway through a conversion.
        /// </summary>
        public MaintainanceUtils(IDbConnection connection, string tableName)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            if (!connection.IsORACLE())
            {
                throw new NotSupportedException("MaintainanceUtils currently supports Oracle connections only.");
            }

            m_connection = connection;
            // Upper-cased as the dictionary lookup and the quoted DDL both need it.
            m_tableName = tableName.ToUpperInvariant();
        }

        /// <summary>
        /// Convenience entry that builds a one-off instance for the table and converts a single
        /// column.
        /// </summary>
        public static void ConvertColumn(
            IDbConnection connection,
            string tableName,
            string columnName,
            string targetType = "nvarchar2",
            IntermediateColumnMode intermediateColumnMode = IntermediateColumnMode.Old)
        {
            var utils = new MaintainanceUtils(connection, tableName);
            utils.ConvertColumn(columnName, targetType, intermediateColumnMode);
        }

        /// <summary>
        /// An empty targetType falls back to nvarchar2, and a missing column raises
        /// ArgumentException before any DDL runs.
        /// </summary>
        public void ConvertColumn(
            string columnName,
            string targetType = "nvarchar2",
            IntermediateColumnMode intermediateColumnMode = IntermediateColumnMode.Old)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            if (string.IsNullOrWhiteSpace(targetType))
            {
                targetType = "nvarchar2";
            }

            // The lookup uses the upper-cased name, so 'name' finds NAME but not a quoted
            // mixed-case column.
            ColumnInfo sourceColumn = GetColumnInfo(columnName);
            if (sourceColumn == null)
            {
                throw new ArgumentException(
                    "Column '" + columnName + "' does not exist on table '" + m_tableName + "'.",
                    nameof(columnName));
            }

            // A bare target such as nvarchar2 matches on the type alone, so an NVARCHAR2(50)
            // column is left unchanged; only a sized target like NVARCHAR2(100) also compares the
            // length.
            if (IsAlreadyTargetType(sourceColumn, targetType))
            {
                return;
            }

            string resolvedTargetType = ResolveTargetType(sourceColumn, targetType);

            switch (intermediateColumnMode)
            {
                case IntermediateColumnMode.Old:
                    ConvertUsingOldColumnMode(sourceColumn, resolvedTargetType);
                    break;
                case IntermediateColumnMode.New:
                // Any value other than Old, including an undefined enum value, takes the New path.
                default:
                    ConvertUsingNewColumnMode(sourceColumn, resolvedTargetType);
                    break;
            }
        }

        /// <summary>
        /// Renames the column to a free _OLD name, adds a new column under the original name,
        /// copies the data, then drops the renamed column.
        /// </summary>
        private void ConvertUsingOldColumnMode(ColumnInfo sourceColumn, string resolvedTargetType)
        {
            string oldColumnName = GenerateTempColumnName(sourceColumn.Name, "_OLD");

            RenameColumn(sourceColumn.Name, oldColumnName);
            AddColumn(sourceColumn.Name, resolvedTargetType);
            MigrateData(oldColumnName, sourceColumn.Name, resolvedTargetType);
            MarkColumnUnusedAndDrop(oldColumnName);
        }

        /// <summary>
        /// Keeps the original column under its own name while data is copied into a _NEW column,
        /// then swaps names through a staging _OLD name. The _NEW name is passed as reserved
        /// because that column does not exist yet when the staging name is checked, so the two
        /// generated names cannot coincide.
        /// </summary>
        private void ConvertUsingNewColumnMode(ColumnInfo sourceColumn, string resolvedTargetType)
        {
            string newColumnName = GenerateTempColumnName(sourceColumn.Name, "_NEW");
            string stagingOldColumnName = GenerateTempColumnName(sourceColumn.Name, "_OLD", newColumnName);

            AddColumn(newColumnName, resolvedTargetType);
            MigrateData(sourceColumn.Name, newColumnName, resolvedTargetType);
            // The original must be renamed first to free its name; if these two renames were
            // swapped, the second name would collide.
            RenameColumn(sourceColumn.Name, stagingOldColumnName);
            RenameColumn(newColumnName, sourceColumn.Name);
            MarkColumnUnusedAndDrop(stagingOldColumnName);
        }

        /// <summary>
        /// Each chunk is committed in its own transaction, so a failure partway leaves the earlier
        /// chunks committed.
        /// </summary>
        private void MigrateData(string sourceColumnName, string targetColumnName, string resolvedTargetType)
        {
            string fullTableName = EscapeDbObjectName(m_tableName);
            string sourceColumn = EscapeDbObjectName(sourceColumnName);
            string targetColumn = EscapeDbObjectName(targetColumnName);

            // Only rows with a source value, a non-null cast and an empty target are picked, so
            // copied rows drop out and the loop ends once nothing matches.
            while (true)
            {
                // The inner ROWNUM filter caps the chunk at 1000 rows, and the ROWID IN subquery
                // applies that cap to the UPDATE. Rows whose value casts to NULL are never picked.
                string sql = $@"
UPDATE {fullTableName}
SET {targetColumn} = CAST({sourceColumn} AS {resolvedTargetType})
WHERE ROWID IN
(
    SELECT rid
    FROM
    (
        SELECT ROWID AS rid
        FROM {fullTableName}
        WHERE {sourceColumn} IS NOT NULL
          AND CAST({sourceColumn} AS {resolvedTargetType}) IS NOT NULL
          AND {targetColumn} IS NULL
          AND ROWNUM <= {MigrationChunkSize}
    )
)";

                // The loop stops at the first chunk that updates zero rows, after that empty
                // transaction is committed.
                using (IDbTransaction transaction = m_connection.BeginTransaction())
                {
                    int affectedRows = m_connection.Execute(sql, null, transaction);
                    transaction.Commit();

                    if (affectedRows == 0)
                    {
                        break;
                    }
                }
            }

            // Counts rows that have a source value but no target value, including values skipped
            // above because they cast to NULL.
            string remainingCountSql = $@"
SELECT COUNT(*)
FROM {fullTableName}
WHERE {sourceColumn} IS NOT NULL
  AND {targetColumn} IS NULL";

            long remainingRows = Convert.ToInt64(
                m_connection.ExecuteScalar(remainingCountSql),
                CultureInfo.InvariantCulture);

            // Throws before the previous column is dropped, so both columns remain; for example, 3
            // values that cast to NULL produce 'left 3 unmigrated rows'.
            if (remainingRows > 0)
            {
                throw new InvalidOperationException(
                    "Column conversion left " + remainingRows + " unmigrated rows.");
            }
        }

        private void AddColumn(string columnName, string columnType)
        {
            string sql = "ALTER TABLE " + EscapeDbObjectName(m_tableName) +
                         " ADD " + EscapeDbObjectName(columnName) + " " + columnType;

            m_connection.Execute(sql);
        }

        /// <summary>
        /// The target is quoted as a single identifier because the new column name takes no
        /// qualifier.
        /// </summary>
        private void RenameColumn(string sourceColumnName, string targetColumnName)
        {
            string sql = "ALTER TABLE " + EscapeDbObjectName(m_tableName) +
                         " RENAME COLUMN " + EscapeDbObjectName(sourceColumnName) +
                         " TO " + EscapeIdentifier(targetColumnName);

            m_connection.Execute(sql);
        }

        /// <summary>
        /// DROP UNUSED COLUMNS removes every column on the table that is marked unused, not only
        /// this one.
        /// </summary>
        private void MarkColumnUnusedAndDrop(string columnName)
        {
            string tableName = EscapeDbObjectName(m_tableName);
            string escapedColumnName = EscapeDbObjectName(columnName);

            m_connection.Execute("ALTER TABLE " + tableName + " SET UNUSED (" + escapedColumnName + ")");
            m_connection.Execute("ALTER TABLE " + tableName + " DROP UNUSED COLUMNS");
        }

        /// <summary>
        /// Returns null when no catalog row matches. For 'SCOTT.EMP' the owner is SCOTT; for 'EMP'
        /// the owner parameter is NULL, and NVL falls back to the session's current schema.
        /// </summary>
        private ColumnInfo GetColumnInfo(string columnName)
        {
            string[] parts = SplitDbObjectName(m_tableName);

            string ownerName = null;
            string tableName = m_tableName;

            // With more than two parts, only the first two are used, as owner and table.
            if (parts.Length > 1)
            {
                ownerName = parts[0];
                tableName = parts[1];
            }
            else if (parts.Length == 1)
            {
                tableName = parts[0];
            }

            using (IDbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = @"
SELECT OWNER,
       TABLE_NAME,
       COLUMN_NAME,
       DATA_TYPE,
       DATA_LENGTH,
       CHAR_LENGTH,
       DATA_PRECISION,
       DATA_SCALE
FROM ALL_TAB_COLUMNS
WHERE OWNER = NVL(:ownerName, SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA'))
  AND TABLE_NAME = :tableName
  AND COLUMN_NAME = :columnName";

                AddParameter(command, "ownerName", ownerName);
                AddParameter(command, "tableName", tableName.ToUpperInvariant());
                AddParameter(command, "columnName", columnName.ToUpperInvariant());

                DataTable table = command.GetDataTable(false);
                if (table.Rows.Count == 0)
                {
                    return null;
                }

                DataRow row = table.Rows[0];

                return new ColumnInfo
                {
                    Owner = Convert.ToString(row["OWNER"]),
                    TableName = Convert.ToString(row["TABLE_NAME"]),
                    Name = Convert.ToString(row["COLUMN_NAME"]),
                    DataType = Convert.ToString(row["DATA_TYPE"]),
                    DataLength = ToNullableInt(row["DATA_LENGTH"]),
                    CharLength = ToNullableInt(row["CHAR_LENGTH"]),
                    DataPrecision = ToNullableInt(row["DATA_PRECISION"]),
                    DataScale = ToNullableInt(row["DATA_SCALE"])
                };
            }
        }

        /// <summary>
        /// Both type strings are compared after whitespace is removed and they are upper-cased.
        /// </summary>
        private bool IsAlreadyTargetType(ColumnInfo sourceColumn, string targetType)
        {
            string normalizedTargetType = NormalizeTypeString(targetType);
            string sourceType = NormalizeTypeString(sourceColumn.DataType);

            if (!normalizedTargetType.Contains("("))
            {
                return string.Equals(sourceType, normalizedTargetType, StringComparison.OrdinalIgnoreCase);
            }

            // For example, a column with CHAR_LENGTH 100 rebuilds to NVARCHAR2(100), which equals
            // a target of 'nvarchar2 (100)'.
            return string.Equals(
                NormalizeTypeString(BuildColumnTypeDefinition(sourceColumn)),
                normalizedTargetType,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The result is the exact type text used in both ADD and CAST.
        /// </summary>
        private string ResolveTargetType(ColumnInfo sourceColumn, string targetType)
        {
            if (string.IsNullOrWhiteSpace(targetType))
            {
                targetType = "nvarchar2";
            }

            string normalizedTargetType = NormalizeTypeString(targetType);

            if (normalizedTargetType.Contains("("))
            {
                // A sized type is returned as written, keeping the caller's spacing and case.
                return targetType;
            }

            if (string.Equals(normalizedTargetType, "NVARCHAR2", StringComparison.OrdinalIgnoreCase))
            {
                // The length is clamped to 1 through 2000, for example CHAR_LENGTH 4000 gives
                // NVARCHAR2(2000), and a missing length or the 0 of a non-character type gives
                // 2000.
                int length = sourceColumn.CharLength == 0 ? 2000 : sourceColumn.CharLength ?? sourceColumn.DataLength ?? 2000;
                length = Math.Min(Math.Max(length, 1), 2000);
                return "NVARCHAR2(" + length.ToString(CultureInfo.InvariantCulture) + ")";
            }

            // Other bare types, such as number or date, are used unsized and upper-cased.
            return targetType.ToUpperInvariant();
        }

        /// <summary>
        /// Finds a name that is absent from the table and not in reservedNames. For a 36-character
        /// base with _OLD, the first try is 26 characters plus _OLD. If that is taken, the next is
        /// 24 characters plus _OLD_1, then _OLD_2, and so on up to _OLD_999.
        /// </summary>
        private string GenerateTempColumnName(string baseColumnName, string suffix, params string[] reservedNames)
        {
            string trimmedBase = TrimIdentifier(baseColumnName).ToUpperInvariant();
            string normalizedSuffix = suffix.ToUpperInvariant();

            int maxBaseLength = OracleMaxColumnNameLength - normalizedSuffix.Length;
            // Only a suffix of 30 or more characters reaches this.
            if (maxBaseLength < 1)
            {
                throw new InvalidOperationException(
                    "Suffix '" + suffix + "' leaves no room for an Oracle column name.");
            }

            trimmedBase = trimmedBase.Substring(0, Math.Min(trimmedBase.Length, maxBaseLength));

            for (int i = 0; i < MigrationChunkSize; i++)
            {
                string candidate;

                if (i == 0)
                {
                    candidate = trimmedBase + normalizedSuffix;
                }
                else
                {
                    string indexSuffix = "_" + i.ToString(CultureInfo.InvariantCulture);
                    int indexedBaseLength = OracleMaxColumnNameLength - normalizedSuffix.Length - indexSuffix.Length;
                    if (indexedBaseLength < 1)
                    {
                        throw new InvalidOperationException(
                            "Cannot generate Oracle-safe temporary column name for '" + baseColumnName + "'.");
                    }

                    candidate = trimmedBase.Substring(0, Math.Min(trimmedBase.Length, indexedBaseLength))
                                + normalizedSuffix
                                + indexSuffix;
                }

                // Reserved names are trimmed of wrappers and compared ignoring case.
                if (reservedNames != null &&
                    reservedNames.Any(name => string.Equals(candidate, TrimIdentifier(name), StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // TestColumn receives the table name without its owner part.
                if (!m_connection.TestColumn(candidate, GetUnqualifiedTableName()))
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException(
                "Unable to generate a free temporary column name for '" + baseColumnName + "'.");
        }

        /// <summary>
        /// Returns the last dot-separated part, for example EMP for SCOTT.EMP, and falls back to
        /// the full name if splitting leaves nothing.
        /// </summary>
        private string GetUnqualifiedTableName()
        {
            string[] parts = SplitDbObjectName(m_tableName);
            return parts.Length == 0 ? m_tableName : parts[parts.Length - 1];
        }

        /// <summary>
        /// Rebuilds a type string from catalog values for comparison with a sized target. Character
        /// types prefer CHAR_LENGTH over DATA_LENGTH, NUMBER becomes NUMBER(10,2) or NUMBER(10),
        /// and other types such as DATE stay bare.
        /// </summary>
        private static string BuildColumnTypeDefinition(ColumnInfo column)
        {
            string dataType = NormalizeTypeString(column.DataType);

            if ((dataType == "VARCHAR2" || dataType == "NVARCHAR2" || dataType == "CHAR" || dataType == "NCHAR")
                && (column.CharLength.HasValue || column.DataLength.HasValue))
            {
                int length = column.CharLength ?? column.DataLength.Value;
                return dataType + "(" + length.ToString(CultureInfo.InvariantCulture) + ")";
            }

            if (dataType == "NUMBER")
            {
                if (column.DataPrecision.HasValue && column.DataScale.HasValue)
                {
                    return dataType + "(" +
                           column.DataPrecision.Value.ToString(CultureInfo.InvariantCulture) + "," +
                           column.DataScale.Value.ToString(CultureInfo.InvariantCulture) + ")";
                }

                if (column.DataPrecision.HasValue)
                {
                    return dataType + "(" + column.DataPrecision.Value.ToString(CultureInfo.InvariantCulture) + ")";
                }
            }

            return dataType;
        }

        /// <summary>
        /// Maps null or DBNull to null, so missing catalog values stay distinct from 0.
        /// </summary>
        private static int? ToNullableInt(object value)
        {
            if (value == null || DBNull.Value.Equals(value))
            {
                return null;
            }

            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        private static void AddParameter(IDbCommand command, string parameterName, object value)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = parameterName;
            // Null becomes DBNull, so the owner parameter reaches NVL as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Splits on dots, strips wrappers from each part and drops empty parts, so '[dbo].[T]'
        /// gives dbo and T.
        /// </summary>
        private static string[] SplitDbObjectName(string name)
        {
            return name
                .Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(i => TrimIdentifier(i))
                .Where(i => !string.IsNullOrWhiteSpace(i))
                .ToArray();
        }

        /// <summary>
        /// 'SCOTT.EMP' becomes "SCOTT"."EMP"; quoted names are case-sensitive, which is why names
        /// are upper-cased elsewhere.
        /// </summary>
        private static string EscapeDbObjectName(string name)
        {
            return string.Join(".", SplitDbObjectName(name).Select(i => EscapeIdentifier(i)));
        }

        private static string EscapeIdentifier(string name)
        {
            string trimmed = TrimIdentifier(name);
            // Embedded double quotes are doubled so the name stays a single quoted identifier.
            return "\"" + trimmed.Replace("\"", "\"\"") + "\"";
        }

        private static string TrimIdentifier(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            // Strips surrounding brackets, double quotes and backticks, so [Name] becomes Name.
            return name.Trim().Trim('[', ']', '"', '`');
        }

        /// <summary>
        /// 'nvarchar2 ( 100 )' becomes NVARCHAR2(100), and null or blank input gives an empty
        /// string.
        /// </summary>
        private static string NormalizeTypeString(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return string.Empty;
            }

            return new string(typeName
                .Where(i => !char.IsWhiteSpace(i))
                .ToArray())
                .ToUpperInvariant();
        }

        /// <summary>
        /// Holds one ALL_TAB_COLUMNS row; length, precision and scale are null where the catalog
        /// has no value.
        /// </summary>
        private sealed class ColumnInfo
        {
            public string Owner { get; set; }

            public string TableName { get; set; }

            public string Name { get; set; }

            public string DataType { get; set; }

            public int? DataLength { get; set; }

            public int? CharLength { get; set; }

            public int? DataPrecision { get; set; }

            public int? DataScale { get; set; }
        }
    }
}
