// Part of the stand-in for the SDK helper's database endpoints (see DbServerStub.cs): one SQLite
// database that carries out the JSON queries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.Stubs.Db
{
    internal class SqlDatabase : IDisposable
    {
        /// <summary>
        /// ResultCode of a read: the rows are all there, or more follow (LDError values).
        /// </summary>
        private const int Done = 0;
        private const int MoreData = 1;

        private readonly SqliteConnection _conn;
        private readonly int _pageSize;
        private readonly object _lock = new object();

        public SqlDatabase(string path, string schema, int pageSize)
        {
            bool isNew = !File.Exists(path);
            _pageSize = pageSize;
            _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            _conn.Open();
            // The SDK writes string values in double quotes (ForeignId="..."), which SQLite reads as
            // strings only with this setting on; this build of SQLite has it off by default.
            SQLitePCL.raw.sqlite3_db_config(_conn.Handle, SQLitePCL.raw.SQLITE_DBCONFIG_DQS_DML, 1, out int _);
            if (isNew && !string.IsNullOrEmpty(schema))
            {
                using (var cmd = _conn.CreateCommand())
                {
                    cmd.CommandText = schema;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static string ReadSchema(string name)
        {
            using (var stream = typeof(SqlDatabase).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Carries out one query; a fault of the query or of the database is answered as DBError.
        /// </summary>
        public JObject Run(JObject request)
        {
            lock (_lock)
            {
                return RunOne(request);
            }
        }

        /// <summary>
        /// Carries out every item in one transaction. Each item gets its own result; a failed item
        /// leaves the others in place, and its error is also reported as the reply's DBError.
        /// </summary>
        public JObject RunBulk(JObject request)
        {
            lock (_lock)
            {
                var reply = new JObject();
                if (!(request["items"] is JArray items))
                {
                    reply["DBError"] = "a bulk body needs items";
                    return reply;
                }

                var results = new JArray();
                using (var transaction = _conn.BeginTransaction())
                {
                    foreach (JToken item in items)
                    {
                        JObject result = item is JObject query ? RunOne(query) : new JObject { ["DBError"] = "an item is not an object" };
                        if (result.TryGetValue("DBError", out JToken error))
                        {
                            reply["DBError"] = error;
                        }
                        results.Add(result);
                    }
                    transaction.Commit();
                }
                reply["DbResults"] = results;
                return reply;
            }
        }

        private JObject RunOne(JObject request)
        {
            try
            {
                string qid = (string)request["qid"];
                if (string.IsNullOrEmpty(qid) || qid.Length < 2)
                {
                    throw new InvalidOperationException($"bad qid '{qid}'");
                }
                string table = TableName(qid.Substring(1));
                string where = (string)request["where"];
                var args = request["args"] as JObject;

                switch (qid[0])
                {
                    case 'r': return Read(qid.Substring(1), table, where, (string)request["limit"]);
                    case 'c': return Create(table, Values(table, args));
                    case 'u': return Update(table, where, Values(table, args));
                    case 'd': return Delete(table, where, args == null ? new List<KeyValuePair<string, object>>() : Values(table, args));
                    default: throw new InvalidOperationException($"unknown operation in qid '{qid}'");
                }
            }
            catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException)
            {
                return new JObject { ["DBError"] = ex.Message };
            }
        }

        /// <summary>
        /// The rows after the limit clause, at most one page; ResultCode 1 when more rows follow.
        /// </summary>
        private JObject Read(string requested, string table, string where, string limit)
        {
            string inner = $"SELECT * FROM \"{table}\"" + (string.IsNullOrEmpty(where) ? "" : $" WHERE ({where})")
                         + " ORDER BY rowid" + (string.IsNullOrEmpty(limit) ? "" : " LIMIT " + limit);
            var rows = new JArray();
            using (var cmd = Command($"SELECT * FROM ({inner}) LIMIT @take"))
            {
                cmd.Parameters.AddWithValue("@take", _pageSize + 1);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new JObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : JToken.FromObject(reader.GetValue(i));
                        }
                        rows.Add(row);
                    }
                }
            }

            int code = Done;
            if (rows.Count > _pageSize)
            {
                rows.RemoveAt(rows.Count - 1);
                code = MoreData;
            }
            return new JObject { ["ResultCode"] = code, ["Results"] = new JObject { [requested] = rows } };
        }

        /// <summary>
        /// Writes the row under its key: a new row, or the row with the same key rewritten (a sync
        /// may send a row that the other side already holds).
        /// </summary>
        private JObject Create(string table, List<KeyValuePair<string, object>> values)
        {
            if (values.Count == 0)
            {
                throw new InvalidOperationException("create needs args");
            }
            List<string> key = KeyColumns(table);
            string columns = string.Join(",", values.Select(v => $"\"{v.Key}\""));
            string parameters = string.Join(",", values.Select((v, i) => $"@p{i}"));
            string sql = $"INSERT INTO \"{table}\" ({columns}) VALUES ({parameters})";
            if (key.Count > 0)
            {
                var set = values.Select(v => v.Key).Where(c => !key.Contains(c)).DefaultIfEmpty(key[0]);
                sql += $" ON CONFLICT({string.Join(",", key.Select(k => $"\"{k}\""))}) DO UPDATE SET "
                     + string.Join(",", set.Select(c => $"\"{c}\"=excluded.\"{c}\""));
            }
            using (var cmd = Command(sql + " RETURNING rowid"))
            {
                AddValues(cmd, "@p", values);
                return new JObject { ["Success"] = true, ["newId"] = JToken.FromObject(cmd.ExecuteScalar()) };
            }
        }

        /// <summary>
        /// Sets the args on the rows of the where clause, or with no where clause on the row whose
        /// key the args hold.
        /// </summary>
        private JObject Update(string table, string where, List<KeyValuePair<string, object>> values)
        {
            var (condition, keyValues) = Condition(table, where, values);
            var set = values.Where(v => !keyValues.Contains(v)).ToList();
            if (set.Count == 0)
            {
                throw new InvalidOperationException("update needs args to set");
            }
            string assignments = string.Join(",", set.Select((v, i) => $"\"{v.Key}\"=@p{i}"));
            using (var cmd = Command($"UPDATE \"{table}\" SET {assignments} WHERE {condition}"))
            {
                AddValues(cmd, "@p", set);
                AddValues(cmd, "@k", keyValues);
                return new JObject { ["Success"] = true, ["affected"] = cmd.ExecuteNonQuery() };
            }
        }

        private JObject Delete(string table, string where, List<KeyValuePair<string, object>> values)
        {
            var (condition, keyValues) = Condition(table, where, values);
            using (var cmd = Command($"DELETE FROM \"{table}\" WHERE {condition}"))
            {
                AddValues(cmd, "@k", keyValues);
                return new JObject { ["Success"] = true, ["affected"] = cmd.ExecuteNonQuery() };
            }
        }

        /// <summary>
        /// The given where clause, else a match on the table's key taken from the args.
        /// </summary>
        private (string, List<KeyValuePair<string, object>>) Condition(string table, string where, List<KeyValuePair<string, object>> values)
        {
            if (!string.IsNullOrEmpty(where))
            {
                return ($"({where})", new List<KeyValuePair<string, object>>());
            }
            List<string> key = KeyColumns(table);
            var keyValues = key.Select(k => values.FirstOrDefault(v => v.Key == k)).Where(v => v.Key != null).ToList();
            if (key.Count == 0 || keyValues.Count != key.Count)
            {
                throw new InvalidOperationException($"no where clause and no key of {table} in the args");
            }
            return (string.Join(" AND ", keyValues.Select((v, i) => $"\"{v.Key}\"=@k{i}")), keyValues);
        }

        private SqliteCommand Command(string sql)
        {
            var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        private static void AddValues(SqliteCommand cmd, string prefix, List<KeyValuePair<string, object>> values)
        {
            for (int i = 0; i < values.Count; i++)
            {
                cmd.Parameters.AddWithValue(prefix + i, values[i].Value ?? DBNull.Value);
            }
        }

        /// <summary>
        /// The table's own name for a requested one; unknown names are refused.
        /// </summary>
        private string TableName(string requested)
        {
            using (var cmd = Command("SELECT name FROM sqlite_master WHERE type='table' AND name=@name COLLATE NOCASE"))
            {
                cmd.Parameters.AddWithValue("@name", requested);
                return cmd.ExecuteScalar() as string ?? throw new InvalidOperationException($"no such table: {requested}");
            }
        }

        private List<(string Name, int Pk)> Columns(string table)
        {
            var columns = new List<(string, int)>();
            using (var cmd = Command("SELECT name, pk FROM pragma_table_info(@table)"))
            {
                cmd.Parameters.AddWithValue("@table", table);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add((reader.GetString(0), reader.GetInt32(1)));
                    }
                }
            }
            return columns;
        }

        private List<string> KeyColumns(string table)
        {
            return Columns(table).Where(c => c.Pk > 0).OrderBy(c => c.Pk).Select(c => c.Name).ToList();
        }

        /// <summary>
        /// The args as column values, each column checked against the table.
        /// </summary>
        private List<KeyValuePair<string, object>> Values(string table, JObject args)
        {
            var columns = Columns(table);
            var values = new List<KeyValuePair<string, object>>();
            foreach (var arg in args ?? new JObject())
            {
                var column = columns.FirstOrDefault(c => string.Equals(c.Name, arg.Key, StringComparison.OrdinalIgnoreCase));
                if (column.Name == null)
                {
                    throw new InvalidOperationException($"table {table} has no column named {arg.Key}");
                }
                object value = arg.Value is JValue v ? v.Value : arg.Value?.ToString(Formatting.None);
                values.Add(new KeyValuePair<string, object>(column.Name, value));
            }
            return values;
        }

        public void Dispose()
        {
            _conn.Dispose();
        }
    }
}
