// Stand-in of the host platform (not the real host): dynamic objects and the SQL layer. Statements
// run on PostgreSQL through Npgsql after a translation of the platform's dialect.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Npgsql;
using NpgsqlTypes;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    /// <summary>
    /// The type of a bill, an entity row or a query row: its table, key column, parent column,
    /// fields ("Property" or "Property=COLUMN"), references (property to form id; the id is in
    /// "Property_Id") and nested entities.
    /// </summary>
    public class DynamicObjectType
    {
        public string Name { get; set; }

        public string Table { get; set; }

        public string Key { get; set; }

        public string Parent { get; set; }

        public List<string> Fields { get; set; } = new List<string>();

        public Dictionary<string, string> Refs { get; set; } = new Dictionary<string, string>();

        public List<DynamicObjectType> Entities { get; set; } = new List<DynamicObjectType>();

        internal IEnumerable<KeyValuePair<string, string>> Columns
        {
            get
            {
                return this.Fields.Select(f => f.Split('=')).Select(p => new KeyValuePair<string, string>(p[0], p[p.Length - 1]));
            }
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A property bag whose names match case-insensitively.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType dt)
        {
            this.DynamicObjectType = dt;
            if (dt.Key != null)
            {
                this.values["Id"] = 0L;
            }
            foreach (var column in dt.Columns)
            {
                this.values[column.Key] = null;
            }
            foreach (string reference in dt.Refs.Keys)
            {
                this.values[reference] = null;
            }
            foreach (DynamicObjectType entity in dt.Entities)
            {
                this.values[entity.Name] = new DynamicObjectCollection(entity);
            }
        }

        public DynamicObjectType DynamicObjectType { get; }

        public object this[string name]
        {
            get
            {
                if (!this.values.TryGetValue(name, out object value))
                {
                    throw new ArgumentException($"{this.DynamicObjectType.Name} has no property {name}");
                }
                return value;
            }
            set { this.values[name] = value; }
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType itemType)
        {
            this.DynamicCollectionItemPropertyType = itemType;
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; }
    }
}

namespace Kingdee.BOS.App.Data
{
    /// <summary>
    /// Keeps one database session for all statements of this thread until it is disposed; an
    /// inner scope joins the outer one. The operation runner also holds its transaction here.
    /// </summary>
    public class SessionScope : IDisposable
    {
        [ThreadStatic]
        private static SessionScope current;

        private readonly bool owner;

        private NpgsqlConnection connection;

        private NpgsqlTransaction transaction;

        public SessionScope()
        {
            this.owner = current == null;
            if (this.owner)
            {
                current = this;
            }
        }

        internal static bool InSession
        {
            get { return current != null; }
        }

        internal void Begin(Context ctx)
        {
            if (this.owner)
            {
                this.transaction = Connect(ctx).BeginTransaction();
            }
        }

        internal void Commit()
        {
            this.transaction?.Commit();
            this.transaction = null;
        }

        public void Dispose()
        {
            if (this.owner)
            {
                this.transaction?.Dispose();
                this.connection?.Dispose();
                current = null;
            }
        }

        internal static T Run<T>(Context ctx, string sql, IEnumerable<SqlParam> parameters, Func<NpgsqlCommand, T> action, bool keepOpen = false)
        {
            NpgsqlConnection conn = Connect(ctx);
            var cmd = new NpgsqlCommand(Translate(sql), conn, current?.transaction);
            foreach (SqlParam p in parameters ?? Enumerable.Empty<SqlParam>())
            {
                var np = new NpgsqlParameter { ParameterName = p.Name.TrimStart('@'), Value = p.Value ?? DBNull.Value };
                if (p.Value is IEnumerable list && !(p.Value is string))
                {
                    np.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Bigint;
                    np.Value = list.Cast<object>().Select(Convert.ToInt64).ToArray();
                }
                else if (p.DbType == KDDbType.Int64 && p.Value != null)
                {
                    np.Value = Convert.ToInt64(p.Value);
                }
                cmd.Parameters.Add(np);
            }
            try
            {
                return action(cmd);
            }
            finally
            {
                if (current == null && !keepOpen)
                {
                    conn.Dispose();
                }
            }
        }

        private static NpgsqlConnection Connect(Context ctx)
        {
            if (current?.connection != null)
            {
                return current.connection;
            }
            var conn = new NpgsqlConnection(ctx.ConnectionString);
            conn.Open();
            if (current != null)
            {
                current.connection = conn;
            }
            return conn;
        }

        /// <summary>
        /// The platform's dialect, and only these parts of it: table(fn_StrSplit(...)) becomes
        /// fn_StrSplit(...); in a MERGE's UPDATE SET list the target column loses its alias;
        /// SELECT TOP n becomes LIMIT n.
        /// </summary>
        internal static string Translate(string sql)
        {
            const RegexOptions ic = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"table\s*\(\s*(fn_StrSplit\s*\([^()]*\))\s*\)", "$1", ic);
            Match merge = Regex.Match(sql, @"MERGE\s+INTO\s+\w+\s+(?:AS\s+)?(\w+)", ic);
            Match set = Regex.Match(sql, @"UPDATE\s+SET\b", ic);
            if (merge.Success && set.Success)
            {
                string list = Regex.Replace(sql.Substring(set.Index), $@"\b{merge.Groups[1].Value}\.(\w+\s*=)", "$1", ic);
                sql = sql.Substring(0, set.Index) + list;
            }
            Match top = Regex.Match(sql, @"SELECT\s+TOP\s+(\d+)\s+", ic);
            if (top.Success)
            {
                sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT ").TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            }
            return sql;
        }

        internal static DynamicObjectCollection ReadRows(NpgsqlCommand cmd)
        {
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                var type = new DynamicObjectType { Name = "Row" };
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    type.Fields.Add(reader.GetName(i));
                }
                var rows = new DynamicObjectCollection(type);
                while (reader.Read())
                {
                    var row = new DynamicObject(type);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
                return rows;
            }
        }
    }

    public static class DBUtils
    {
        public static int Execute(Context ctx, string sql, params SqlParam[] parameters)
        {
            return SessionScope.Run(ctx, sql, parameters, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>The two unnamed arguments are not used by the stand-in.</summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object ignored1 = null, object ignored2 = null, CommandType commandType = CommandType.Text, params SqlParam[] parameters)
        {
            return SessionScope.Run(ctx, sql, parameters, SessionScope.ReadRows);
        }

        /// <summary>Outside a session the reader closes its connection when it is disposed.</summary>
        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters)
        {
            return SessionScope.Run<IDataReader>(ctx, sql, parameters, cmd => cmd.ExecuteReader(SessionScope.InSession ? CommandBehavior.Default : CommandBehavior.CloseConnection), true);
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] parameters)
        {
            object value = SessionScope.Run(ctx, sql, parameters, cmd => cmd.ExecuteScalar());
            return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static void DropSessionTemplateTable(Context ctx, string tableName)
        {
            Execute(ctx, $"DROP TABLE IF EXISTS {tableName}");
        }
    }
}
