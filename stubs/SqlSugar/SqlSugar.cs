// Stand-in for the SqlSugar ORM, which no registry here serves: only the members FlowVision calls.
// Each call becomes parameterised SQL run on SQLite through Microsoft.Data.Sqlite.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar
{
    /// <summary>
    /// Names the table of a model class; without it the class name is the table name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable : Attribute
    {
        public SugarTable(string tableName)
        {
            TableName = tableName;
        }
        public string TableName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        /// <summary>
        /// The property is not a column: it is neither read nor written.
        /// </summary>
        public bool IsIgnore { get; set; }
    }

    public class SqlSugarClient
    {
        private readonly string connectionString;

        public SqlSugarClient(string connectionString)
        {
            this.connectionString = connectionString;
            Ado = new AdoProvider(this);
        }

        public AdoProvider Ado { get; }

        public SugarQueryable<T> Queryable<T>() where T : new()
        {
            string columns = string.Join(",", Sql.Columns(typeof(T)).Select(c => Sql.Quote(c.Name)));
            return new SugarQueryable<T>(this, "SELECT " + columns + " FROM " + Sql.Table(typeof(T)), r => Sql.Read<T>(r, 0), new List<SqliteParameter>());
        }

        /// <summary>
        /// An inner join; the names of the join's parameters are the tables' aliases in the SQL.
        /// </summary>
        public SugarJoinQueryable<T1, T2> Queryable<T1, T2>(Expression<Func<T1, T2, bool>> join) where T1 : new() where T2 : new()
        {
            return new SugarJoinQueryable<T1, T2>(this, join);
        }

        public SugarInsertable<T> Insertable<T>(T entity)
        {
            return new SugarInsertable<T>(this, entity);
        }

        public SugarDeleteable<T> Deleteable<T>(T entity)
        {
            return new SugarDeleteable<T>(this, entity);
        }

        public SugarUpdateable<T> Updateable<T>()
        {
            return new SugarUpdateable<T>(this);
        }

        /// <summary>
        /// Every column but the key takes the entity's value.
        /// </summary>
        public SugarUpdateable<T> Updateable<T>(T entity)
        {
            return new SugarUpdateable<T>(this, entity);
        }

        /// <summary>
        /// One connection a command, so the threads that share the client never share a connection.
        /// </summary>
        internal TResult Run<TResult>(string sql, List<SqliteParameter> parameters, Func<SqliteCommand, TResult> run)
        {
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.AddRange(parameters);
                    return run(command);
                }
            }
        }
    }

    public class AdoProvider
    {
        private readonly SqlSugarClient db;

        internal AdoProvider(SqlSugarClient db)
        {
            this.db = db;
        }

        /// <summary>
        /// Runs the SQL, each property of parameters standing for @name, and returns the rows of
        /// its first result.
        /// </summary>
        public DataTable GetDataTable(string sql, object parameters = null)
        {
            var list = new List<SqliteParameter>();
            if (parameters != null)
            {
                list.AddRange(parameters.GetType().GetProperties().Select(p => new SqliteParameter("@" + p.Name, p.GetValue(parameters) ?? DBNull.Value)));
            }
            return db.Run(sql, list, command =>
            {
                var table = new DataTable();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            });
        }
    }

    public class SugarQueryable<T>
    {
        private readonly SqlSugarClient db;
        private readonly string select;
        private readonly Func<SqliteDataReader, T> read;
        private readonly List<SqliteParameter> parameters;
        private readonly List<string> conditions = new List<string>();
        private string orderBy;

        internal SugarQueryable(SqlSugarClient db, string select, Func<SqliteDataReader, T> read, List<SqliteParameter> parameters)
        {
            this.db = db;
            this.select = select;
            this.read = read;
            this.parameters = parameters;
        }

        public SugarQueryable<T> Where(Expression<Func<T, bool>> where)
        {
            conditions.Add(Sql.Condition(where.Body, parameters, false));
            return this;
        }

        /// <summary>
        /// The rows are read as before and handed to the selector.
        /// </summary>
        public SugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
        {
            Func<T, TResult> select = selector.Compile();
            return new SugarQueryable<TResult>(db, Text(), r => select(read(r)), parameters);
        }

        /// <summary>
        /// SQL as it stands after ORDER BY.
        /// </summary>
        public SugarQueryable<T> OrderBy(string orderBy)
        {
            this.orderBy = orderBy;
            return this;
        }

        public List<T> ToList()
        {
            string sql = Text() + (orderBy == null ? "" : " ORDER BY " + orderBy);
            return db.Run(sql, parameters, command =>
            {
                var list = new List<T>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(read(reader));
                    }
                }
                return list;
            });
        }

        /// <summary>
        /// The first row, or the default (null) when there is none.
        /// </summary>
        public T First()
        {
            return ToList().FirstOrDefault();
        }

        private string Text()
        {
            return conditions.Count == 0 ? select : select + " WHERE " + string.Join(" AND ", conditions);
        }
    }

    public class SugarJoinQueryable<T1, T2> where T1 : new() where T2 : new()
    {
        private readonly SqlSugarClient db;
        private readonly Expression<Func<T1, T2, bool>> join;

        internal SugarJoinQueryable(SqlSugarClient db, Expression<Func<T1, T2, bool>> join)
        {
            this.db = db;
            this.join = join;
        }

        public SugarQueryable<TResult> Select<TResult>(Expression<Func<T1, T2, TResult>> selector)
        {
            string alias1 = join.Parameters[0].Name, alias2 = join.Parameters[1].Name;
            List<PropertyInfo> columns1 = Sql.Columns(typeof(T1));
            var columns = columns1.Select(c => alias1 + "." + Sql.Quote(c.Name)).Concat(Sql.Columns(typeof(T2)).Select(c => alias2 + "." + Sql.Quote(c.Name)));
            var parameters = new List<SqliteParameter>();
            string sql = "SELECT " + string.Join(",", columns) + " FROM " + Sql.Table(typeof(T1)) + " " + alias1
                + " JOIN " + Sql.Table(typeof(T2)) + " " + alias2 + " ON " + Sql.Condition(join.Body, parameters, true);
            Func<T1, T2, TResult> select = selector.Compile();
            return new SugarQueryable<TResult>(db, sql, r => select(Sql.Read<T1>(r, 0), Sql.Read<T2>(r, columns1.Count)), parameters);
        }
    }

    public class SugarInsertable<T>
    {
        private readonly SqlSugarClient db;
        private readonly T entity;

        internal SugarInsertable(SqlSugarClient db, T entity)
        {
            this.db = db;
            this.entity = entity;
        }

        /// <summary>
        /// Inserts every column but an identity, which the database numbers.
        /// </summary>
        public int ExecuteCommand()
        {
            List<PropertyInfo> columns = Sql.Columns(typeof(T)).Where(c => !Sql.Attribute(c).IsIdentity).ToList();
            List<SqliteParameter> parameters = columns.Select((c, i) => new SqliteParameter("@p" + i, c.GetValue(entity) ?? DBNull.Value)).ToList();
            string sql = "INSERT INTO " + Sql.Table(typeof(T)) + " (" + string.Join(",", columns.Select(c => Sql.Quote(c.Name)))
                + ") VALUES (" + string.Join(",", parameters.Select(p => p.ParameterName)) + ")";
            return db.Run(sql, parameters, command => command.ExecuteNonQuery());
        }
    }

    public class SugarDeleteable<T>
    {
        private readonly SqlSugarClient db;
        private readonly T entity;

        internal SugarDeleteable(SqlSugarClient db, T entity)
        {
            this.db = db;
            this.entity = entity;
        }

        /// <summary>
        /// Deletes the row whose primary key is the entity's.
        /// </summary>
        public int ExecuteCommand()
        {
            PropertyInfo key = Sql.Columns(typeof(T)).First(c => Sql.Attribute(c).IsPrimaryKey);
            var parameters = new List<SqliteParameter> { new SqliteParameter("@p0", key.GetValue(entity)) };
            return db.Run("DELETE FROM " + Sql.Table(typeof(T)) + " WHERE " + Sql.Quote(key.Name) + " = @p0", parameters, command => command.ExecuteNonQuery());
        }
    }

    public class SugarUpdateable<T>
    {
        private readonly SqlSugarClient db;
        private readonly List<SqliteParameter> parameters = new List<SqliteParameter>();
        private string set;
        private string where;

        internal SugarUpdateable(SqlSugarClient db)
        {
            this.db = db;
        }

        internal SugarUpdateable(SqlSugarClient db, T entity) : this(db)
        {
            var columns = Sql.Columns(typeof(T)).Where(c => !Sql.Attribute(c).IsPrimaryKey && !Sql.Attribute(c).IsIdentity);
            set = string.Join(",", columns.Select(c => Sql.Quote(c.Name) + " = " + Sql.Parameter(c.GetValue(entity), parameters)));
        }

        /// <summary>
        /// Sets the columns that the member initializer names, e.g. it => new Device() { rate = rate }.
        /// </summary>
        public SugarUpdateable<T> SetColumns(Expression<Func<T, T>> columns)
        {
            var bindings = ((MemberInitExpression)columns.Body).Bindings.Cast<MemberAssignment>();
            set = string.Join(",", bindings.Select(b => Sql.Quote(b.Member.Name) + " = " + Sql.Condition(b.Expression, parameters, false)));
            return this;
        }

        public SugarUpdateable<T> Where(Expression<Func<T, bool>> where)
        {
            this.where = Sql.Condition(where.Body, parameters, false);
            return this;
        }

        public int ExecuteCommand()
        {
            return db.Run("UPDATE " + Sql.Table(typeof(T)) + " SET " + set + " WHERE " + where, parameters, command => command.ExecuteNonQuery());
        }
    }

    /// <summary>
    /// Mapping of model classes to tables and of expressions to SQL.
    /// </summary>
    internal static class Sql
    {
        private static readonly SugarColumn None = new SugarColumn();

        public static string Quote(string name)
        {
            return "\"" + name + "\"";
        }

        public static string Table(Type type)
        {
            return Quote(type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name);
        }

        public static SugarColumn Attribute(PropertyInfo property)
        {
            return property.GetCustomAttribute<SugarColumn>() ?? None;
        }

        /// <summary>
        /// The public properties that are columns, in declaration order.
        /// </summary>
        public static List<PropertyInfo> Columns(Type type)
        {
            return type.GetProperties().Where(p => !Attribute(p).IsIgnore).ToList();
        }

        /// <summary>
        /// Fills a new T from the reader's columns, starting at offset, in the order of Columns.
        /// </summary>
        public static T Read<T>(SqliteDataReader reader, int offset) where T : new()
        {
            var item = new T();
            List<PropertyInfo> columns = Columns(typeof(T));
            for (int i = 0; i < columns.Count; i++)
            {
                object value = reader.GetValue(offset + i);
                if (!(value is DBNull))
                {
                    Type type = Nullable.GetUnderlyingType(columns[i].PropertyType) ?? columns[i].PropertyType;
                    columns[i].SetValue(item, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                }
            }
            return item;
        }

        public static string Parameter(object value, List<SqliteParameter> parameters)
        {
            string name = "@p" + parameters.Count;
            parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
            return name;
        }

        /// <summary>
        /// == and &amp;&amp; become SQL; a member of a lambda parameter is its column (behind the
        /// parameter's name as alias when alias is set); anything else is evaluated to a parameter.
        /// </summary>
        public static string Condition(Expression expression, List<SqliteParameter> parameters, bool alias)
        {
            switch (expression)
            {
                case BinaryExpression b when b.NodeType == ExpressionType.AndAlso:
                    return "(" + Condition(b.Left, parameters, alias) + " AND " + Condition(b.Right, parameters, alias) + ")";
                case BinaryExpression b when b.NodeType == ExpressionType.Equal:
                    return Condition(b.Left, parameters, alias) + " = " + Condition(b.Right, parameters, alias);
                case MemberExpression m when m.Expression is ParameterExpression p:
                    return (alias ? p.Name + "." : "") + Quote(m.Member.Name);
                case UnaryExpression u when u.NodeType == ExpressionType.Convert && u.Operand is MemberExpression m && m.Expression is ParameterExpression:
                    return Condition(u.Operand, parameters, alias);
                default:
                    return Parameter(Expression.Lambda(expression).Compile().DynamicInvoke(), parameters);
            }
        }
    }
}
