// Stand-in for ServiceStack.OrmLite (old API): only the members this library calls. Lambdas are
// turned into SQL with parameters (or literals where only a SQL string is handed on) and run by
// Dapper over Microsoft.Data.Sqlite. SQL Server forms used by the given SQL (ISNULL, TOP(n), parameter
// names in any case) are made to run on SQLite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ServiceStack.OrmLite
{
    public static class Sql
    {
        public static bool In<T>(T value, IEnumerable<T> list) => list.Contains(value);
    }

    public class OrmLiteConnectionFactory
    {
        [ThreadStatic] private static OrmLiteConnection current;
        public string ConnectionString { get; }
        private readonly Action<IDbConnection> onFirstOpen;
        private bool opened;

        public OrmLiteConnectionFactory(string connectionString, Action<IDbConnection> onFirstOpen = null)
        {
            ConnectionString = connectionString;
            this.onFirstOpen = onFirstOpen;
        }

        /// <summary>Opens a connection; a nested open on the same thread shares the open one, and its transaction.</summary>
        public IDbConnection OpenDbConnection()
        {
            // Unlike OrmLite, which opens a new connection on each call, a nested open on this
            // thread returns the one already open and counts it; Dispose closes it only when the
            // count falls to zero.
            if (current != null && current.Users > 0) { current.Users++; return current; }
            var inner = new SqliteConnection(ConnectionString);
            inner.Open();
            inner.Execute("PRAGMA busy_timeout = 10000;");
            current = new OrmLiteConnection(inner) { Users = 1 };
            // The onFirstOpen callback, which OrmLite's factory lacks, runs once per factory, on
            // the first connection any thread opens.
            lock (this) { if (!opened) { opened = true; onFirstOpen?.Invoke(current); } }
            return current;
        }
    }

    public class OrmLiteConnection : IDbConnection
    {
        private readonly SqliteConnection inner;
        private SqliteTransaction transaction;
        internal int Users;
        public OrmLiteConnection(SqliteConnection inner) { this.inner = inner; }
        public string ConnectionString { get => inner.ConnectionString; set => inner.ConnectionString = value; }
        public int ConnectionTimeout => inner.ConnectionTimeout;
        public string Database => inner.Database;
        public ConnectionState State => inner.State;
        public IDbTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Serializable);
        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            transaction = inner.BeginTransaction(il);
            return transaction;
        }
        public void ChangeDatabase(string databaseName) => inner.ChangeDatabase(databaseName);
        public void Close() => inner.Close();
        public void Open() => inner.Open();
        public IDbCommand CreateCommand()
        {
            var cmd = inner.CreateCommand();
            if (transaction != null && transaction.Connection != null) cmd.Transaction = transaction;
            return cmd;
        }
        public void Dispose()
        {
            if (--Users > 0) return;
            inner.Dispose();
        }
    }

    public class SqlExpression<T>
    {
        private string select = "*", where, orderBy;
        internal readonly DynamicParameters Params = new DynamicParameters();

        public SqlExpression<T> Select<TKey>(Expression<Func<T, TKey>> fields)
        {
            var body = fields.Body is UnaryExpression u ? u.Operand : fields.Body;
            select = body is NewExpression n
                ? string.Join(", ", n.Arguments.Select(a => ((MemberExpression)a).Member.Name))
                : ((MemberExpression)body).Member.Name;
            return this;
        }

        public SqlExpression<T> Where(Expression<Func<T, bool>> predicate)
        {
            where = SqlTranslator.Literal(predicate.Body);
            return this;
        }

        public SqlExpression<T> OrderBy<TKey>(Expression<Func<T, TKey>> key)
        {
            var body = key.Body is UnaryExpression u ? u.Operand : key.Body;
            orderBy = ((MemberExpression)body).Member.Name;
            return this;
        }

        internal string WhereSql => where;

        /// <summary>
        /// Table and column names are the plain type and property names here; OrmLite attributes
        /// such as Alias and Ignore are not read, in this class or in the extensions below.
        /// </summary>
        public string ToSelectStatement() =>
            $"SELECT {select} FROM {typeof(T).Name}" + (where != null ? $" WHERE {where}" : "") + (orderBy != null ? $" ORDER BY {orderBy}" : "");
    }

    public class JoinSqlBuilder<TNew, TBase>
    {
        private string select = "*";
        private readonly List<string> joins = new List<string>();
        private readonly List<string> wheres = new List<string>();

        public JoinSqlBuilder<TNew, TBase> SelectAll<T>() { select = typeof(T).Name + ".*"; return this; }

        public JoinSqlBuilder<TNew, TBase> Join<TSource, TDest>(Expression<Func<TSource, object>> source, Expression<Func<TDest, object>> dest)
        {
            joins.Add($"INNER JOIN {typeof(TDest).Name} ON {typeof(TSource).Name}.{SqlTranslator.MemberName(source.Body)} = {typeof(TDest).Name}.{SqlTranslator.MemberName(dest.Body)}");
            return this;
        }

        public JoinSqlBuilder<TNew, TBase> Where<T>(Expression<Func<T, bool>> predicate) { wheres.Add(SqlTranslator.Literal(predicate.Body, typeof(T).Name)); return this; }

        public JoinSqlBuilder<TNew, TBase> And<T>(Expression<Func<T, bool>> predicate) => Where(predicate);

        public string ToSql() =>
            $"SELECT {select} FROM {typeof(TBase).Name} {string.Join(" ", joins)}" + (wheres.Any() ? " WHERE " + string.Join(" AND ", wheres) : "");
    }

    /// <summary>Turns the lambda shapes the library uses into SQL.</summary>
    internal class SqlTranslator
    {
        private readonly DynamicParameters parameters;
        private readonly string table;

        private SqlTranslator(DynamicParameters parameters, string table) { this.parameters = parameters; this.table = table; }

        public static string Parameterized(Expression e, DynamicParameters p) => new SqlTranslator(p, null).Visit(e);
        public static string Literal(Expression e, string table = null) => new SqlTranslator(null, table).Visit(e);

        public static string MemberName(Expression e) => ((MemberExpression)(e is UnaryExpression u ? u.Operand : e)).Member.Name;

        private string Visit(Expression e)
        {
            switch (e)
            {
                case BinaryExpression b when b.NodeType == ExpressionType.AndAlso || b.NodeType == ExpressionType.OrElse:
                    return $"({Visit(b.Left)} {(b.NodeType == ExpressionType.AndAlso ? "AND" : "OR")} {Visit(b.Right)})";
                case BinaryExpression b:
                    var left = Visit(b.Left);
                    var right = Visit(b.Right);
                    if (right == "NULL") return left + (b.NodeType == ExpressionType.Equal ? " IS NULL" : " IS NOT NULL");
                    return $"{left} {Operator(b.NodeType)} {right}";
                case UnaryExpression u when u.NodeType == ExpressionType.Convert:
                    return Visit(u.Operand);
                case UnaryExpression u when u.NodeType == ExpressionType.Not:
                    return $"NOT ({Visit(u.Operand)})";
                case MethodCallExpression m when m.Method.DeclaringType == typeof(Sql) && m.Method.Name == nameof(Sql.In):
                    var values = ((IEnumerable)Evaluate(m.Arguments[1])).Cast<object>().ToList();
                    return values.Any() ? $"{Visit(m.Arguments[0])} IN ({string.Join(", ", values.Select(Value))})" : "1 = 0";
                case MemberExpression me when IsColumn(me):
                    return (table != null ? table + "." : "") + me.Member.Name;
                // Method calls other than Sql.In, such as the string Contains or StartsWith that
                // OrmLite turns into LIKE, reach this case and are compiled as values, which
                // throws when they use the lambda's parameter.
                default:
                    return Value(Evaluate(e));
            }
        }

        private static bool IsColumn(MemberExpression me) => me.Expression is ParameterExpression;

        private static string Operator(ExpressionType t) => t switch
        {
            ExpressionType.Equal => "=",
            ExpressionType.NotEqual => "<>",
            ExpressionType.GreaterThan => ">",
            ExpressionType.GreaterThanOrEqual => ">=",
            ExpressionType.LessThan => "<",
            ExpressionType.LessThanOrEqual => "<=",
            _ => throw new NotSupportedException(t.ToString())
        };

        private static object Evaluate(Expression e) => Expression.Lambda(e).Compile().DynamicInvoke();

        private string Value(object v)
        {
            if (v == null) return "NULL";
            if (parameters != null)
            {
                var name = "@p" + parameters.ParameterNames.Count();
                parameters.Add(name, v);
                return name;
            }
            return v switch
            {
                bool b => b ? "1" : "0",
                DateTime d => "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF") + "'",
                string s => "'" + s.Replace("'", "''") + "'",
                Enum en => Convert.ToInt64(en).ToString(),
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => "'" + v.ToString().Replace("'", "''") + "'"
            };
        }
    }

    public static class OrmLiteExtensions
    {
        private static PropertyInfo[] Columns<T>() => typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToArray();

        private static (string sql, DynamicParameters p) Where<T>(Expression<Func<T, bool>> predicate)
        {
            var p = new DynamicParameters();
            var body = predicate.Body is MemberExpression m && m.Type == typeof(bool) ? Expression.Equal(m, Expression.Constant(true)) : predicate.Body;
            return (SqlTranslator.Parameterized(Fix(body), p), p);
        }

        // A bare bool column inside && / || becomes "column = 1".
        private static Expression Fix(Expression e)
        {
            if (e is BinaryExpression b && (b.NodeType == ExpressionType.AndAlso || b.NodeType == ExpressionType.OrElse))
                return Expression.MakeBinary(b.NodeType, Fix(b.Left), Fix(b.Right));
            if (e is MemberExpression m && m.Type == typeof(bool) && m.Expression is ParameterExpression)
                return Expression.Equal(m, Expression.Constant(true));
            return e;
        }

        // SQL Server matches parameter names whatever their case; SQLite needs the names as given.
        internal static string ToSqlite(string sql, object param = null)
        {
            if (param != null)
            {
                var names = param.GetType().GetProperties().Select(p => p.Name).ToList();
                sql = Regex.Replace(sql, @"@(\w+)", m => "@" + (names.FirstOrDefault(n => string.Equals(n, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) ?? m.Groups[1].Value));
            }

            // ISNULL is an operator keyword in SQLite, so the two-argument form becomes IFNULL.
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            var top = Regex.Match(sql, @"\bselect\s+TOP\s*\((\d+)\)", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "select") + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        public static List<T> SelectParam<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var (w, p) = Where(predicate);
            return SqlMapper.Query<T>(db, $"SELECT * FROM {typeof(T).Name} WHERE {w}", p).ToList();
        }

        public static List<T> Select<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) => db.SelectParam(predicate);

        public static T FirstOrDefault<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var (w, p) = Where(predicate);
            return SqlMapper.Query<T>(db, $"SELECT * FROM {typeof(T).Name} WHERE {w} LIMIT 1", p).FirstOrDefault();
        }

        public static long Count<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var (w, p) = Where(predicate);
            return db.ExecuteScalar<long>($"SELECT COUNT(*) FROM {typeof(T).Name} WHERE {w}", p);
        }

        /// <summary>
        /// The key is always a column named Id, where OrmLite uses the model's primary key.
        /// </summary>
        public static T GetById<T>(this IDbConnection db, object id) =>
            SqlMapper.Query<T>(db, $"SELECT * FROM {typeof(T).Name} WHERE Id = @id", new { id }).FirstOrDefault();

        public static T GetByIdParam<T>(this IDbConnection db, object id) => db.GetById<T>(id);

        public static int Delete<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var (w, p) = Where(predicate);
            return db.Execute($"DELETE FROM {typeof(T).Name} WHERE {w}", p);
        }

        public static int Delete<T>(this IDbConnection db, Func<SqlExpression<T>, SqlExpression<T>> build)
        {
            var exp = build(new SqlExpression<T>());
            return db.Execute($"DELETE FROM {typeof(T).Name} WHERE {exp.WhereSql}");
        }

        public static int DeleteById<T>(this IDbConnection db, object id) =>
            db.Execute($"DELETE FROM {typeof(T).Name} WHERE Id = @id", new { id });

        public static int DeleteByIds<T>(this IDbConnection db, IEnumerable ids) =>
            db.Execute($"DELETE FROM {typeof(T).Name} WHERE Id IN @ids", new { ids = ids.Cast<object>().ToList() });

        public static int DeleteAll<T>(this IDbConnection db, IEnumerable<T> rows) =>
            rows == null ? 0 : db.DeleteByIds<T>(rows.Select(r => typeof(T).GetProperty("Id").GetValue(r)).ToList());

        /// <summary>Inserts a row whose Id is 0 (and sets the new Id), else updates it, inserting when no row has that Id.</summary>
        public static void Save<T>(this IDbConnection db, T row, string updatedBy = null)
        {
            // The updatedBy argument, which fills an UpdatedBy property when both exist, has no
            // counterpart in OrmLite's Save.
            var cols = Columns<T>();
            var audit = cols.FirstOrDefault(c => c.Name == "UpdatedBy");
            if (audit != null && updatedBy != null) audit.SetValue(row, updatedBy);
            var idProp = cols.First(c => c.Name == "Id");
            var id = idProp.GetValue(row);
            var table = typeof(T).Name;
            var others = cols.Where(c => c != idProp).ToList();
            if (id is int i && i == 0)
            {
                db.Execute($"INSERT INTO {table} ({string.Join(", ", others.Select(c => c.Name))}) VALUES ({string.Join(", ", others.Select(c => "@" + c.Name))})", row);
                idProp.SetValue(row, (int)db.ExecuteScalar<long>("SELECT last_insert_rowid()"));
                return;
            }
            if (db.Execute($"UPDATE {table} SET {string.Join(", ", others.Select(c => c.Name + " = @" + c.Name))} WHERE Id = @Id", row) == 0)
                db.Execute($"INSERT INTO {table} ({string.Join(", ", cols.Select(c => c.Name))}) VALUES ({string.Join(", ", cols.Select(c => "@" + c.Name))})", row);
        }

        public static void SaveAll<T>(this IDbConnection db, IEnumerable<T> rows, string updatedBy = null)
        {
            foreach (var row in rows) db.Save(row, updatedBy);
        }

        public static SqlExpression<T> CreateExpression<T>(this IDbConnection db) => new SqlExpression<T>();

        public static List<T> SqlList<T>(this IDbConnection db, string sql, object param = null) =>
            SqlMapper.Query<T>(db, ToSqlite(sql, param), param).ToList();

        public static IEnumerable<T> Query<T>(this IDbConnection db, string sql, object param = null) =>
            SqlMapper.Query<T>(db, ToSqlite(sql, param), param);
    }
}
