/*
 * Keeps the media table in step with the files under the configured root folders. Start queues
 * every root folder into a shared static queue and launches a configured number of tasks. Each
 * task creates its own Indexer and connection, takes folders until the queue is empty, and walks
 * each one depth-first. For each file, a row is found by exact path, then as a moved file, then as
 * a renamed file, and otherwise a new row is inserted. When the last task ends, Scanner.Start
 * runs. Stop sets a shared flag that the walk checks between directories and between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIndex
{
    class Indexer
    {
        /// <summary>
        /// Root folders waiting to be indexed. All worker tasks drain this queue, and Run takes
        /// items only under lock(queue).
        /// </summary>
        static Queue<string> queue = new Queue<string>();
        /// <summary>
        /// Number of worker tasks that have not finished yet. It is raised by the full count before
        /// any task starts, and each task decrements it when it ends.
        /// </summary>
        static int taskCount = 0;

        public static  bool IsRunning
        {
            get { return taskCount > 0; }
        }
        /// <summary>
        /// Shared by all workers and cleared by Start. Once it is set, the next check in Index
        /// throws CancelException. Run then moves on to the next queued folder, which throws at
        /// once, so the queue drains with one interruption message per folder.
        /// </summary>
        private static bool cancel;
        /// <summary>
        /// Connection owned by this worker. Run opens a new one for each root folder, and every
        /// query in that folder's walk uses it.
        /// </summary>
        private Mdb mdb;
        private Roma roma = new Roma();

        public static void Start()
        {
            cancel = false;
            if( IndexCleaner.IsRunning)
            {
                throw new Exception("クリーンアップが実行中です。");
            }
            if( IsRunning)
            {
                throw new Exception("すでにインデックス更新中です。");
            }
            
            foreach( var folder in AppState.Folder )
            {
                queue.Enqueue(folder);
            }

            var taskNum = AppState.Main["index.task"];
            // Worker count comes from "index.task" in main.def. If the key is missing, two tasks
            // are used; a value of "4" starts four.
            int max = taskNum == null ? 2 : taskNum.ToInt();
            //タスクが動き出す前に数えて、次の Start がすぐに断るようにする
            Interlocked.Add(ref taskCount, max);
            for( int i = 0; i < max; i++)
            {
                Task.Factory.StartNew(() => {
                    try
                    {
                        new Indexer().Run();
                    }
                    finally
                    {
                        //最後に終わったタスクがスキャンを始める
                        if(Interlocked.Decrement(ref taskCount) == 0)
                        {
                            // The finally block runs whether a worker completes, is cancelled or
                            // fails, so the scan starts exactly once, after every worker is gone.
                            Scanner.Start();
                        }
                    }
                }, TaskCreationOptions.AttachedToParent);
            }
        }

        public static void Stop()
        {
            if( IsRunning)
            {
                cancel = true;
            }
            Scanner.Stop();
        }

        private Indexer()
        {
        }

        /// <summary>
        /// Loops until the shared queue is empty. A cancellation or an error ends only the current
        /// root folder, and the loop then continues with the next one.
        /// </summary>
        private void Run()
        {
            while(true)
            {
                string folder;
                lock(queue)
                {
                    if( queue.Count == 0)
                    {
                        break;
                    }
                    folder = queue.Dequeue();
                }

                try
                {
                    Log.Info("インデックス更新 ({0})... {1}".Formatex(queue.Count, folder));
                    // Assigning the field here lets Index and all the lookup helpers share this
                    // connection, which is disposed once the root folder is done.
                    using( mdb = new Mdb(true))
                    {
                        Index(new DirectoryInfo(folder));
                    }
                    Log.Info("インデックス完了... {0}".Formatex(folder));
                }
                catch(CancelException)
                {
                    Log.Alert("インデックスを中断しました... " + folder);
                }
                catch(Exception e)
                {
                    Log.Alert("インデックスがエラーで中断しました..." + folder);
                    Log.Error(e.Message);
                    Log.Debug(e.StackTrace);
                }
            }
        }

        private void Index(DirectoryInfo dir)
        {
            if(cancel)
            {
                throw new CancelException();
            }

            // The ignore test comes before the existence test, so an ignored folder is skipped
            // without a log line even if it is missing.
            if( GetMediaType(dir.FullName) == "ignore")
            {
                return;
            }

            if( !dir.Exists)
            {
                Log.Alert("フォルダがありません。" + dir.FullName);
                return;
            }

            FileInfo[] files = null;
            try {
                files = dir.GetFiles();
            }
            catch(Exception ex)
            {
                Log.Alert("ファイルリストを取得できません。" + dir.FullName + ": " + ex.Message);
                return;
            }

            if( files != null)
            {
                try
                {
                    // One transaction covers all files of a single directory. The finally block
                    // commits even when CancelException is thrown, so rows written before a cancel
                    // are kept. A failing file is logged and skipped, so it does not stop the
                    // other files in that directory.
                    mdb.BeginTrans();
                    foreach( var f in files)
                    {
                        if(cancel)
                        {
                            throw new CancelException();
                        }

                        try
                        {
                            UpdateMedia(f);
                        }
                        catch(Exception e2)
                        {
                            Log.Error("メディアの登録に失敗しました。" + f.Name + ": " + e2.Message);
                            Log.Debug(e2.StackTrace);
                        }
                    }
                }
                finally
                {
                    mdb.Commit();
                }
            }

            // Subdirectories are walked only after this directory's own transaction has been
            // committed.
            DirectoryInfo[] dirs = null;
            try
            {
                dirs = dir.GetDirectories();
            }
            catch(Exception ex)
            {
                Log.Alert("フォルダリストを取得できません。" + dir.FullName + ": " + ex.Message);
                return;
            }
            foreach( var d in dirs )
            {
                Index(d);
            }
        }


        //名前・サイズ・更新日時の一致する、実在しないメディア情報を探し、なければnullを返します
        private Media FindMoveMedia(FileInfo f)
        {
            // Several rows can match name, size and modification ticks. The first row whose file
            // no longer exists is returned, so a row whose file is still at its old path is never
            // reused.
            mdb.Sql = "select * from media where name = '{0}' and size = {1} and writetime = {2}".Formatex(Database.SqlEncode(f.Name), f.Length, f.LastWriteTime.Ticks);

            using (var dr = mdb.GetTable() )
            {
                while( dr.Read())
                {
                    var media = new Media(dr);
                    if( !media.Exists())
                    {
                        return media;
                    }
                }
                    
                return null;
            }
        }

        private Media FindRenameMedia(FileInfo f)
        {
            // The two LIKE patterns limit matches to files directly in the same directory. For
            // D:\a\x.mp4, a row for D:\a\y.mp4 matches, but a row for D:\a\b\y.mp4 does not. The
            // name is not compared, so any missing row with equal size and time is treated as
            // renamed.
            mdb.Sql = "select * from media where size = {0} and writetime = {1} and path like '{2}\\%' and not path like '{2}\\%\\%'".Formatex(f.Length, f.LastWriteTime.Ticks, Database.SqlLikeEncode(f.DirectoryName));

            using (var dr = mdb.GetTable() )
            {
                while( dr.Read())
                {
                    var media = new Media(dr);
                    if( !media.Exists())
                    {
                        return media;
                    }
                }
                    
                return null;
            }
        }

        private void SetNewPath(int id, string path)
        {
            // Reading and romanized text are recomputed from the new full path so that the search
            // columns follow the move or rename. The name column becomes the last path segment.
            string yomi = AppState.Yomi.GetYomi(path);
            var roma = new Roma();
            string r = roma.Conv(yomi);

            mdb.Sql = "update media set path = '{0}', name = '{1}', yomi = '{2}', roma = '{3}' where id = {4}".Formatex(Database.SqlEncode(path), Database.SqlEncode(System.IO.Path.GetFileName(path)), Database.SqlEncode(yomi), Database.SqlEncode(r), id);
            mdb.Execute();
        }

        private void UpdateMedia(FileInfo f)
        {
            
            // The type is derived again from the current path, so an edited mediatype.def rule
            // relabels existing rows. A type change clears the row's scan data.
            string type = GetMediaType(f.FullName);
            var media = GetMedia(f, type);

            if( media != null)
            {
                if(media.Type != type)
                {
                    mdb.Sql = "update media set type = '{0}' where id = {1}".Formatex(Database.SqlEncode(type), media.Id);
                    mdb.Execute();
                    Media.ClearScanData(mdb, media.Id);
                }

                // Size is rewritten only together with a changed modification time. A file that
                // changes size but keeps its timestamp keeps its old size.
                if( f.LastWriteTime != media.WriteTime )
                {
                    mdb.Sql = "update media set size = {0}, writetime = {1} where id = {2}".Formatex(f.Length, f.LastWriteTime.Ticks, media.Id);
                    mdb.Execute();
                }
            }
        }


        private Media GetMedia(FileInfo f, string type )
        {
            // Lookup order is exact path first, then moved, then renamed, then insert. AddMedia
            // returns null for the "ignore" type, so UpdateMedia does nothing for such files.
            var media = Media.Create( mdb, f.FullName);
            if( media != null)
            {
                return media;
            }

            var moved = FindMoveMedia(f);
            if( moved == null)
            {
                var renamed = FindRenameMedia(f);

                if ( renamed == null)
                {
                    return AddMedia(f, type);
                }

                Log.Info("リネームを検出... '{0}' → '{1}'".Formatex(renamed.Name, f.Name));
                SetNewPath(renamed.Id, f.FullName);
                return renamed;
            }

            Log.Info("移動を検出... '{0}' → '{1}'".Formatex(moved.Path, f.DirectoryName));
            SetNewPath(moved.Id, f.FullName);
            return moved;
        }

        private string GetMediaType(string path)
        {
            // Patterns are tried in mediatype.def order and the first match wins, so a specific
            // pattern must come before a broader one. A path that matches no pattern gets "etc".
            foreach( var type in AppState.MediaType )
            {
                if( Util.IsMatch(path, type.Key))
                {
                    return type.Value;
                }
            }
            return "etc";
        }

        //見つからないファイル・ディレクトリの登録
        private Media AddMedia(FileInfo f, string type)
        {
            if( type == "ignore")
            {
                return null;
            }

            // The id is reserved before the insert, and Util.RemoveThumb is called with it before
            // the row exists.
            int id = mdb.GetNextId("media");
            string yomi = AppState.Yomi.GetYomi(f.FullName);
            string r = roma.Conv(yomi);

            Util.RemoveThumb(id);
            // Values follow the table's column order: id, full path, name, size, modification
            // ticks, current time ticks, 0, -1, 0, type, "<!>" only when the type contains '/',
            // two empty strings, reading, romanized reading.
            mdb.Sql = "insert into media values({0}, '{1}', '{2}', {3}, {4}, {5}, {6}, {7}, {8}, '{9}', '{10}', '{11}', '{12}', '{13}', '{14}')".Formatex(id, Database.SqlEncode(f.FullName), Database.SqlEncode(f.Name), f.Length, f.LastWriteTime.Ticks, DateTime.Now.Ticks, 0, -1, 0, Database.SqlEncode(type), type.IndexOf('/') == -1 ? "" : "<!>", "", "", Database.SqlEncode(yomi), Database.SqlEncode(r));
            mdb.Execute();
            // The inserted row is read back by id, so the caller gets a Media built the same way
            // as one that was found by lookup.
            return Media.Create(mdb,id);
        }
    }

    /// <summary>
    /// Thrown by Index when the cancel flag is set. Run catches it separately to log an
    /// interruption instead of an error.
    /// </summary>
    class CancelException : Exception
    {
        public CancelException()
        {
        }
    }
}
