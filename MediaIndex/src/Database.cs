/*
 * Abstract base around one SQLite connection: a subclass names the file through Path, and the
 * connection opens under the user folder. A new file is first filled by running the matching
 * schema script. Callers set the Sql property and then call GetTable, GetData, Execute or GetList,
 * which bind positional values to the ? marks. Sql is one shared property, so setting it and
 * running it must happen together. BeginTrans and Commit wrap a transaction, ReadOnly limits later
 * statements to reads, and Dispose closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace MediaIndex
{
    /// <summary>
    /// user フォルダの SQLite データベース。ファイルが新しいときは schema/(ファイル名).sql でテーブルを作る
    /// </summary>
    public abstract class Database : IDisposable
    {
        SQLiteConnection con;
        SQLiteTransaction trans;

        protected abstract string Path { get; }

        public string Sql { get; set; }

        /// <summary>
        /// This constructor leaves con null, and Dispose then does nothing.
        /// </summary>
        public Database()
        {
        }

        public Database(bool open)
        {
            if (open)
            {
                Open();
            }
        }

        void Open()
        {
            var file = Util.GetUserPath(Path);
            // Existence is checked before opening, because opening creates an empty file. A new
            // file gets its tables from schema/<Path>.sql under the base folder; for Ldb that is
            // schema/log.db.sql.
            bool create = !File.Exists(file);
            // A 60-second busy timeout and WAL journal mode let readers and a writer use the file
            // at the same time.
            con = new SQLiteConnection("Data Source=" + file + ";Default Timeout=60;Journal Mode=Wal");
            con.Open();
            if (create)
            {
                Sql = File.ReadAllText(Util.GetBasePath(System.IO.Path.Combine("schema", Path + ".sql")));
                // Runs the whole script with no values, and Sql is left holding the schema text
                // afterwards.
                Execute();
            }
        }

        // Sql の ? に values を順に渡す
        SQLiteCommand CreateCommand(object[] values)
        {
            var cmd = new SQLiteCommand(Sql, con);
            foreach (var v in values)
            {
                // The parameters have no names, so they bind by order: the first value goes to the
                // first ?, the second value to the second ?.
                cmd.Parameters.Add(new SQLiteParameter { Value = v });
            }
            return cmd;
        }

        public DbTable GetTable(params object[] values)
        {
            // The reader is wrapped in a DbTable, which the caller must dispose.
            return new DbTable(CreateCommand(values).ExecuteReader());
        }

        //最初の行の最初の値。行がなければ null
        public object GetData()
        {
            // No values are bound here, so any ? in Sql has nothing to take.
            using (var cmd = CreateCommand(new object[0]))
            {
                return cmd.ExecuteScalar();
            }
        }

        public int Execute(params object[] values)
        {
            using (var cmd = CreateCommand(values))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        //すべての行を値の配列で
        public List<object[]> GetList()
        {
            var list = new List<object[]>();
            // GetTable is also called with no values here, so Sql must not rely on ? marks.
            using (var t = GetTable())
            {
                while (t.Read())
                {
                    var row = new object[t.FieldCount];
                    t.GetValues(row);
                    list.Add(row);
                }
            }
            return list;
        }

        public int GetNextId(string table)
        {
            // The table name is pasted into the text rather than bound. ifnull gives 1 for an
            // empty table, and a max id of 41 gives 42. SQLite returns the integer as a long,
            // which is why the value is cast twice.
            Sql = "select ifnull(max(id), 0) + 1 from " + table;
            return (int)(long)GetData();
        }

        //これからの Sql では読み取り (select) のほかをさせない
        public void ReadOnly()
        {
            // Each call adds another handler to the connection. Any action other than select,
            // read, function call or recursive query is denied, so a later insert, update or
            // delete fails.
            con.Authorize += (sender, e) =>
            {
                if (e.ActionCode != SQLiteAuthorizerActionCode.Select && e.ActionCode != SQLiteAuthorizerActionCode.Read &&
                    e.ActionCode != SQLiteAuthorizerActionCode.Function && e.ActionCode != SQLiteAuthorizerActionCode.Recursive)
                {
                    e.ReturnCode = SQLiteAuthorizerReturnCode.Deny;
                }
            };
        }

        public void BeginTrans()
        {
            trans = con.BeginTransaction();
        }

        public void Commit()
        {
            // Needs an earlier BeginTrans. trans is cleared afterwards, so the next transaction
            // must begin anew.
            trans.Commit();
            trans = null;
        }

        public void Dispose()
        {
            if (con != null)
            {
                con.Dispose();
            }
        }

        public static string SqlEncode(string s)
        {
            // Doubles single quotes for text pasted inside a '...' literal, so O'Neil becomes
            // O''Neil.
            return s.Replace("'", "''");
        }

        //like の ESCAPE を使わないので、' だけを変換する
        public static string SqlLikeEncode(string s)
        {
            return SqlEncode(s);
        }
    }
}
