/*
 * Background cleanup of the media index. Start stops the indexer and runs one cleaner on a task.
 * The cleaner deletes ignore-type rows, then rows whose path lies outside every managed folder,
 * then rows for files no longer on disk in each folder tree, and last thumbnail files with no
 * media row, all through one Mdb. Progress and outcome go to Log. Stop only sets a shared cancel
 * flag, which each step checks on entry and at every directory; a set flag throws CancelException
 * back up to StartClean, whose finally clears both the running flag and the cancel flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MediaIndex
{
    class IndexCleaner
    {
        public static bool IsRunning { get; set; }
        /// <summary>
        /// Shared by all instances. Stop sets it, and only the finally in StartClean clears it.
        /// </summary>
        private static bool cancel;
        private Mdb mdb;
        private static object lockObj = new object();

        public static void Start()
        {
            if( IsRunning == false)
            {
                // The indexer is stopped on the task thread before any deletion starts.
                Task.Factory.StartNew( () => {
                    Indexer.Stop();
                    var cleaner = new IndexCleaner();
                    cleaner.StartClean();
                }, TaskCreationOptions.AttachedToParent);
            }  else {
                // Thrown to the caller only when a cleanup is already marked as running.
                throw new Exception("クリーンアップは、すでに実行中です。");
            }
        }

        public static void Stop()
        {
            if( IsRunning == true)
            {
                // Has no effect when no cleanup runs, so the flag cannot be left set for the next
                // cleanup.
                cancel = true;
            }
        }

        private IndexCleaner()
        {
        }

        private void StartClean()
        {
            try
            {
                lock(lockObj) {
                    // Start reads IsRunning without the lock before the task sets it, so a second
                    // queued task can reach this point and return without cleaning.
                    if( IsRunning )
                    {
                        return;
                    }
                    IsRunning = true;
                }

                Log.Info("クリーンアップを開始します。");

                // The mdb field is set here so every helper shares this one connection. It is
                // disposed when the steps finish or one of them throws.
                using( mdb = new Mdb(true))
                {
                    Log.Info("ignoreメディアタイプの情報を削除...");
                    RemoveIgnore();
                    Log.Info("管理外の情報を削除... ");
                    RemoveNoManageFile();
                    foreach( string folder in AppState.Folder )
                    {
                        Log.Info("存在しないファイルの情報を削除... " + folder);
                        // A folder that is missing is logged and skipped, so its rows are kept
                        // rather than removed.
                        if( Directory.Exists(folder) )
                        {
                            RemoveNoExists(new DirectoryInfo(folder));
                        } else {
                            Log.Alert("フォルダがありません。スキップします... " + folder);
                        }
                    }
                    Log.Info("余分なサムネイルを削除... ");
                    CleanThumb();
                }
                Log.Info("クリーンアップを完了しました。");
            }
            catch( CancelException )
            {
                Log.Alert("クリーンアップを中断しました。");
            }
            catch(Exception e)
            {
                // Any other failure logs the message and stack trace and is reported the same way
                // as a cancel.
                Log.Error(e.Message);
                Log.Debug(e.StackTrace);
                Log.Alert("クリーンアップを中断しました。");
            }
            finally
            {
                lock(lockObj) {
                    IsRunning = false;
                    cancel = false;
                }
            }
        }

        private void CleanThumb()
        {
            string path = Util.GetThumbPath();
            if( !Directory.Exists(path))
            {
                return;
            }

            CleanThumb(new DirectoryInfo(path));
        }

        private void CleanThumb(DirectoryInfo dir)
        {
            if(cancel)
            {
                throw new CancelException();
            }

            FileInfo[] files = null;
            try {
                // A folder that cannot be listed is skipped without notice, together with all its
                // subfolders.
                files = dir.GetFiles();
            }
            catch {
                return;
            }

            foreach(  var file in files )
            {
                string name = Path.GetFileNameWithoutExtension(file.Name);

                int id;
                // Thumbnail files are named by media id, such as 123.jpg. Names that do not parse
                // as an int are left alone.
                if( int.TryParse(name, out id))
                {
                    // name has passed int.TryParse before it is pasted into the SQL.
                    mdb.Sql = "select id from media where id = " + name;
                    object o = mdb.GetData();

                    try
                    {
                        // GetData gives null when no row has this id. Errors while deleting are
                        // ignored so the walk goes on.
                        if( o == null )
                        {
                            file.Delete();
                        }
                    }
                    catch
                    {}
                }
            }

            DirectoryInfo[] dirs = null;
            try
            {
                dirs = dir.GetDirectories();
            }
            catch
            {
                return;
            }

            foreach( DirectoryInfo d in dirs )
            {
                CleanThumb(d);
            }
        }

        public void RemoveIgnore()
        {
            if(cancel)
            {
                throw new CancelException();
            }

            mdb.Sql = "delete from media where type = 'ignore'";
            mdb.Execute();
        }

        private void RemoveNoManageFile()
        {
            if(cancel)
            {
                throw new CancelException();
            }

            var dirs = AppState.Folder;
            // Builds one where clause joined by and. For folders C:\A and D:\B it becomes where
            // path not like 'C:\A\%' and path not like 'D:\B\%', so a row survives only if it lies
            // under some folder.
            string st = "";
            foreach( var d in dirs )
            {
                st += st == "" ? " where " : " and ";
                st += "path not like '{0}\\%'".Formatex(Database.SqlLikeEncode(d));
            }
            // With no folders st stays empty, and the statement deletes every media row.
            mdb.Sql = "delete from media" + st;
            mdb.Execute();
        }

        private void RemoveNoExists(DirectoryInfo dir)
        {
            if(cancel)
            {
                throw new CancelException();
            }

            FileInfo[] files = null;
            try {
                files = dir.GetFiles();
            }
            catch {
                return;
            }

            // Picks only the rows directly in this folder: the path starts with dir\ and has no
            // further separator after that. Rows in subfolders are left to the recursive calls.
            mdb.Sql = "select id, name from media where path like '{0}\\%' and path not like '{0}\\%\\%'".Formatex(Database.SqlLikeEncode(dir.FullName));

            // Ids are collected first and deleted only after the reader is disposed, so no row
            // changes while it is being read.
            List<long> delList = new List<long>();
            using ( var table = mdb.GetTable())
            {
                while( table.Read())
                {
                    long id = table.GetLong("id");
                    var name = table.GetStr("name");
                    // Each stored name is matched to a listed file name with CompareNC. A row with
                    // no match is queued for deletion.
                    int index = Array.FindIndex( files, (FileInfo file) => file.Name.CompareNC(name));

                    if(index == -1)
                    {
                        delList.Add(id);
                    }
                }
            }

            foreach( long id in delList)
            {
                // One delete per id. The id comes from the table as a long, so it can be pasted
                // into the text.
                mdb.Sql = "delete from media where id = " + id;
                mdb.Execute();
            }

            DirectoryInfo[] dirs = null;
            try
            {
                dirs = dir.GetDirectories();
            }
            catch
            {
                // Failing to list subfolders ends the recursion here, after this folder's own rows
                // are already cleaned.
                return;
            }

            foreach( DirectoryInfo d in dirs )
            {
                RemoveNoExists(d);
            }
        }
    }
}
