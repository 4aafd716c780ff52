// Stand-in of the host platform (not the real host): loading and writing bills by their metadata,
// and the service helpers that read host tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Npgsql;
using NpgsqlTypes;

namespace Kingdee.BOS.ServiceHelper
{
    /// <summary>Reads and writes a bill's header row, entity rows (nested too) and references.</summary>
    internal static class DataStore
    {
        private static SqlParam Ids(long[] ids)
        {
            return new SqlParam("@ids", KDDbType.Int64Array, ids);
        }

        private static long[] Keys(Context ctx, string sql, SqlParam param)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, parameters: param).Select(r => Convert.ToInt64(r["FKEY"])).ToArray();
        }

        internal static List<DynamicObject> Load(Context ctx, DynamicObjectType type, string column, long[] ids)
        {
            var list = new List<DynamicObject>();
            foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx, $"SELECT * FROM {type.Table} WHERE {column} = ANY(@ids) ORDER BY {type.Key}", parameters: Ids(ids)))
            {
                var obj = new DynamicObject(type);
                obj["Id"] = row[type.Key];
                foreach (var field in type.Columns)
                {
                    obj[field.Key] = row[field.Value];
                }
                foreach (DynamicObjectType entity in type.Entities)
                {
                    ((DynamicObjectCollection)obj[entity.Name]).AddRange(Load(ctx, entity, entity.Parent, new[] { Convert.ToInt64(obj["Id"]) }));
                }
                list.Add(obj);
            }
            return list;
        }

        /// <summary>The bills with these keys, their entity rows and their references.</summary>
        internal static List<DynamicObject> LoadBills(Context ctx, DynamicObjectType type, long[] ids)
        {
            List<DynamicObject> bills = Load(ctx, type, type.Key, ids);
            LoadReferences(ctx, bills);
            return bills;
        }

        internal static void LoadReferences(Context ctx, IEnumerable<DynamicObject> objects)
        {
            foreach (DynamicObject obj in objects)
            {
                foreach (KeyValuePair<string, string> reference in obj.DynamicObjectType.Refs)
                {
                    long id = Convert.ToInt64(obj[reference.Key + "_Id"]);
                    DynamicObjectType type = MetadataStore.Load(reference.Value).BusinessInfo.GetDynamicObjectType();
                    obj[reference.Key] = id == 0 ? null : LoadBills(ctx, type, new[] { id }).FirstOrDefault();
                }
                foreach (DynamicObjectType entity in obj.DynamicObjectType.Entities)
                {
                    LoadReferences(ctx, (DynamicObjectCollection)obj[entity.Name]);
                }
            }
        }

        /// <summary>Inserts or updates each bill; a new bill gets a key from the sequence and the given status.</summary>
        internal static void Save(Context ctx, DynamicObjectType type, DynamicObject[] bills, string newStatus)
        {
            foreach (DynamicObject bill in bills)
            {
                SaveRow(ctx, type, bill, null, newStatus);
            }
        }

        private static void SaveRow(Context ctx, DynamicObjectType type, DynamicObject row, object parentId, string newStatus)
        {
            long id = Convert.ToInt64(row["Id"]);
            bool exists = id != 0 && Keys(ctx, $"SELECT {type.Key} AS FKEY FROM {type.Table} WHERE {type.Key} = ANY(@ids)", Ids(new[] { id })).Length > 0;
            if (id == 0)
            {
                row["Id"] = id = DBUtils.ExecuteScalar(ctx, "SELECT nextval('seq_bill_key')", 0L);
            }
            if (!exists && newStatus != null)
            {
                row["DOCUMENTSTATUS"] = newStatus;
            }
            var values = type.Columns.Where(c => exists || row[c.Key] != null).Select(c => new KeyValuePair<string, object>(c.Value, row[c.Key])).ToList();
            if (!exists)
            {
                values.Add(new KeyValuePair<string, object>(type.Key, id));
                if (type.Parent != null)
                {
                    values.Add(new KeyValuePair<string, object>(type.Parent, parentId));
                }
            }
            string sql = exists
                ? $"UPDATE {type.Table} SET {string.Join(",", values.Select((v, i) => $"{v.Key}=@p{i}"))} WHERE {type.Key} = ANY(@ids)"
                : $"INSERT INTO {type.Table} ({string.Join(",", values.Select(v => v.Key))}) VALUES ({string.Join(",", values.Select((v, i) => $"@p{i}"))})";
            if (values.Count > 0)
            {
                SessionScope.Run(ctx, sql, new[] { Ids(new[] { id }) }, cmd =>
                {
                    cmd.Parameters.AddRange(values.Select((v, i) => new NpgsqlParameter($"p{i}", NpgsqlDbType.Unknown) { Value = Text(v.Value) }).ToArray());
                    return cmd.ExecuteNonQuery();
                });
            }
            foreach (DynamicObjectType entity in type.Entities)
            {
                var rows = (DynamicObjectCollection)row[entity.Name];
                long[] kept = rows.Select(r => Convert.ToInt64(r["Id"])).ToArray();
                long[] stored = Keys(ctx, $"SELECT {entity.Key} AS FKEY FROM {entity.Table} WHERE {entity.Parent} = ANY(@ids)", Ids(new[] { id }));
                Delete(ctx, entity, stored.Except(kept).ToArray());
                foreach (DynamicObject child in rows)
                {
                    SaveRow(ctx, entity, child, id, null);
                }
            }
        }

        private static object Text(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is DateTime time)
            {
                return time.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
            }
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        /// <summary>Deletes the rows with these keys and, first, their entity rows.</summary>
        internal static void Delete(Context ctx, DynamicObjectType type, long[] keys)
        {
            foreach (DynamicObjectType entity in type.Entities)
            {
                Delete(ctx, entity, Keys(ctx, $"SELECT {entity.Key} AS FKEY FROM {entity.Table} WHERE {entity.Parent} = ANY(@ids)", Ids(keys)));
            }
            DBUtils.Execute(ctx, $"DELETE FROM {type.Table} WHERE {type.Key} = ANY(@ids)", Ids(keys));
        }

        internal static void SetStatus(Context ctx, DynamicObjectType type, DynamicObject[] bills, string status)
        {
            long[] keys = bills.Select(b => Convert.ToInt64(b["Id"])).ToArray();
            SessionScope.Run(ctx, $"UPDATE {type.Table} SET FDOCUMENTSTATUS=@status WHERE {type.Key} = ANY(@ids)", new[] { Ids(keys) }, cmd =>
            {
                cmd.Parameters.AddWithValue("status", status);
                return cmd.ExecuteNonQuery();
            });
            foreach (DynamicObject bill in bills)
            {
                bill["DOCUMENTSTATUS"] = status;
            }
        }
    }

    public static class BusinessDataServiceHelper
    {
        /// <summary>The bill with this key (a string key is converted), or null when there is none.</summary>
        public static DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
        {
            return DataStore.LoadBills(ctx, type, new[] { Convert.ToInt64(pk) }).FirstOrDefault();
        }

        /// <summary>The bills with these keys, in key order; keys not found are left out.</summary>
        public static DynamicObject[] Load(Context ctx, object[] pks, DynamicObjectType type)
        {
            return DataStore.LoadBills(ctx, type, pks.Select(Convert.ToInt64).ToArray()).ToArray();
        }
    }

    public static class DBServiceHelper
    {
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object ignored1 = null, object ignored2 = null, System.Data.CommandType commandType = System.Data.CommandType.Text, params SqlParam[] parameters)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, ignored1, ignored2, commandType, parameters);
        }

        /// <summary>Fills each reference property from its "_Id" value, in entity rows too.</summary>
        public static void LoadReferenceObject(Context ctx, DynamicObject[] dataEntities, DynamicObjectType type, bool atOnce)
        {
            DataStore.LoadReferences(ctx, dataEntities);
        }
    }

    public static class SystemParameterServiceHelper
    {
        /// <summary>The parameter's value for every organisation asked, null where it is not set.</summary>
        public static Dictionary<long, object> GetParamter(Context ctx, List<long> orgIds, long acctBookId, string formId, string key)
        {
            var values = orgIds.Distinct().ToDictionary(id => id, id => (object)null);
            string sql = "SELECT FORGID, FVALUE FROM T_BAS_ORGPARAMETER WHERE FORGID = ANY(@ids) AND FACCTBOOKID=@book AND FFORMID=@form AND FKEY=@key";
            SessionScope.Run(ctx, sql, new[] { new SqlParam("@ids", KDDbType.Int64Array, orgIds), new SqlParam("@book", KDDbType.Int64, acctBookId) }, cmd =>
            {
                cmd.Parameters.AddWithValue("form", formId);
                cmd.Parameters.AddWithValue("key", key);
                foreach (DynamicObject row in SessionScope.ReadRows(cmd))
                {
                    values[Convert.ToInt64(row["FORGID"])] = row["FVALUE"];
                }
                return values;
            });
            return values;
        }
    }
}
