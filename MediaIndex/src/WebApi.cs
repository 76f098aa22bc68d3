/*
 * Handles JSON API calls against the media and log databases, word-list files, playback and
 * background jobs. Each public parameterless method is one endpoint. The base class picks the
 * method by name from the URL; the method reads request values through GetQuery and leaves any
 * payload in ret.data1, which the base class then serializes. Database work opens a new Mdb or Ldb
 * in a using block for each call, so no connection is shared between requests. Failures are
 * reported by throwing, and the base class turns the message into a code 1 response.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MediaIndex
{
    class WebApi : WebApiBase
    {
        public WebApi(HttpListenerContext con) : base(con)
        {

        }

        //データベースからリストを取得する
        public void GetTable()
        {
            using (var mdb = new Mdb(true))
            {
                // The connection is switched to read-only before the request's SQL is assigned and
                // run; GetList's rows become the payload.
                mdb.ReadOnly();
                mdb.Sql = GetQuery("sql");
                ret.data1 = mdb.GetList();
            }
        }

        //Sqlを実行する
        public void ExecSql()
        {
            //認可
            if (AppState.Main["sql.exec"] == "allow")
            {
                // Runs only when the main setting sql.exec is exactly "allow"; otherwise the call
                // does nothing and still answers with code 0.
                using (var mdb = new Mdb(true))
                {
                    mdb.Sql = GetQuery("sql");
                    mdb.Execute();
                }
            }
        }

        void GetWordList(string file)
        {
            // Both word lists share this loader: the name is resolved in the user folder and the
            // loaded StrList itself is the payload.
            var list = new StrList(Util.GetUserPath(file));
            list.Load();
            ret.data1 = list;
        }

        public void GetKeywordList()
        {
            GetWordList("keyword.def");
        }

        public void GetTagList()
        {
            GetWordList("tag.def");
        }

        //タグを文字列リストファイルに保存する
        public void SetWordList(string file)
        {
            // Request lines are rewritten to CRLF, and the file is overwritten rather than
            // appended, in UTF-8.
            string text = GetQuery("text").Replace("\n", "\r\n");
            using (StreamWriter s = new StreamWriter(Util.GetUserPath(file), false,
                System.Text.Encoding.GetEncoding("utf-8")))
            {
                s.Write(text);
            }
        }

        public void SetKeywordList()
        {
            SetWordList("keyword.def");
        }

        public void SetTagList()
        {
            SetWordList("tag.def");
        }

        public void SetTag()
        {
            string id = GetQuery("id");
            string tags = GetQuery("tags");

            // Angle brackets are refused because each tag is stored wrapped in them.
            if (tags.IndexOf('<') != -1 || tags.IndexOf('>') != -1)
            {
                throw new Exception("タグに '<' と '>' は使用できません。");
            }
            string tag = "";
            // Each line becomes one bracketed tag, e.g. "rock\nlive" gives "<rock><live>". An
            // empty tags value still yields "<>" because Split returns one empty element.
            foreach (var s in tags.Split('\n'))
            {
                tag += "<" + s + ">";
            }
            using (var mdb = new Mdb(true))
            {
                mdb.Sql = ("update media set tag = '{0}' where id = {1}").Formatex(
                    Database.SqlEncode(tag), id.ToInt());
                mdb.Execute();
            }
        }

        //mediaを起動するコマンドを取得する
        private string GetCommand(string media)
        {
            // The first Player entry whose key Util.IsMatch accepts for the path wins, so entry
            // order decides between overlapping patterns; null means no entry matched.
            foreach (var line in AppState.Player)
            {
                if (Util.IsMatch(media, line.Key))
                {
                    return line.Value;
                }
            }
            return null;
        }

        //メディアを再生する
        public void Play()
        {
            string path = GetQuery("path", null);
            //管理フォルダの外のファイルは開かない
            var full = Path.GetFullPath(path);
            // The full path must start with a managed folder plus a separator, so with folder
            // C:\Media a file C:\Media2\a.mp4 does not pass.
            if (!AppState.Folder.Exists(d => full.StartsWith(d + Path.DirectorySeparatorChar)))
            {
                throw new Exception("管理フォルダの外のファイルは開けません。" + path);
            }
            using Process pr = new Process();
            string command = GetCommand(path);
            //直接起動
            if (command == null)
            {
                //パスはFileName
                pr.StartInfo.FileName = path;
            }
            //コマンドによる起動
            else
            {
                // A command has the form program?arguments, e.g. "C:\player.exe?{media} /fs".
                // Empty segments are dropped and anything after a second '?' is ignored. With only
                // a program, no arguments are set.
                string[] cmdline = command.Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
                if (cmdline.Length >= 1)
                {
                    //FileName
                    var file = cmdline[0];
                    if (!File.Exists(file))
                    {
                        throw new Exception(("指定されたアプリがありません。設定を確認してください。 {0}").Formatex(file));
                    }
                    pr.StartInfo.FileName = file;
                }
                // {media} becomes the quoted path. The regex doubles backslashes that precede a
                // quote and escapes the quote, so a\"b becomes a\\\"b and stays one argument.
                if (cmdline.Length >= 2)
                {
                    //Arguments (パスの " は引数を切らないようにエスケープする)
                    pr.StartInfo.Arguments = cmdline[1].Replace("{media}", "\"" + Regex.Replace(path, @"(\\*)""", @"$1$1\""") + "\"");
                }
            }
            pr.Start();
        }

        //ファイルを開いたときのキーワードとカウント更新
        public void SetPlayData()
        {
            var id = GetQuery("id");

            // playtime stores DateTime.Now.Ticks, local time in 100 ns units. The media row is
            // read back after the update only to log its path.
            using (var mdb = new Mdb(true))
            {
                //カウント、最終再生日時の更新
                mdb.Sql = ("update media set count = count + 1,  playtime = {1} where id = {0}").Formatex(
                    id.ToInt(), DateTime.Now.Ticks);
                    mdb.Execute();
                Log.Info("再生... " + Media.Create(mdb, id.ToInt()).Path);
            }
        }

        //Video情報の初期化。再スキャンを促す
        public void Scan()
        {
            // Scan data is cleared in its own connection, which is closed before Scanner.ScanById
            // starts the new scan.
            int id = GetQuery("id").ToInt();
            using (var mdb = new Mdb(true))
            {
                Media.ClearScanData(mdb, id);
            }
            //スキャン開始
            Scanner.ScanById(id);
        }

        //コメント更新
        public void SetComment()
        {
            var id = GetQuery("id");
            var text = GetQuery("text");
            using (var mdb = new Mdb(true))
            {
                mdb.Sql = ("update media set comment = '{0}' where id = {1}").Formatex(
                    Database.SqlEncode(text), id.ToInt());
                mdb.Execute();
            }
        }

        public void GetBookLength()
        {
            var id = GetQuery("id");
            // Returns the image count of the cached BookReader for the id, opening the archive
            // first if needed.
            ret.data1 = BookReader.GetReader(id.ToInt()).GetLength();
        }

        public void GetLog()
        {
            using (var ldb = new Ldb(true))
            {
                ldb.ReadOnly();
                ldb.Sql = GetQuery("sql");
                ret.data1 = ldb.GetList();
            }
        }

        public void ClearLog()
        {
            using (var ldb = new Ldb(true))
            {
                ldb.Sql = "delete from log";
                ldb.Execute();
            }
            Log.Info("ログをクリアしました。");
        }

        public void ClearScanData()
        {
            // All thumbnails go by deleting the thumbnail folder recursively; the delete is
            // skipped when the folder is absent, so Directory.Delete does not throw.
            var dir = Util.GetThumbPath();
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            using (var mdb = new Mdb(true))
            {
                //再読み込みの時のキーワードのリセット
                mdb.Sql = "update media set length = -1, desc = ''";
                mdb.Execute();
                // Rows whose type contains '/' get the <!> marker appended; the not-like condition
                // keeps repeated calls from adding it twice.
                mdb.Sql = "update media set tag = tag || '<!>' where type like '%/%' and tag not like '%<!>%'";
                mdb.Execute();
            }
        }

        public void StartIndex()
        {
            // These four only forward to the static Indexer and IndexCleaner jobs and set no
            // payload.
            Indexer.Start();
        }
        public void StopIndex()
        {
            Indexer.Stop();
        }

        public void StartCleanup()
        {
            IndexCleaner.Start();
        }
        public void StopCleanup()
        {
            IndexCleaner.Stop();
        }


    }
}
