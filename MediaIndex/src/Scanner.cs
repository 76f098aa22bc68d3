/*
 * Scans media through helper processes running Scanner.exe. Start queues the ids of media whose
 * tag contains "<!>", newest regtime first, and ScanById queues one id. Both launch worker tasks,
 * as many as the "scan.task" setting or 2, which share the static queue under its lock. Each
 * worker waits while Indexer.IsRunning is true and takes ids until the queue is empty. For each id
 * it drives its own helper with select, open, get desc, get length, get thumb and close commands,
 * and stores the replies in the media table.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace MediaIndex {
    class Scanner {
        /// <summary>
        /// Pending media ids shared by all workers; it also serves as the lock object for Start,
        /// ScanById, Stop and the dequeue in Run.
        /// </summary>
        static Queue<int> queue = new Queue<int>();
		/// <summary>
		/// Number of workers started and not yet finished, changed only through Interlocked.
		/// </summary>
		static int taskCount = 0;

        /// <summary>
        /// Connection for the media currently being scanned; Run replaces it for each id, and
        /// Scan's updates and tag changes use it.
        /// </summary>
        Mdb mdb;
        Process process;
        /// <summary>
        /// True from a successful open until close, so "close" is only sent while a file is open in
        /// the helper.
        /// </summary>
        Boolean ready;

        public static void Start() {
            lock(queue) {
				if(taskCount > 0) {
					throw new Exception("すでにスキャン中です。");
				}
                using(Mdb m = new Mdb(true)) {
                    m.Sql = "select id from media where tag like '%<!>%' order by regtime desc";
                    using(DbTable t = m.GetTable()) {
                        while(t.Read()) {
                            queue.Enqueue(t.GetInt(0));
                        }
                    }
                }
				StartScanner();
            }
        }

		public static void ScanById(int id) {
            lock(queue) {
                // Unlike Start, this does not check taskCount, so it launches more workers even
                // while others are running; all of them drain the same queue.
                queue.Enqueue(id);
            }
            StartScanner();
        }

		static void StartScanner() {
            String taskNum = AppState.Main["scan.task"];
            // An absent setting gives 2 workers, and a value that is not an integer makes ToInt
            // throw before any count is added.
            int threadCount = taskNum == null ? 2 : taskNum.ToInt();

            //タスクが動き出す前に数えて、次の Start がすぐに断るようにする
            Interlocked.Add(ref taskCount, threadCount);
            for(int i = 0; i < threadCount; i++) {
                Task.Factory.StartNew(() => {
                    try {
                        new Scanner().Run();
                    } finally {
                        // Decrementing in finally releases the count even when a worker throws, so
                        // Start can run again afterwards.
                        Interlocked.Decrement(ref taskCount);
                    }
				}, TaskCreationOptions.AttachedToParent);
            }
        }

        public static void Stop() {
            lock(queue) {
                // Only pending ids are dropped; each worker finishes its current media, then finds
                // the queue empty and exits its helper.
                queue.Clear();
            }
        }

        public void Run() {
            while(true) {
                // While the indexer runs, the worker takes nothing and just keeps polling every
                // 100 ms.
                if(!Indexer.IsRunning) {
                    int mediaId;
                    lock(queue) {
                        if(queue.Count == 0) {
                            break;
                        }
                        mediaId = queue.Dequeue();
                    }
                    // A new connection is made for each media and disposed after Scan returns.
                    using(this.mdb = new Mdb(true)) {
                        Media m = Media.Create(this.mdb, mediaId);
                        Log.Info("スキャン中 ({0})... {1}".Formatex(queue.Count, m.Name));
                        Scan(m);
                    }
                }
                Thread.Sleep(100);
            }
            // Reached only when the queue is empty; Exit tells this worker's helper to quit.
            Exit();
        }
        
        /// <summary>
        /// The helper is started on first use and reused for later media, and one that has exited
        /// is replaced. Desc is stored only when it is not empty, length is always stored, and
        /// thumbnails are made only when length is above 0. Scan makes one thumbnail per
        /// ThumbInfoList entry and creates its directory if needed. On success both "!" and "scan
        /// error" tags are removed.
        /// </summary>
        void Scan(Media media) {
            try {
                if(!IsProcess) {
                    StartProcess();
                }
                SelectPlugin(media.Type);
                Open(media.Path);
                media.Desc = GetDesc();
                if(media.Desc != "") {
                    this.mdb.Sql = "update media set desc = '{0}' where id = {1}".Formatex(Database.SqlEncode(media.Desc), media.Id);
                    this.mdb.Execute();
                }
                media.Length = this.GetLength();
                this.mdb.Sql = "update media set length = {0} where id = {1}".Formatex(media.Length, media.Id);
                this.mdb.Execute();
                if(media.Length > 0) {
                    foreach(var thumbInfo in AppState.ThumbInfoList) {
                        String path = thumbInfo.GetPath(media.Id);
                        String dir = System.IO.Path.GetDirectoryName(path);
                        if(!System.IO.Directory.Exists(dir)) {
                            System.IO.Directory.CreateDirectory(dir);
                        }
                        this.GetThumb(path, thumbInfo.Width, thumbInfo.Height, thumbInfo.Col, thumbInfo.Row, thumbInfo.Quality);
                    }
                }
                Media.RemoveTag(this.mdb, media.Id, "!");
                Media.RemoveTag(this.mdb, media.Id, "scan error");
                this.Close();
            } catch(ScannerTimeOutException) {
                Log.Error("スキャナーから応答がありません。");
                Media.AddTag(this.mdb, media.Id, "scan error");
                Media.RemoveTag(this.mdb, media.Id, "!");
                if(ready) {
                    this.Write("close");
                }
                this.ready = false;
                this.Write("exit");
                if(!this.process.WaitForExit(1000)) {
                    this.process.Kill();
                }
                this.process.Dispose();
                this.process = null;
            } catch(Exception ex) {
                if(media != null) {
                    Log.Error("{0}: {1}".Formatex(media.Path, ex.Message));
                }
                Media.AddTag(this.mdb, media.Id, "scan error");
                Media.RemoveTag(this.mdb, media.Id, "!");
                try {
                    this.Close();
                } catch {
                }
            }
        }
        
        private String GetDesc() {
            this.Write("get desc");
            return this.Read();
        }
        
        private void SelectPlugin(String type) {
            this.Write("select\u0001" + type);
            this.Read();
        }
        
        private void Open(String path) {
            this.Write("open\u0001" + path);
            this.Read();
            // Read throws on a failed reply, so ready is set only when open succeeded.
            this.ready = true;
        }
        
        private Int32 GetLength() {
            this.Write("get length");
            // A reply that is not an integer throws from ToInt and ends in Scan's general catch.
            return this.Read().ToInt();
        }
        
        private void GetThumb(String path, Int32 width, Int32 height, Int32 col, Int32 row, Int32 quality) {
            this.Write("get thumb\u0001{0}\u0001{1}\u0001{2}\u0001{3}\u0001{4}\u0001{5}".Formatex(path, width, height, col, row, quality));
            this.Read();
        }
        
        private void Close() {
            if(ready) {
                this.Write("close");
                this.Read();
                ready = false;
            }
        }
        
        /// <summary>
        /// Exit does not wait for a reply; afterwards process is null and IsProcess is false.
        /// </summary>
        public void Exit() {
            if(process != null) {
                this.Write("exit");
                this.ready = false;
                this.process.Dispose();
                this.process = null;
            }
        }

        public bool IsProcess {
            get {
                return process != null && !process.HasExited;
            }
        }

        private void Write(String cmd) {
            // Each command is sent as UTF-8 followed by a NUL byte, which marks its end for the
            // helper, and it is flushed right away.
            Byte[] b = System.Text.Encoding.UTF8.GetBytes(cmd + "\0");
            process.StandardInput.BaseStream.Write(b, 0, b.Length);
            process.StandardInput.BaseStream.Flush();
            
        }
        
        private String Read() {
            int timeoutTotalMsec = 120000;
            int sleepMsec = 1000;
            String line = null;
            Boolean error = false;
            String errorMessage = null;
            Task.Factory.StartNew(() => {
                try {
                    Byte[] bf = new Byte[512 * 1024];
                    int cnt = 0;
                    while(true) {
                        if(process == null) {
                            break;
                        }
                        int b = process.StandardOutput.BaseStream.ReadByte();
                        if(b == 0) {
                            break;
                        }
                        if(b == -1) {
                            throw new Exception("スキャナーが終了しました。");
                        } else {
                            if(cnt >= bf.Length) {
                                break;
                            }
                            bf[cnt++] = (byte) b;
                        }
                    }
                    line = System.Text.Encoding.UTF8.GetString(bf, 0, cnt);
                } catch(Exception ex) {
                    error = true;
                    errorMessage = ex.Message;
                }
            }, TaskCreationOptions.AttachedToParent);
            int cn = 0;
            while(cn < timeoutTotalMsec) {
                if(line != null) {
                    break;
                }
                if(error) {
                    throw new Exception("スキャナーからの応答取得に失敗しました。" + errorMessage);
                }
                System.Threading.Thread.Sleep(sleepMsec);
                cn += sleepMsec;
            }
            if(line == null) {
                throw new ScannerTimeOutException();
            }
            String[] ss = line.Split('\u0001');
            if(ss[0] == "error") {
                throw new Exception("スキャナーでエラーが発生しました。" + (ss.Length > 1 ? ss[1] : ""));
            }
            if(ss.Length <= 1) {
                return "";
            }
            return ss[1];
        }

        /// <summary>
        /// Both standard streams are redirected because Write and Read talk to the helper only
        /// through them; no window is shown.
        /// </summary>
        public void StartProcess() {
            this.process = new Process();
            this.process.StartInfo.FileName = "Scanner.exe";
            this.process.StartInfo.UseShellExecute = false;
            this.process.StartInfo.CreateNoWindow = true;
            this.process.StartInfo.RedirectStandardInput = true;
            this.process.StartInfo.RedirectStandardOutput = true;
            this.process.Start();
        }
        
        /// <summary>
        /// Thrown only by Read when no reply arrives in time; Scan catches it on its own path so it
        /// can replace the helper.
        /// </summary>
        class ScannerTimeOutException : Exception {
        }
    }
}
