/*
 * Exercises indexing, scanning and cleanup of the media library through a shared App fixture. Each
 * test creates files under the fixture's library folder, runs the indexer and scanner, and checks
 * rows in the media and log databases. Because one App instance is shared by the whole class,
 * tests use their own subfolders or distinctive ids (3000, 4000) so their rows stay apart. Some
 * tests set static flags such as IndexCleaner.IsRunning and clear them again before the next call,
 * so later API calls are not refused.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace MediaIndex.Tests
{
    // インデックス更新、スキャン、クリーンアップ
    public class IndexTests : IClassFixture<App>
    {
        readonly App app;
        public IndexTests(App app) { this.app = app; }

        /// <summary>
        /// Builds a path inside the fixture's library folder; for example, Lib("new") gives
        /// &lt;Library&gt;/new.
        /// </summary>
        string Lib(string name) { return Path.Combine(app.Library, name); }

        [Fact]
        public void FirstStartCopiesDefaultsAndLogsTheStart()
        {
            Assert.True(File.Exists(Util.GetUserPath("roma.def")));
            Assert.Contains("http://localhost:8080/", File.ReadAllText(Util.GetUserPath("main.def")).Replace("web.port=8080", ""));
            // The % wildcard spans the text between the product name and the start message, and
            // the first selected column (level) must be "info".
            Assert.Equal("info", (string)app.Log("select level, message from log where message like 'MediaIndex % を開始します。'")[0]);
        }

        [Fact]
        public void IndexAddsTypedReadRowsAndScanStoresLengthAndThumbnails()
        {
            var dir = Directory.CreateDirectory(Lib("new")).FullName;
            Media.Image(dir, "写真.png", 60, 40, Color.Red);
            File.WriteAllText(Path.Combine(dir, "memo.txt"), "memo");
            // broken.png has an image name but text contents, so its scan fails; the .hidden
            // folder starts with a dot, and its image must not be indexed at all (checked below).
            File.WriteAllText(Path.Combine(dir, "broken.png"), "no image");
            Directory.CreateDirectory(Path.Combine(dir, ".hidden"));
            Media.Image(Path.Combine(dir, ".hidden"), "h.png", 10, 10, Color.Red);
            app.IndexAndScan();

            // yomi and roma hold the path with the file name turned into a kana reading and a
            // romanization, as the EndsWith checks expect.
            var photo = app.Row("select id, type, tag, length, yomi, roma from media where name = '写真.png'");
            Assert.Equal("image/fit", (string)photo[1]);
            Assert.Equal("", (string)photo[2]);
            // A still image is recorded with length 1, matching the "get length" reply that
            // image/fit gives in ScannerExeTests.
            Assert.Equal(1, (int)photo[3]);
            Assert.EndsWith("/new/しゃしん.png", (string)photo[4]);
            Assert.EndsWith("/new/shashin.png", (string)photo[5]);
            // Each configured thumbnail kind is a grid of Col × Row cells of Width × Height, so
            // 80×60 cells in a 2×2 grid give a 160×120 image.
            foreach (var t in AppState.ThumbInfoList)
                using (var thumb = new Bitmap(t.GetPath((int)photo[0])))
                    Assert.Equal(new Size(t.Width * t.Col, t.Height * t.Row), thumb.Size);
            Assert.Equal("etc", (string)app.Row("select type, tag from media where name = 'memo.txt'")[0]);
            // A file whose scan fails keeps its row and is tagged "<scan error>" instead of being
            // dropped.
            Assert.Equal("<scan error>", (string)app.Row("select tag from media where name = 'broken.png'")[0]);
            Assert.Null(app.Row("select id from media where name = 'h.png'"));
        }

        [Fact]
        public void IndexFollowsChangedMovedAndRenamedFiles()
        {
            var dir = Directory.CreateDirectory(Lib("change")).FullName;
            var changed = Media.Image(dir, "changed.png", 10, 10, Color.Red);
            var moved = Media.Image(dir, "moved.png", 11, 10, Color.Red);
            var renamed = Media.Image(dir, "old.png", 12, 10, Color.Red);
            var retyped = Media.Image(dir, "retyped.gif", 13, 10, Color.Red);
            app.IndexAndScan();
            Func<string, long> id = name => (long)app.Row("select id from media where name = '" + name + "'")[0];
            long changedId = id("changed.png"), movedId = id("moved.png"), renamedId = id("old.png"), retypedId = id("retyped.gif");

            // Both size and write time change, so the next pass must treat the file as modified
            // and store the new size.
            File.AppendAllText(changed, "more");
            File.SetLastWriteTime(changed, DateTime.Now.AddMinutes(1));
            File.Move(moved, Path.Combine(Directory.CreateDirectory(Lib("change2")).FullName, "moved.png"));
            File.Move(renamed, Path.Combine(dir, "new.png"));
            // The new rule is prepended to the existing mediatype.def content, and AppState.Reload
            // makes it take effect before the second pass.
            File.WriteAllText(Util.GetUserPath("mediatype.def"), "*/retyped.gif=etc\r\n" + File.ReadAllText(Util.GetUserPath("mediatype.def")));
            AppState.Reload();
            app.IndexAndScan();

            // The ids captured before the changes are reused, so these checks only pass if rows
            // are updated in place rather than deleted and re-added.
            Assert.Equal(new FileInfo(changed).Length, (long)app.Row("select size from media where id = " + changedId)[0]);
            Assert.EndsWith("/change2/moved.png", (string)app.Row("select path from media where id = " + movedId)[0]);
            Assert.Equal("new.png", (string)app.Row("select name from media where id = " + renamedId)[0]);
            Assert.Equal("etc", (string)app.Row("select type from media where id = " + retypedId)[0]);
            // A retyped file is reset to length -1, the same value that unscanned rows carry in
            // the inserts below.
            Assert.Equal(-1, (int)app.Row("select length from media where id = " + retypedId)[0]);
        }

        [Fact]
        public void CleanupRemovesIgnoredOutsideAndMissingRowsAndStrayThumbnails()
        {
            var kept = Media.Image(Directory.CreateDirectory(Lib("clean")).FullName, "kept.png", 10, 10, Color.Red);
            var gone = Media.Image(Lib("clean"), "gone.png", 10, 10, Color.Red);
            app.IndexAndScan();
            File.Delete(gone);
            using (var mdb = new Mdb(true))
            {
                // Copies kept.png's row with its id shifted by the first parameter and with a new
                // path and type, giving one row outside the library and one typed "ignore".
                mdb.Sql = "insert into media select id + ?, ?, name, size, writetime, regtime, count, length, playtime, ?, tag, desc, comment, yomi, roma from media where name = 'kept.png'";
                mdb.Execute(1000, "/elsewhere/outside.png", "image/fit");
                mdb.Execute(2000, Lib("clean/ignored.png"), "ignore");
            }
            // Thumbnail path for id 99999, which has no media row, so cleanup should delete it as
            // stray.
            var stray = AppState.ThumbInfoList[0].GetPath(99999);
            Directory.CreateDirectory(Path.GetDirectoryName(stray));
            File.WriteAllText(stray, "");

            // While IsRunning is set, StartIndex is refused with the cleanup-running message; the
            // flag is cleared before StartCleanup so cleanup really starts.
            IndexCleaner.IsRunning = true;
            Assert.Equal("クリーンアップが実行中です。", (string)app.Api("StartIndex")["message"]);
            IndexCleaner.IsRunning = false;
            Assert.Equal(0, (int)app.Api("StartCleanup")["code"]);
            // StartCleanup returns before the work ends, so this waits until the stray file is
            // gone and the cleaner has stopped.
            App.Wait(() => !File.Exists(stray) && !IndexCleaner.IsRunning);

            Assert.NotNull(app.Row("select id from media where path = '" + kept + "'"));
            Assert.Null(app.Row("select id from media where path = '" + gone + "'"));
            Assert.Null(app.Row("select id from media where path like '%outside.png' or type = 'ignore'"));
        }

        [Fact]
        public void StopIndexAndStopCleanupCancelTheirWork()
        {
            var dir = Directory.CreateDirectory(Lib("many")).FullName;
            // 300 files give the indexer enough work for StopIndex to arrive mid-run, hence the
            // count check of fewer than 300.
            for (int i = 0; i < 300; i++) File.WriteAllText(Path.Combine(dir, i + ".txt"), "");
            Assert.Equal(0, (int)app.Api("StartIndex")["code"]);
            App.Wait(() => Indexer.IsRunning);
            Assert.Equal(0, (int)app.Api("StopIndex")["code"]);
            App.Wait(() => !Indexer.IsRunning);
            Assert.NotNull(app.Log("select time from log where message like 'インデックスを中断しました...%'"));
            Assert.True((long)app.Row("select count(*) from media where path like '%/many/%'")[0] < 300);
            // Removing the folder keeps later passes in other tests from indexing these files.
            Directory.Delete(dir, true);

            // 実行中に止めると、次の段階へ進まない
            using (var mdb = new Mdb(true))
            {
                // Row 3000 points at a file that does not exist, so a cleanup that ran to
                // completion would delete it; its survival shows the stop took effect.
                mdb.Sql = "insert into media values(3000, ?, 'missing.png', 0, 0, 0, 0, -1, 0, 'image/fit', '', '', '', '', '')";
                mdb.Execute(Lib("missing.png"));
            }
            // The stop is sent while IsRunning claims a cleanup is active; the next StartCleanup
            // is then expected to log the interruption and leave row 3000 in place.
            IndexCleaner.IsRunning = true;
            Assert.Equal(0, (int)app.Api("StopCleanup")["code"]);
            IndexCleaner.IsRunning = false;
            app.Api("StartCleanup");
            App.Wait(() => app.Log("select time from log where message = 'クリーンアップを中断しました。'") != null);
            Assert.NotNull(app.Row("select id from media where id = 3000"));
        }

        [Fact]
        public void BackslashInLikePatternsMatchesThisPlatformsSeparator()
        {
            using (var mdb = new Mdb(true))
            {
                // Expected results in order: backslash matches the path separator and letters
                // match regardless of case (1); the combined check on a deeper path is false (0);
                // a backslash does not match a non-separator character (0); underscore matches
                // exactly one character (1, 1); accented É does not match é (0).
                mdb.Sql = "select '/a/B/c.png' like '/a/b\\%', '/a/b/c/d.png' like '/a/b\\%' and not '/a/b/c/d.png' like '/a/b\\%\\%', '/a/bc.png' like '/a/b\\%', 'x_y' like 'x_y', 'xzy' like 'x_y', 'É' like 'é'";
                using (var t = mdb.GetTable())
                {
                    t.Read();
                    var values = new object[6];
                    t.GetValues(values);
                    Assert.Equal(new object[] { 1L, 0L, 0L, 1L, 1L, 0L }, values);
                }
            }
        }

        [Fact]
        public void AddTagAndRemoveTagKeepEachTagOnce()
        {
            using (var mdb = new Mdb(true))
            {
                mdb.Sql = "insert into media values(4000, '/t', 't', 0, 0, 0, 0, -1, 0, 'etc', '<a>', '', '', '', '')";
                mdb.Execute();
                // Adding "b" twice and removing "a" must leave exactly "<b>", so each tag is
                // stored once as a <name> token.
                MediaIndex.Media.AddTag(mdb, 4000, "b");
                MediaIndex.Media.AddTag(mdb, 4000, "b");
                MediaIndex.Media.RemoveTag(mdb, 4000, "a");
                mdb.Sql = "select tag from media where id = 4000";
                Assert.Equal("<b>", mdb.GetData());
            }
        }

        [Fact]
        public void PairListSkipsCommentsAndLinesWithoutEquals()
        {
            var path = Path.Combine(Media.TempDir(), "p.def");
            // Lines starting with // are skipped, noequals is skipped with an alert log, an empty
            // value is kept, and the repeated key b keeps its first position but takes the later
            // value 3.
            File.WriteAllText(path, "//a=1\r\nb=2\r\nnoequals\r\nc=\r\nb=3\r\n");
            var list = new PairList(path);
            list.Load();
            Assert.Equal(new[] { "b=3", "c=" }, list.ConvertAll(kv => kv.Key + "=" + kv.Value));
            Assert.NotNull(app.Log("select time from log where level = 'alert' and message like '%noequals'"));
        }

        // 2つのタスクが同時に新しいファイルを開くと、どちらもスキーマを実行する
        [Fact]
        public void SchemaRunsAgainOnADatabaseThatAlreadyHasIt()
        {
            using (var mdb = new Mdb(true))
            using (var ldb = new Ldb(true))
            {
                // Runs each schema script again on databases that already have its tables; the
                // test passes only if no exception is thrown.
                mdb.Sql = File.ReadAllText(Util.GetBasePath("schema/media-2.db.sql"));
                mdb.Execute();
                ldb.Sql = File.ReadAllText(Util.GetBasePath("schema/log.db.sql"));
                ldb.Execute();
            }
        }
    }
}
