/*
 * Serves single pages of image archives over HTTP with caching headers. WebBook parses /x/id/page,
 * gets the BookReader for that media id and streams one extracted image. BookReader keeps one open
 * archive per id in a shared static list. Each reader's timer closes it after four minutes without
 * a GetReader call, or soon after Stop is called. Page numbers index the archive's image entries
 * after sorting by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using SevenZip;

namespace MediaIndex
{
    class WebBook : WebFile
    {
        public WebBook(HttpListenerContext con) : base(con)
        {

        }

        public override void Run()
        {
            string[] url = con.Request.Url.AbsolutePath.Split(new char[] { '/' },
               StringSplitOptions.RemoveEmptyEntries);
            // Exactly three segments are accepted, e.g. /book/12/0 sends page 0 of media 12; any
            // other shape raises a 404.
            if (url.Length == 3)
            {
                SendFile(url[1].ToInt(), url[2].ToInt());
            }
            else
            {
                //404
                throw new WebException(HttpStatusCode.NotFound);
            }
        }

        protected void SendFile(int id, int page)
        {
            // WebException is not caught here; any other failure is logged and answered with
            // status 500.
            try
            {
                Send(id, page);
            }
            catch (Exception e) when (!(e is WebException))
            {
                Log.Error("ファイルの送信に失敗しました。" + e.Message);
                con.Response.StatusCode = 500;
                con.Response.OutputStream.Close();
            }
        }

        private void Send(int id, int page)
        {
            var r = BookReader.GetReader(id);
            // Pages run from 0 to GetLength()-1; a page at or past the count is a 404.
            if (page >= r.GetLength())
            {
                //404
                throw new WebException(HttpStatusCode.NotFound);
            }
            //実際のファイル名からmimetypeを取得
            string file = r.GetPageName(page);
            var stream = r.GetPage(page);
            con.Response.SendChunked = false;
            con.Response.ContentType = GetContentType(file);
            //enTagの作成
            string lm = File.GetLastWriteTimeUtc(r.MediaPath).ToString("r");
            //ブラウザのキャッシュを利用
            con.Response.Headers["Last-Modified"] = lm;
            // The ETag hashes the archive path, the entry name and the archive's modification
            // time, so it changes when the archive file is rewritten.
            string etag = GetMD5(r.MediaPath + file + lm);
            con.Response.Headers["ETag"] = etag;

            long start = 0;
            long end = stream.Length - 1;
            // The length is set for the whole page before the conditional checks and is reset to 0
            // when 304 is returned.
            con.Response.ContentLength64 = end - start + 1;
            // If-None-Match
            var inm = con.Request.Headers["If-None-Match"];
            if (inm != null && inm == etag)
            {
                //変更が無いよというメッセージを返す
                con.Response.StatusCode = 304;
                con.Response.ContentLength64 = 0;
                con.Response.OutputStream.Close();
                return;
            }
            // 更新日時による差分チェック
            string ims = con.Request.Headers["If-Modified-Since"];
            DateTime imdt;
            if (ims != null && DateTime.TryParse(ims, out imdt))
            {
                // Both times are cut to whole seconds because the header carries only second
                // precision; only an exact match returns 304.
                long since = imdt.Ticks / TimeSpan.TicksPerSecond;
                var lmt = File.GetLastWriteTime(r.MediaPath);
                long modified = lmt.Ticks / TimeSpan.TicksPerSecond;
                if (since == modified)
                {
                    //変更が無いよというメッセージを返す
                    con.Response.StatusCode = 304;
                    con.Response.ContentLength64 = 0;
                    con.Response.OutputStream.Close();
                    return;
                }
            }

            // HEAD gets the same headers and length but no body.
            if (con.Request.HttpMethod == "HEAD")
            {
                //ダウンロードはしない
                con.Response.OutputStream.Close();
                return;
            }

            Write(stream, start, end);
        }

        private void Write(Stream stream, long start, long end)
        {
            //指定範囲を送信
            long len = end - start + 1;
            // The seek is needed because GetPage hands back the stream with its position after the
            // extracted data.
            stream.Seek(start, SeekOrigin.Begin);
            var buf = new byte[64 * 1024];
            while (true)
            {
                // At most 64 KiB per pass: a 100000-byte page goes out as 65536 and then 34464
                // bytes. An empty page gives len 0, one zero-byte write and a normal close.
                int rsize = (buf.Length > len ? (int)len : buf.Length);
                rsize = stream.Read(buf, 0, rsize);
                len -= rsize;
                try
                {
                    // A failed write returns at once, without closing the output stream.
                    con.Response.OutputStream.Write(buf, 0, rsize);
                }
                catch
                {
                    //クライアントが強制的に切断した
                    return;
                }
                if (len > 0)
                {
                    // A zero-byte read while bytes are still owed means the stream ended early; it
                    // is raised as an error instead of looping forever.
                    if (rsize == 0)
                    {
                        throw new Exception("ファイル読み込みが中断しました。");
                    }
                    continue;
                }
                break;
            }
            //クライアントはここで受信完了
            //ここから先に処理があってもクライアントには影響しない。
            con.Response.OutputStream.Close();
        }
    }

    class BookReader
    {
        //開いているアーカイブのリスト
        static List<BookReader> readers = new List<BookReader>();
        //時限爆弾の停止が確認されたか
        static bool cancel = false;

        public int Id { get; set; }
        public string MediaPath { get; set; }
        List<string> images;
        SevenZip.SevenZipExtractor archive;
        System.Threading.Timer timer;
        DateTime lastAccess;

        //インスタンスを取得
        public static BookReader GetReader(int id)
        {
            // The lock covers both the lookup and the constructor, which adds the new reader to
            // the list, so two requests for one id cannot open it twice. Returning a cached reader
            // refreshes lastAccess, which holds off its idle close.
            lock (readers)
            {
                var res = readers.Find(v => v.Id == id);
                if (res != null)
                {
                    //すでに開いているものなら既存のインスタンスを返す
                    res.lastAccess = DateTime.Now;
                    return res;
                }
                else
                {
                    return new BookReader(id);
                }
            }
        }

        //プログラム終了の際に呼ばれる
        public static void Stop()
        {
            // Only raises the static flag. Each reader's timer disposes it on its next tick,
            // within about 500 ms, and readers opened later close on their first tick.
            cancel = true;
        }

        object lockObj = new object();

        /// <summary>
        /// Open runs before the reader is added, so a failed open throws out of GetReader and
        /// leaves nothing cached.
        /// </summary>
        private BookReader(int id)
        {
            Id = id;
            Open();
            readers.Add(this);
        }

        void Open()
        {
            Media media;
            using (var mdb = new Mdb(true))
            {
                media = Media.Create(mdb, Id);
                if (media == null)
                {
                    throw new Exception("このメディアIDは登録されていません。");
                }
            }
            if (!File.Exists(media.Path))
            {
                throw new Exception("メディアがありません。" + media.Path);
            }

            // The 7z.dll path in the application folder is set before the extractor is created.
            SevenZipBase.SetLibraryPath(SevenZipDllPath);
            MediaPath = media.Path;
            archive = new SevenZipExtractor(media.Path);
            images = new List<string>();
            for (int i = 0; i < archive.ArchiveFileNames.Count; i++)
            {
                var ext = Path.GetExtension(archive.ArchiveFileNames[i]).ToLower();
                // Only entries with these extensions, compared in lower case, become pages; all
                // other entries are skipped.
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" ||
                    ext == ".bmp" || ext == ".tif")
                {
                    images.Add(archive.ArchiveFileNames[i]);
                }
            }
            // Name order decides page order, e.g. 10.jpg comes before 2.jpg.
            images.Sort();
            lastAccess = DateTime.Now;
            // Checks every 500 ms, starting after 500 ms; more than four minutes since the last
            // access disposes the reader.
            timer = new System.Threading.Timer((arg) =>
            {
                if (cancel)
                {
                    Dispose();
                    return;
                }
                if ((DateTime.Now - lastAccess) > new TimeSpan(0, 4, 0))
                {
                    Dispose();
                }
            }, null, 500, 500);
        }

        void Dispose()
        {
            // The list lock is taken before the per-reader lock, so an extraction in progress
            // finishes before the archive is disposed. The reader leaves the list under the same
            // lock GetReader uses.
            lock (readers)
            lock (lockObj)
            {
                if (timer != null)
                {
                    timer.Dispose();
                }
                if (archive != null)
                {
                    archive.Dispose();
                }
                archive = null;
                readers.Remove(this);
            }
        }

        public int GetLength()
        {
            if (images != null)
            {
                return images.Count;
            }
            throw new Exception("圧縮ファイルを開いていません。");
        }

        public string GetPageName(int page)
        {
            return images[page];
        }

        public Stream GetPage(int page)
        {
            if (images.Count <= page)
            {
                throw new Exception("ページが範囲外です。");
            }
            // Extraction is serialized per reader through lockObj; each call extracts into a new
            // MemoryStream that the caller owns.
            lock (lockObj)
            {
                MemoryStream stream = new MemoryStream();
                archive.ExtractFile(images[page], stream);
                return stream;
            }
        }

        string GetBasePath()
        {
            //アプリケーションフォルダ
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        string GetBasePath(string file)
        {
            //アプリケーションフォルダのドキュメントファイル
            return Path.Combine(GetBasePath(), file);
        }

        string SevenZipDllPath
        {
            get
            {
                return GetBasePath("7z.dll");
            }
        }
    }
}
