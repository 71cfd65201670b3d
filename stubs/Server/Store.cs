// Stand-in for the company server's database: one SQLite file with the tables the app's SQL and
// reports name. Statements from the app run as sent; this file's own SQL takes parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SQLite;
using SQLitePCL;

namespace Server
{
    public sealed class Store : IDisposable
    {
        readonly SQLiteConnection _db;
        readonly object _locker = new object();

        /// <summary>How the app writes each date column; every date is answered as yyyy-MM-dd.</summary>
        static readonly Dictionary<string, string> DateFormats = new Dictionary<string, string>
        {
            ["schdte"] = "yyyy-MM-dd",
            ["arrdate"] = "yyyy-MM-dd",
            ["shpdte"] = "yy/MM/dd",
            ["dteshp"] = "dd/MM/yy",
        };

        /// <summary>Time columns, answered as HH:mm:ss.</summary>
        static readonly string[] TimeColumns = { "arrtime", "loaderstart", "loaderend" };

        public Store(string file)
        {
            _db = new SQLiteConnection(file);
            _db.Execute("CREATE TABLE IF NOT EXISTS truckm (trkno TEXT, name TEXT DEFAULT '', bay TEXT DEFAULT '', " +
                "schdte DATE DEFAULT '', shpdte DATE DEFAULT '', arrdate DATE DEFAULT '', arrtime TIME DEFAULT '', " +
                "trk_co TEXT DEFAULT '', instructions TEXT DEFAULT '', driver TEXT DEFAULT '', loader TEXT DEFAULT '', " +
                "loaderstart TIME DEFAULT '', loaderend TIME DEFAULT '', loadnotes TEXT DEFAULT '')");
            _db.Execute("CREATE TABLE IF NOT EXISTS orders (trkno TEXT, orderno TEXT, trkdrop TEXT DEFAULT '', " +
                "dropname TEXT DEFAULT '', loadorder INTEGER DEFAULT 0, cusnme TEXT DEFAULT '', shipvia TEXT DEFAULT '', " +
                "pullno TEXT DEFAULT '', dteshp DATE DEFAULT '')");
            _db.Execute("CREATE TABLE IF NOT EXISTS ordtl1 (orderno TEXT, linenumber INTEGER, product TEXT DEFAULT '', " +
                "wantproduct TEXT DEFAULT '', curqty REAL DEFAULT 0, shpqty REAL DEFAULT 0, pltno TEXT DEFAULT '', " +
                "pltnme TEXT DEFAULT '', proddesc TEXT DEFAULT '', notes TEXT DEFAULT '', internalnotes TEXT DEFAULT '', " +
                "sortfield TEXT DEFAULT '', dteshp DATE DEFAULT '')");
            _db.Execute("CREATE TABLE IF NOT EXISTS seqkeys (name TEXT PRIMARY KEY, value INTEGER)");
        }

        public void Dispose()
        {
            _db.Dispose();
        }

        class Rows
        {
            public string[] Names;
            public string[] Types;
            public List<string[]> Values = new List<string[]>();
        }

        /// <summary>
        /// Runs one statement. Null for a statement without result columns; the error text of
        /// SQLite is thrown for a failing one.
        /// </summary>
        Rows run(string sql)
        {
            sqlite3 db = _db.Handle;
            if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt stmt) != raw.SQLITE_OK)
                throw new InvalidOperationException(raw.sqlite3_errmsg(db).utf8_to_string());
            using (stmt)
            {
                // The first step prepares the statement again if another connection changed the
                // schema, so the columns are read after it.
                int rc = raw.sqlite3_step(stmt);
                int count = raw.sqlite3_column_count(stmt);
                Rows rows = null;
                if (count > 0)
                {
                    rows = new Rows
                    {
                        Names = Enumerable.Range(0, count).Select(i => raw.sqlite3_column_name(stmt, i).utf8_to_string()).ToArray(),
                        Types = Enumerable.Range(0, count).Select(i => raw.sqlite3_column_decltype(stmt, i).utf8_to_string() ?? "").ToArray()
                    };
                }
                for (; rc == raw.SQLITE_ROW; rc = raw.sqlite3_step(stmt))
                {
                    rows.Values.Add(Enumerable.Range(0, count)
                        .Select(i => answerValue(rows.Names[i], raw.sqlite3_column_text(stmt, i).utf8_to_string()))
                        .ToArray());
                }
                if (rc != raw.SQLITE_DONE)
                    throw new InvalidOperationException(raw.sqlite3_errmsg(db).utf8_to_string());
                return rows;
            }
        }

        /// <summary>
        /// A stored date or time read in the format the app writes it and given in one that
        /// reads the same in every culture; empty where it is not set or can't be read.
        /// </summary>
        static string answerValue(string column, string text)
        {
            text ??= "";
            if (DateFormats.TryGetValue(column, out string format))
            {
                if (DateTime.TryParseExact(text, new[] { format, "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss" },
                        CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date))
                    return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return "";
            }
            if (TimeColumns.Contains(column))
            {
                if (DateTime.TryParseExact(text, new[] { "HH:mm:ss", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time) ||
                    DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out time))
                    return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                return "";
            }
            return text;
        }

        static byte attribute(string type)
        {
            switch (type.ToUpperInvariant())
            {
                case "BOOL": return 2;
                case "INT":
                case "INTEGER": return 3;
                case "REAL": return 5;
                case "DATE": return 7;
                case "TIME": return 8;
                default: return 0;
            }
        }

        public Answer RunSql(string sql)
        {
            lock (_locker)
            {
                Rows rows = run(sql);
                var answer = new Answer().Char((char)1);
                if (rows == null)
                    return answer.Char((char)2).Int(raw.sqlite3_changes(_db.Handle)).Int((int)raw.sqlite3_last_insert_rowid(_db.Handle));

                answer.Char((char)1).Short((short)rows.Names.Length).Int(rows.Values.Count);
                foreach (string _ in rows.Names)
                    answer.Short(255);
                foreach (string type in rows.Types)
                    answer.Byte(attribute(type));
                foreach (string name in rows.Names)
                    answer.String(name);
                foreach (string[] row in rows.Values)
                    foreach (string value in row)
                        answer.String(value);
                return answer;
            }
        }

        /// <summary>
        /// mob_gettrucks: the trucks, their drops and the order lines, as report text.
        /// </summary>
        public string TrucksReport()
        {
            var tables = new[]
            {
                ("trucks", "SELECT * FROM truckm"),
                ("drops", "SELECT * FROM orders"),
                ("orderitems", "SELECT (SELECT o.trkno FROM orders o WHERE o.orderno = l.orderno LIMIT 1) AS trkno, l.* FROM ordtl1 l"),
            };
            var header = new StringBuilder();
            var data = new StringBuilder();
            lock (_locker)
            {
                try
                {
                    foreach (var (table, sql) in tables)
                    {
                        Rows rows = run(sql);
                        header.Append(table);
                        for (int i = 0; i < rows.Names.Length; i++)
                        {
                            header.Append('^').Append(rows.Names[i]);
                            string type = reportType(rows.Types[i]);
                            if (type != null)
                                header.Append('<').Append(type).Append('>');
                        }
                        header.Append('\n');
                        foreach (string[] row in rows.Values)
                        {
                            data.Append(table).Append('^');
                            foreach (string value in row)
                                data.Append(value.Replace('^', ' ').Replace('\n', ' ')).Append('^');
                            data.Append('\n');
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    return "ERROR: mob_gettrucks: " + ex.Message + "\n";
                }
            }
            return header.Append('\n').Append(data).ToString();
        }

        static string reportType(string type)
        {
            switch (attribute(type))
            {
                case 2: return "BOOL";
                case 3: return "INT";
                case 5: return "REAL";
                case 7: return "DATE";
                case 8: return "TIME";
                default: return null;
            }
        }

        /// <summary>The next key for that name, from 1, kept in the database.</summary>
        public string NextKey(string name)
        {
            lock (_locker)
            {
                _db.Execute("INSERT INTO seqkeys (name, value) VALUES (?, 1) ON CONFLICT(name) DO UPDATE SET value = value + 1", name);
                return _db.ExecuteScalar<long>("SELECT value FROM seqkeys WHERE name = ?", name).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
