/*
 * One media table row plus static helpers. Create reads a row by path or by id through an Mdb and
 * returns null when nothing matches. The other helpers change a row's scan data or tags directly
 * in the table.
 */
using System;
using System.IO;

namespace MediaIndex
{
    /// <summary>
    /// media テーブルの1行
    /// </summary>
    public class Media
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public DateTime WriteTime { get; set; }
        public string Desc { get; set; }
        public int Length { get; set; }

        public Media(DbTable t)
        {
            Id = t.GetInt("id");
            Path = t.GetStr("path");
            Name = t.GetStr("name");
            Type = t.GetStr("type");
            // writetime is stored as DateTime ticks.
            WriteTime = new DateTime(t.GetLong("writetime"));
            Desc = t.GetStr("desc");
            Length = t.GetInt("length");
        }

        static Media Create(Mdb mdb, string where, object value)
        {
            // where is pasted in as a column name; the public overloads pass only path or id. The
            // value itself is bound.
            mdb.Sql = "select * from media where " + where + " = ?";
            using (var t = mdb.GetTable(value))
            {
                return t.Read() ? new Media(t) : null;
            }
        }

        public static Media Create(Mdb mdb, string path)
        {
            return Create(mdb, "path", path);
        }

        public static Media Create(Mdb mdb, int id)
        {
            return Create(mdb, "id", id);
        }

        public bool Exists()
        {
            return File.Exists(Path);
        }

        //スキャン結果を消し、スキャナーのあるタイプなら再スキャンの印 <!> を付ける
        public static void ClearScanData(Mdb mdb, int id)
        {
            // A length of -1 and an empty desc mark the scan data as gone, and the thumbnail file
            // is removed as well.
            mdb.Sql = "update media set length = -1, desc = '' where id = ?";
            mdb.Execute(id);
            Util.RemoveThumb(id);
            // Only types containing a slash, such as video/ts, get <!>, and only once. The types
            // etc and ignore never get it.
            mdb.Sql = "update media set tag = tag || '<!>' where id = ? and type like '%/%' and tag not like '%<!>%'";
            mdb.Execute(id);
        }

        public static void AddTag(Mdb mdb, int id, string tag)
        {
            // Tags are stored as <name> pieces joined in one string. instr = 0 skips the update
            // when <tag> is already present, so calling AddTag twice leaves one copy.
            mdb.Sql = "update media set tag = tag || ? where id = ? and instr(tag, ?) = 0";
            mdb.Execute("<" + tag + ">", id, "<" + tag + ">");
        }

        public static void RemoveTag(Mdb mdb, int id, string tag)
        {
            mdb.Sql = "update media set tag = replace(tag, ?, '') where id = ?";
            // replace removes every copy of <tag>. If the tag is missing, the text stays the same.
            mdb.Execute("<" + tag + ">", id);
        }
    }
}
