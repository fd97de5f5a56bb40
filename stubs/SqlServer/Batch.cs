// SQL Server stand-in: runs a T-SQL batch. ScriptDom parses it; the stand-in runs the control flow
// (variables, if, while, try/catch, cursors, exec, use, kill, backup, restore) and hands each plain
// statement and expression, after a few token rewrites, to PostgreSQL.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

partial class Session
{
    Dictionary<string, object> vars;
    readonly Dictionary<string, int> sizes = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> restoring = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, SelectStatement> cursors = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Queue<object[]>> open = new(StringComparer.OrdinalIgnoreCase);

    void Batch(string sql, Dictionary<string, object> values)
    {
        vars = values;
        sizes.Clear();
        Run(sql);
        Done(0, 0);
    }

    void Run(string sql)
    {
        var script = new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        // A batch that ScriptDom rejects goes to PostgreSQL as it is, where SQL Server would
        // refuse it with a syntax error.
        if (errors.Count > 0) { Query(sql, null, true); return; }
        foreach (var batch in ((TSqlScript)script).Batches)
            foreach (var statement in batch.Statements) Exec(statement);
    }

    void Exec(TSqlStatement statement)
    {
        switch (statement)
        {
            case DeclareVariableStatement d:
                foreach (var v in d.Declarations)
                {
                    if (v.DataType is ParameterizedDataTypeReference { Parameters: [IntegerLiteral n] }) sizes[Name(v.VariableName.Value)] = int.Parse(n.Value);
                    // Only a declared length is applied here; a value keeps the type PostgreSQL
                    // gave it, where SQL Server would convert it to the variable's declared type.
                    Set(v.VariableName.Value, v.Value == null ? null : Eval(v.Value));
                }
                break;
            case SetVariableStatement set: Set(set.Variable.Name, Eval(set.Expression)); break;
            case IfStatement i:
                if (Cond(i.Predicate)) Exec(i.ThenStatement);
                else if (i.ElseStatement != null) Exec(i.ElseStatement);
                break;
            case WhileStatement loop: while (Cond(loop.Predicate)) Exec(loop.Statement); break;
            case BeginEndBlockStatement block: foreach (var x in block.StatementList.Statements) Exec(x); break;
            case TryCatchStatement t:
                try { foreach (var x in t.TryStatements.Statements) Exec(x); }
                catch (Exception e) when (e is NpgsqlException or Failure)
                {
                    vars["error_message"] = e is PostgresException p ? p.MessageText : e.Message;
                    foreach (var x in t.CatchStatements.Statements) Exec(x);
                }
                break;
            case DeclareCursorStatement c: cursors[c.Name.Value] = c.CursorDefinition.Select; break;
            case OpenCursorStatement c:
                var (sql, db) = Sql(cursors[c.Cursor.Name.Value]);
                using (var other = db == null ? null : Server.Open(db, user, pass))
                using (var r = Command(sql, other).ExecuteReader())
                {
                    var rows = new Queue<object[]>();
                    while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Enqueue(row); }
                    open[c.Cursor.Name.Value] = rows;
                }
                break;
            // Every FETCH takes the next queued row, whatever orientation it names, unlike SQL
            // Server, which honours FIRST, PRIOR, ABSOLUTE and the rest on a scroll cursor.
            case FetchCursorStatement f:
                var q = open[f.Cursor.Name.Value];
                vars["fetch_status"] = q.Count > 0 ? 0 : -1;
                if (q.Count > 0)
                {
                    var row = q.Dequeue();
                    for (int i = 0; i < f.IntoVariables.Count; i++) Set(f.IntoVariables[i].Name, row[i]);
                }
                break;
            case CloseCursorStatement c: open.Remove(c.Cursor.Name.Value); break;
            case DeallocateCursorStatement c: cursors.Remove(c.Cursor.Name.Value); break;
            // The string runs as a nested batch on the same variables, so it sees and changes the
            // caller's variables, whereas SQL Server gives dynamic SQL a scope of its own in which
            // they cannot be seen.
            case ExecuteStatement e when e.ExecuteSpecification.ExecutableEntity is ExecutableStringList list:
                Run(string.Concat(list.Strings.Select(x => x is StringLiteral s ? s.Value : Convert.ToString(vars[Name(((VariableReference)x).Name)]))));
                break;
            case ExecuteStatement e when e.ExecuteSpecification.ExecutableEntity is ExecutableProcedureReference p:
                // a catalog procedure is called, a catalog function is selected from
                string name = p.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
                string args = string.Join(", ", p.Parameters.Select(a => Sql(a.ParameterValue).sql));
                bool procedure = Command("select count(*) from pg_proc where proname = lower(@proc_name) and prokind = 'p'", null, ("proc_name", name)).ExecuteScalar() is not 0L;
                Query(procedure ? $"call sys.{name}({args})" : $"select * from sys.{name}({args})", null, !procedure);
                break;
            case UseStatement u: Reopen(u.DatabaseName.Value); break;
            // KILL ends a PostgreSQL backend, so the number it takes is a PostgreSQL process id,
            // not a SQL Server session id.
            case KillStatement k: Query("select pg_terminate_backend(" + Sql(k.Parameter).sql + ")", null, false); break;
            case SetIdentityInsertStatement: break; // identity columns are generated by default: nothing to switch
            case DbccStatement d when d.Command == DbccCommand.CheckIdent:
                Query($"call sys.dbcc_checkident({Sql(d.Literals[0].Value).sql}, {Sql(d.Literals[2].Value).sql})", null, false);
                break;
            case BackupStatement b: Backup(b); break;
            case RestoreStatement r: Restore(r); break;
            // Every statement not matched above, including PRINT, RAISERROR, RETURN, BREAK and
            // CONTINUE, is sent to PostgreSQL as text, so it fails or acts there instead of doing
            // what SQL Server does with it.
            default:
                var plain = Sql(statement);
                Query(plain.sql, plain.db, true);
                break;
        }
    }

    static string Name(string variable) => variable.TrimStart('@');

    // a variable declared varchar(n) or nvarchar(n) keeps the first n characters of what is put in it
    void Set(string variable, object value) =>
        vars[Name(variable)] = value is string s && sizes.TryGetValue(Name(variable), out int n) && s.Length > n ? s[..n] : value;

    object Eval(ScalarExpression e) => Scalar("select ", e, "");

    // ScriptDom leaves the word exists out of an exists predicate's tokens
    bool Cond(BooleanExpression e) => Scalar("select case when " + (e is ExistsPredicate ? "exists" : ""), e, " then 1 else 0 end") is 1;

    object Scalar(string before, TSqlFragment e, string after)
    {
        var (sql, db) = Sql(e);
        sql = before + sql + after;
        using var other = db == null ? null : Server.Open(db, user, pass);
        var v = Command(sql, other).ExecuteScalar();
        return v is DBNull ? null : v;
    }

    // the batch's variables go as parameters; strings untyped, so that PostgreSQL infers their type where they stand
    NpgsqlCommand Command(string sql, NpgsqlConnection other, params (string, object)[] values)
    {
        var cmd = new NpgsqlCommand(sql, other ?? pg);
        foreach (var (name, value) in values.Length > 0 ? values : vars.Select(v => (v.Key, v.Value)))
            cmd.Parameters.Add(value is string or null ? new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value ?? DBNull.Value } : new NpgsqlParameter(name, value));
        return cmd;
    }

    void Query(string sql, string db, bool results)
    {
        using var other = db == null ? null : Server.Open(db, user, pass);
        using var cmd = Command(sql, other);
        if (!results) { cmd.ExecuteNonQuery(); return; }
        using var r = cmd.ExecuteReader();
        Results(r);
    }

    static string Ident(string n) => Regex.IsMatch(n, "^[A-Za-z_][A-Za-z0-9_]*$") ? n : "\"" + n.Replace("\"", "\"\"") + "\"";

    // the fragment's text with the rewrites, and the other database that it names, if any
    (string sql, string db) Sql(TSqlFragment f)
    {
        var rw = new Rewrites();
        f.Accept(rw);
        var sb = new StringBuilder();
        for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++)
        {
            var t = f.ScriptTokenStream[i];
            sb.Append(rw.Edit.TryGetValue(i, out var e) ? e : t.TokenType switch
            {
                TSqlTokenType.QuotedIdentifier => Ident(t.Text[1..^1]),
                TSqlTokenType.Variable => "@" + Name(t.Text),
                TSqlTokenType.UnicodeStringLiteral => t.Text[1..],
                _ => t.Text,
            });
            if (rw.After.TryGetValue(i, out var a)) sb.Append(a);
        }
        return (sb.ToString(), rw.Db == null || rw.Db.Equals(pg.Database, StringComparison.OrdinalIgnoreCase) ? null : rw.Db);
    }

    class Rewrites : TSqlFragmentVisitor
    {
        public readonly Dictionary<int, string> Edit = new(), After = new();
        public string Db;

        void Drop(int from, int to) { for (int i = from; i <= to; i++) Edit[i] = ""; }

        // db.dbo.x and db..x: x, run on db; db.sys.x: sys.x, run on db
        public override void Visit(SchemaObjectName n)
        {
            if (n.DatabaseIdentifier == null) return;
            Db = n.DatabaseIdentifier.Value;
            bool keep = n.SchemaIdentifier?.Value is string schema && schema != "" && !schema.Equals("dbo", StringComparison.OrdinalIgnoreCase);
            Drop(n.DatabaseIdentifier.FirstTokenIndex, (keep ? n.SchemaIdentifier : n.BaseIdentifier).FirstTokenIndex - 1);
        }

        // name = expr in a select list: expr as name
        public override void Visit(SelectScalarExpression s)
        {
            if (s.ColumnName == null || s.ColumnName.StartOffset > s.Expression.StartOffset) return;
            Drop(s.ColumnName.FirstTokenIndex, s.Expression.FirstTokenIndex - 1);
            After[s.Expression.LastTokenIndex] = " as " + Ident(s.ColumnName.Value);
        }

        public override void Visit(FunctionCall c)
        {
            if (c.FunctionName.Value.Equals("datediff", StringComparison.OrdinalIgnoreCase))
                Edit[c.Parameters[0].FirstTokenIndex] = "'" + c.Parameters[0].ScriptTokenStream[c.Parameters[0].FirstTokenIndex].Text + "'";
            if (c.FunctionName.Value.Equals("error_message", StringComparison.OrdinalIgnoreCase))
            {
                Drop(c.FirstTokenIndex, c.LastTokenIndex);
                Edit[c.FirstTokenIndex] = "@error_message";
            }
        }
    }

    string Value(IdentifierOrValueExpression x) => x.Identifier?.Value ?? Convert.ToString(Eval(x.ValueExpression));

    // every kind of backup is a whole pg_dump of the database, recorded in msdb's history
    void Backup(BackupStatement b)
    {
        string db = Value(b.DatabaseName), file = Convert.ToString(Eval(b.Devices[0].PhysicalDevice));
        var name = b.Options.FirstOrDefault(x => x.OptionKind == BackupOptionKind.Name)?.Value;
        string type = b is BackupTransactionLogStatement ? "L" : b.Options.Any(x => x.OptionKind == BackupOptionKind.Differential) ? "I" : "D";
        var start = DateTime.Now;
        Tool("pg_dump", "-Fc", "-f", file, "-d", db);
        using var msdb = Server.Open("msdb", user, pass);
        Command(@"with m as (insert into backupmediafamily (physical_device_name) values (@file) returning media_set_id)
            insert into backupset (database_name, user_name, server_name, machine_name, backup_size, name, backup_start_date, backup_finish_date, type, position, media_set_id)
            select @db, @user, @host, @host, @size, @name, @start, @finish, @type, 1, media_set_id from m", msdb,
            ("file", file), ("db", db), ("user", user), ("host", Environment.MachineName), ("size", new FileInfo(file).Length),
            ("name", name == null ? null : Convert.ToString(Eval(name))), ("start", start), ("finish", DateTime.Now), ("type", type)).ExecuteNonQuery();
    }

    // the database is dropped and made anew from the dump; a log or differential backup goes only onto
    // a database that the restore before it left restoring (norecovery)
    void Restore(RestoreStatement r)
    {
        string db = Value(r.DatabaseName), file = Convert.ToString(Eval(r.Devices[0].PhysicalDevice));
        using (var msdb = Server.Open("msdb", user, pass))
            if ((r.Kind == RestoreStatementKind.TransactionLog || Command("select type from backupset join backupmediafamily using (media_set_id) where physical_device_name = @file order by backup_set_id desc limit 1",
                msdb, ("file", file)).ExecuteScalar() is "I") && !restoring.Contains(db))
                throw new Failure("The log or differential backup cannot be restored because no files are ready to rollforward.");
        Query($"drop database if exists {Ident(db)} with (force)", null, false);
        Query($"create database {Ident(db)} template template0", null, false);
        Tool("pg_restore", "-d", db, file);
        lock (restoring)
            if (r.Options.Any(x => x.OptionKind == RestoreOptionKind.NoRecovery)) restoring.Add(db);
            else restoring.Remove(db);
    }

    void Tool(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "-h", "127.0.0.1", "-U", user }.Concat(args)) start.ArgumentList.Add(a);
        start.Environment["PGPASSWORD"] = pass;
        using var p = Process.Start(start);
        string error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Failure(error.Trim());
    }
}
