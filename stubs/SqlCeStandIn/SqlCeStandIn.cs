// STAND-IN for SQL Server Compact 4.0 and its Entity Framework 6 provider (System.Data.SqlServerCe.4.0), which run
// only on Windows. It is not the real database: it registers an EF6 provider under SQL Server Compact's invariant name,
// takes its provider manifest and its SQL from EF6's own SqlProviderServices, and runs the statements, translated where
// SQLite does not speak T-SQL, on SQLite through Mono.Data.Sqlite. Used by the example and the tests; named in README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlCeStandIn
{
    public sealed class CeConfiguration : DbConfiguration
    {
        public const string InvariantName = "System.Data.SqlServerCe.4.0";
        public CeConfiguration()
        {
            SetProviderFactory(InvariantName, CeFactory.Instance);
            SetProviderServices(InvariantName, CeServices.Instance);
        }
    }

    public sealed class CeFactory : DbProviderFactory
    {
        public static readonly CeFactory Instance = new CeFactory();
        public override DbConnection CreateConnection() => new CeConnection();
        public override DbCommand CreateCommand() => new CeCommand();
        public override DbParameter CreateParameter() => new SqliteParameter();
    }

    public sealed class CeServices : DbProviderServices
    {
        public static readonly CeServices Instance = new CeServices();
        /// <summary>
        /// The manifest token is fixed at "2008" whatever the connection, and the manifest is SQL
        /// Server's. Store types and generated SQL therefore follow SQL Server 2008, not SQL Server
        /// Compact's own manifest, which the real provider supplies.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection) => "2008";
        protected override DbProviderManifest GetDbProviderManifest(string token) => SqlProviderServices.Instance.GetProviderManifest("2008");

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest manifest, DbCommandTree tree)
        {
            var sql = SqlProviderServices.Instance.CreateCommandDefinition(manifest, tree).CreateCommand();
            var cmd = new CeCommand { CommandText = sql.CommandText, CommandType = sql.CommandType };
            foreach (SqlParameter p in sql.Parameters)
                cmd.Parameters.Add(new SqliteParameter(p.ParameterName, p.DbType) { Value = p.Value, Direction = p.Direction, IsNullable = p.IsNullable, Size = p.Size });
            // EF passes rowversion values as SqlDbType.Binary(8): find "[col] = @p" for the target's rowversion columns.
            if (tree is DbModificationCommandTree m && m.Target.Expression is DbScanExpression scan)
                foreach (var col in scan.Target.ElementType.Members.Where(x => x.TypeUsage.EdmType.Name == "rowversion"))
                    foreach (Match x in Regex.Matches(cmd.CommandText, @"\[" + Regex.Escape(col.Name) + @"\]\s*=\s*(@\w+)"))
                        cmd.RowVersionParams.Add(x.Groups[1].Value);
            return CreateCommandDefinition(cmd);
        }
    }

    public sealed class CeConnection : DbConnection
    {
        internal readonly SqliteConnection Inner;
        public CeConnection() : this(null) { }
        public CeConnection(string connectionString) { Inner = new SqliteConnection(connectionString); }
        public override string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        protected override DbProviderFactory DbProviderFactory => CeFactory.Instance;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Open()
        {
            Inner.Open();
            using (var c = Inner.CreateCommand())
            {   // database-wide rowversion counter (SQL Server's @@DBTS)
                // Unlike a real SQL Server Compact connection, every open here also switches on
                // SQLite foreign keys and creates and seeds the __RowVersion table. INSERT OR
                // IGNORE keeps a counter that already exists, so reopening does not reset it.
                c.CommandText = "PRAGMA foreign_keys = ON; CREATE TABLE IF NOT EXISTS __RowVersion (Id INTEGER PRIMARY KEY CHECK (Id = 1), Value INTEGER NOT NULL);"
                              + "INSERT OR IGNORE INTO __RowVersion VALUES (1, 2000);";
                c.ExecuteNonQuery();
            }
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        public override void Close()
        {
            var was = Inner.State;
            Inner.Close();
            if (was != ConnectionState.Closed) OnStateChange(new StateChangeEventArgs(was, ConnectionState.Closed));
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel il) =>
            new CeTransaction(this, Inner.BeginTransaction(il));
        protected override DbCommand CreateDbCommand() => new CeCommand { Connection = this };
        protected override void Dispose(bool disposing) { if (disposing) { Close(); Inner.Dispose(); } base.Dispose(disposing); }
    }

    public sealed class CeTransaction : DbTransaction
    {
        readonly CeConnection conn;
        internal readonly SqliteTransaction Inner;
        public CeTransaction(CeConnection c, SqliteTransaction t) { conn = c; Inner = t; }
        protected override DbConnection DbConnection => conn;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }

    public sealed class CeCommand : DbCommand, ICloneable
    {
        readonly SqliteCommand inner = new SqliteCommand();
        CeConnection conn; CeTransaction tx;
        internal HashSet<string> RowVersionParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public override string CommandText { get; set; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get => conn; set => conn = (CeConnection)value; }
        protected override DbTransaction DbTransaction { get => tx; set => tx = (CeTransaction)value; }
        protected override DbParameterCollection DbParameterCollection => inner.Parameters;
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        public override void Cancel() => inner.Cancel();
        /// <summary>
        /// Prepare does nothing in this stub, whereas the real command creates a prepared version
        /// of the statement.
        /// </summary>
        public override void Prepare() { }

        public object Clone()
        {
            var c = new CeCommand { CommandText = CommandText, CommandType = CommandType, conn = conn, tx = tx, CommandTimeout = CommandTimeout,
                                    RowVersionParams = new HashSet<string>(RowVersionParams, StringComparer.OrdinalIgnoreCase) };
            foreach (SqliteParameter p in inner.Parameters) c.inner.Parameters.Add((SqliteParameter)((ICloneable)p).Clone());
            return c;
        }

        // Returns false when the statement is a no-op in SQLite (e.g. SET IDENTITY_INSERT).
        bool Prepare(out SqliteCommand cmd)
        {
            cmd = inner;
            inner.Connection = conn.Inner;
            inner.Transaction = tx?.Inner;
            inner.CommandText = TSql.Rewrite(CommandText, conn.Inner);
            Log?.Invoke(CommandText, inner.CommandText);
            foreach (SqliteParameter p in inner.Parameters)
                if (RowVersionParams.Contains(p.ParameterName) && p.Value is byte[] b)
                { p.DbType = DbType.Int64; p.Value = TSql.FromRowVersion(b); }
            return inner.CommandText.Trim().Length > 0;
        }

        public static Action<string, string> Log;
        /// <summary>
        /// When the rewritten text is empty, nothing runs and -1 is returned. This happens for SET
        /// IDENTITY_INSERT and for ADD CONSTRAINT, which the real provider executes.
        /// </summary>
        public override int ExecuteNonQuery() => Prepare(out var c) ? c.ExecuteNonQuery() : -1;
        public override object ExecuteScalar() => Prepare(out var c) ? c.ExecuteScalar() : null;
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // An empty rewrite is swapped for a query that returns no rows, so the caller still
            // gets a reader instead of an executed statement.
            if (!Prepare(out var c)) c.CommandText = "SELECT 1 WHERE 0";
            return new CeReader(c.ExecuteReader(behavior));
        }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    static class TSql
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Compiled;
        static readonly Regex Dbo = new Regex(@"\[dbo\]\.", I);
        static readonly Regex Insert = new Regex(@"^\s*INSERT\s+(?!INTO\b)", I | RegexOptions.Multiline);
        static readonly Regex Delete = new Regex(@"^\s*DELETE\s+(?!FROM\b)", I | RegexOptions.Multiline);
        static readonly Regex TrailingSelect = new Regex(@"\r?\n(?=SELECT\b)", I);   // "INSERT ...\nSELECT ..." has no ';'
        static readonly Regex IdentityInsert = new Regex(@"SET\s+IDENTITY_INSERT\s+\S+\s+(ON|OFF)\s*;?", I);
        static readonly Regex DbtsLong = new Regex(@"CAST\s*\(\s*@@DBTS\s+AS\s+BIGINT\s*\)", I);
        static readonly Regex Identity = new Regex(@"\bINT(EGER)?\s+IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?\s+(NOT\s+NULL\s+)?PRIMARY\s+KEY", I);
        static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+\[?(\w+)\]?", I);
        static readonly Regex RowVersionCol = new Regex(@"[\[(,\s]\[?(\w+)\]?\s+(rowversion|timestamp)\b", I);
        static readonly Regex DropConstraint = new Regex(@"^\s*ALTER\s+TABLE\s+\S+\s+DROP\s+CONSTRAINT\s+\S+\s*;?\s*$", I);
        static readonly Regex AddConstraint = new Regex(@"^\s*ALTER\s+TABLE\s+\[?(\w+)\]?\s+ADD\s+CONSTRAINT\s+\S+\s+FOREIGN\s+KEY\b", I);
        static readonly Regex AlterIdentity = new Regex(@"^\s*ALTER\s+TABLE\s+\[?(\w+)\]?\s+ALTER\s+COLUMN\s+\S+\s+IDENTITY\s*\(\s*(\d+)\s*,\s*\d+\s*\)", I);
        static readonly Regex InformationSchema = new Regex(@"INFORMATION_SCHEMA\.(REFERENTIAL_CONSTRAINTS|KEY_COLUMN_USAGE)\b", I);
        // SQLite keeps no constraint names: a foreign key is named FK_<table>_<n>, a primary key PK_<table>.
        const string ForeignKeys = "FROM sqlite_master m, pragma_foreign_key_list(m.name) f WHERE m.type = 'table'";
        static readonly Dictionary<string, string> SchemaViews = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["REFERENTIAL_CONSTRAINTS"] = "(SELECT 'FK_' || m.name || '_' || f.id AS CONSTRAINT_NAME, m.name AS CONSTRAINT_TABLE_NAME, "
                + "f.\"table\" AS UNIQUE_CONSTRAINT_TABLE_NAME, 'PK_' || f.\"table\" AS UNIQUE_CONSTRAINT_NAME " + ForeignKeys + " GROUP BY m.name, f.id)",
            ["KEY_COLUMN_USAGE"] = "(SELECT 'FK_' || m.name || '_' || f.id AS CONSTRAINT_NAME, m.name AS TABLE_NAME, f.\"from\" AS COLUMN_NAME " + ForeignKeys
                + " UNION ALL SELECT 'PK_' || m.name, m.name, p.name FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.pk > 0)",
        };

        // ALTER TABLE statements of SaveChangesSupport. Between DROP and ADD CONSTRAINT the foreign keys are deferred
        // to the end of the transaction; ADD CONSTRAINT refuses, as SQL Server does, rows that break the table's keys.
        static string AlterTable(string s, SqliteConnection cn)
        {
            if (DropConstraint.IsMatch(s)) return "PRAGMA defer_foreign_keys = ON";
            var add = AddConstraint.Match(s);
            if (add.Success)
            {
                if (Convert.ToInt64(Scalar(cn, $"SELECT COUNT(*) FROM pragma_foreign_key_check('{add.Groups[1].Value}')")) > 0)
                    throw new SqliteException(19, "FOREIGN KEY constraint failed: " + s);
                return "";
            }
            var identity = AlterIdentity.Match(s);
            // Only the seed is kept, as the next value: a seed of 100 sets seq to 99, so the next
            // id is 100. The increment is ignored. When no AUTOINCREMENT table exists yet, the
            // statement becomes empty and does nothing.
            if (identity.Success)   // next identity value: sqlite_sequence of an AUTOINCREMENT table
                return Convert.ToInt64(Scalar(cn, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'sqlite_sequence'")) == 0 ? ""
                    : $"UPDATE sqlite_sequence SET seq = {identity.Groups[2].Value} - 1 WHERE name = '{identity.Groups[1].Value}'";
            return s;
        }

        static object Scalar(SqliteConnection cn, string sql)
        {
            using (var c = cn.CreateCommand()) { c.CommandText = sql; return c.ExecuteScalar(); }
        }

        public static string Rewrite(string sql, SqliteConnection cn)
        {
            var s = Dbo.Replace(sql, "");
            s = IdentityInsert.Replace(s, "");
            if (Regex.IsMatch(s, @"^\s*ALTER\s+TABLE\b", I)) return AlterTable(s, cn);
            s = InformationSchema.Replace(s, m => SchemaViews[m.Groups[1].Value]);
            s = s.Replace("@@ROWCOUNT", "changes()").Replace("scope_identity()", "last_insert_rowid()");
            if (Regex.IsMatch(s, @"^\s*(INSERT|UPDATE|DELETE)\b", I)) s = TrailingSelect.Replace(s, ";\n");
            s = Insert.Replace(s, m => m.Value + "INTO ");
            s = TopToLimit(s);
            s = Delete.Replace(s, m => m.Value + "FROM ");
            if (s.IndexOf("@@DBTS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                long dbts;
                dbts = Convert.ToInt64(Scalar(cn, "SELECT Value FROM __RowVersion"));
                s = DbtsLong.Replace(s, dbts.ToString());
                s = Regex.Replace(s, "@@DBTS", "X'" + BitConverter.ToString(ToRowVersion(dbts)).Replace("-", "") + "'", I);
            }
            var ct = CreateTable.Match(s);
            if (ct.Success)
            {
                s = Identity.Replace(s, "INTEGER PRIMARY KEY AUTOINCREMENT");
                var rv = RowVersionCol.Match(s);
                if (rv.Success)
                {
                    string t = ct.Groups[1].Value, col = rv.Groups[1].Value;
                    string body = $" BEGIN UPDATE __RowVersion SET Value = Value + 1; UPDATE [{t}] SET [{col}] = (SELECT Value FROM __RowVersion) WHERE rowid = NEW.rowid; END;";
                    s = s.TrimEnd().TrimEnd(';') + ";\n"
                      + $"CREATE TRIGGER [{t}_rv_ins] AFTER INSERT ON [{t}]" + body + "\n"
                      + $"CREATE TRIGGER [{t}_rv_upd] AFTER UPDATE ON [{t}] WHEN NEW.[{col}] IS OLD.[{col}]" + body;
                }
            }
            return s;
        }

        // "SELECT TOP (n) ..." -> "SELECT ... LIMIT n", LIMIT placed at the end of that SELECT's parenthesis level.
        static readonly Regex Top = new Regex(@"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(([^)]+)\)", I);
        static string TopToLimit(string s)
        {
            for (var m = Top.Match(s); m.Success; m = Top.Match(s))
            {
                int depth = 0, end = m.Index + m.Length; bool quoted = false;
                for (; end < s.Length; end++)
                {
                    char c = s[end];
                    if (c == '\'') quoted = !quoted;
                    else if (!quoted && c == '(') depth++;
                    else if (!quoted && c == ')' && --depth < 0) break;
                }
                s = s.Substring(0, end).TrimEnd() + " LIMIT " + m.Groups[2].Value + s.Substring(end);
                s = s.Substring(0, m.Index) + "SELECT " + m.Groups[1].Value + s.Substring(m.Index + m.Length);
            }
            return s;
        }

        public static long FromRowVersion(byte[] b) { long v = 0; foreach (var x in b) v = (v << 8) | x; return v; }
        public static byte[] ToRowVersion(long v) { var b = BitConverter.GetBytes(v); if (BitConverter.IsLittleEndian) Array.Reverse(b); return b; }
    }

    // Converts INTEGER values of columns declared "rowversion"/"timestamp" back to SQL Server's byte[8] (big-endian).
    public sealed class CeReader : DbDataReader
    {
        readonly SqliteDataReader r;
        public CeReader(SqliteDataReader reader) { r = reader; }
        bool IsRv(int i) { var t = r.GetDataTypeName(i); return string.Equals(t, "rowversion", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "timestamp", StringComparison.OrdinalIgnoreCase); }
        public override object GetValue(int i) { var v = r.GetValue(i); return v is long l && IsRv(i) ? TSql.ToRowVersion(l) : v; }
        public override Type GetFieldType(int i) => IsRv(i) ? typeof(byte[]) : r.GetFieldType(i);
        public override int GetValues(object[] values) { int n = Math.Min(values.Length, FieldCount); for (int i = 0; i < n; i++) values[i] = GetValue(i); return n; }
        public override long GetBytes(int i, long off, byte[] buf, int bufOff, int len)
        {
            if (!IsRv(i)) return r.GetBytes(i, off, buf, bufOff, len);
            var b = (byte[])GetValue(i); if (buf == null) return b.Length;
            int n = (int)Math.Max(0, Math.Min(len, b.Length - off)); Array.Copy(b, off, buf, bufOff, n); return n;
        }
        public override object this[int i] => GetValue(i);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => r.Depth;
        public override int FieldCount => r.FieldCount;
        public override bool HasRows => r.HasRows;
        public override bool IsClosed => r.IsClosed;
        public override int RecordsAffected => r.RecordsAffected;
        public override bool GetBoolean(int i) => r.GetBoolean(i);
        public override byte GetByte(int i) => r.GetByte(i);
        public override char GetChar(int i) => r.GetChar(i);
        public override long GetChars(int i, long off, char[] buf, int bufOff, int len) => r.GetChars(i, off, buf, bufOff, len);
        public override string GetDataTypeName(int i) => r.GetDataTypeName(i);
        public override DateTime GetDateTime(int i) => r.GetDateTime(i);
        public override decimal GetDecimal(int i) => r.GetDecimal(i);
        public override double GetDouble(int i) => r.GetDouble(i);
        public override float GetFloat(int i) => r.GetFloat(i);
        public override Guid GetGuid(int i) => r.GetGuid(i);
        public override short GetInt16(int i) => r.GetInt16(i);
        public override int GetInt32(int i) => r.GetInt32(i);
        public override long GetInt64(int i) => r.GetInt64(i);
        public override string GetName(int i) => r.GetName(i);
        public override int GetOrdinal(string name) => r.GetOrdinal(name);
        public override string GetString(int i) => r.GetString(i);
        public override bool IsDBNull(int i) => r.IsDBNull(i);
        public override bool NextResult() => r.NextResult();
        public override bool Read() => r.Read();
        public override void Close() => r.Close();
        public override DataTable GetSchemaTable() => r.GetSchemaTable();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        protected override void Dispose(bool disposing) { if (disposing) r.Dispose(); base.Dispose(disposing); }
    }
}
