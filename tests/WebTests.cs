/*
 * Exercises the web server through the shared App fixture: static pages, JSON API methods called
 * with app.Api, and thumbnail, book page and download URLs fetched with app.Get, with the
 * resulting database rows checked afterwards. Media added through Add goes through a full index
 * and scan, so it has an id and thumbnails before any request. Shared settings such as sql.exec
 * are set back right after use because other tests share the same App.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace MediaIndex.Tests
{
    // Webサーバー: ページ、JSON API、サムネイル、本のページ、ダウンロード
    public class WebTests : IClassFixture<App>
    {
        readonly App app;
        public WebTests(App app) { this.app = app; }

        // テストのフォルダに置いてインデックスし、その id を返す
        long Add(string path)
        {
            // Indexes the whole library, not just this file, then looks up the row by exact path,
            // so the path must lie inside app.Library.
            app.IndexAndScan();
            return (long)app.Row("select id from media where path = '" + path + "'")[0];
        }

        [Fact]
        public void PageIsServedAndMissingFilesAnswer404()
        {
            var res = app.Get("/");
            Assert.Equal("text/html; charset=utf-8", res.ContentType);
            Assert.Contains("GetTable", Encoding.UTF8.GetString(res.Body));
            Assert.Equal(HttpStatusCode.NotFound, app.Get("/nothing.html").Status);
        }

        [Fact]
        public void EncodedPathsOutsideWwwrootAnswer404()
        {
            // The double percent-encoding hides a relative path to the user folder's main.def; the
            // server must not resolve it outside wwwroot and must answer 404.
            Assert.Equal(HttpStatusCode.NotFound, app.Get("/%252e%252e%252fuser%252fmain.def").Status);
        }

        [Fact]
        public void GetTableAnswersRowsAndErrors()
        {
            // data1 holds rows as arrays, so [0][1] is the second column of the first row.
            var ok = app.Api("GetTable", "sql", "select srandom(1, 2), 'あ'");
            Assert.Equal(0, (int)ok["code"]);
            Assert.Equal("あ", (string)ok["data1"][0][1]);
            Assert.Equal("指定されたWeb Apiはありません。Nothing", (string)app.Api("Nothing")["message"]);
            var bad = app.Api("GetTable", "sql", "selec");
            Assert.Equal(1, (int)bad["code"]);
            Assert.Contains("syntax error", (string)bad["message"]);
            Assert.Equal("パラメータ 'sql' がありません。", (string)app.Api("GetTable")["message"]);
        }

        // GetTable と GetLog は読むだけ。WebApi のほかのメソッドは呼べず、答えはこのサーバーのページにだけ見せる
        [Fact]
        public void ApiOnlyReadsAndAnswersOnlyItsOwnPage()
        {
            // Writes through GetTable and GetLog fail with code 1 and leave both tables unchanged.
            Assert.Equal(1, (int)app.Api("GetTable", "sql", "insert into media values(90002, '/y', 'y', 0, 0, 0, 0, -1, 0, 'etc', '', '', '', '', '')")["code"]);
            Assert.Null(app.Row("select id from media where id = 90002"));
            Assert.Equal(1, (int)app.Api("GetLog", "sql", "delete from log")["code"]);
            Assert.NotNull(app.Log("select rowid from log"));
            Assert.Equal("指定されたWeb Apiはありません。GetType", (string)app.Api("GetType")["message"]);
            // The Access-Control-Allow-Origin header must be the server's own origin, built from
            // web.port.
            Assert.Equal("http://localhost:" + AppState.Main["web.port"], app.Get("/api/GetTagList").AllowOrigin);
        }

        [Fact]
        public void ExecSqlRunsOnlyWhenAllowed()
        {
            app.Api("ExecSql", "sql", "insert into media values(90001, '/x', 'x', 0, 0, 0, 0, -1, 0, 'etc', '', '', '', '', '')");
            Assert.Null(app.Row("select id from media where id = 90001"));
            // The setting is switched back to deny right away so other tests sharing the fixture
            // see the default.
            AppState.Main["sql.exec"] = "allow";
            app.Api("ExecSql", "sql", "insert into media values(90001, '/x', 'x', 0, 0, 0, 0, -1, 0, 'etc', '', '', '', '', '')");
            AppState.Main["sql.exec"] = "deny";
            Assert.NotNull(app.Row("select id from media where id = 90001"));
        }

        [Fact]
        public void KeywordAndTagListsRoundTrip()
        {
            Assert.Equal(0, (int)app.Api("SetKeywordList", "text", "一\ntwo")["code"]);
            Assert.Equal("一,two", string.Join(",", app.Api("GetKeywordList")["data1"]));
            app.Api("SetTagList", "text", "a\nb\nc");
            Assert.Equal("a,b,c", string.Join(",", app.Api("GetTagList")["data1"]));
        }

        [Fact]
        public void SetTagAndSetCommentStoreText()
        {
            var id = Add(Media.Image(app.Library, "tagged.png", 10, 10, Color.Red)).ToString();
            Assert.Equal(0, (int)app.Api("SetTag", "id", id, "tags", "a\nb")["code"]);
            Assert.Equal("タグに '<' と '>' は使用できません。", (string)app.Api("SetTag", "id", id, "tags", "a<b")["message"]);
            app.Api("SetComment", "id", id, "text", "良い写真");
            var row = app.Row("select tag, comment from media where id = " + id);
            // Tags sent one per line are stored as adjacent <name> tokens.
            Assert.Equal("<a><b>", (string)row[0]);
            Assert.Equal("良い写真", (string)row[1]);
        }

        [Fact]
        public void PlayStartsThePlayerAndSetPlayDataCounts()
        {
            var clip = Media.Video(app.Library, "play.mp4");
            var id = Add(clip).ToString();
            // The .mp4 rule runs /bin/cp with {media} replaced by the file path, so a play shows
            // up as a copy at clip.played; the .ts rule names a program that does not exist.
            File.WriteAllText(Util.GetUserPath("player.def"), "*.mp4=/bin/cp?{media} " + clip + ".played\r\n*.ts=/no/player?{media}\r\n");
            AppState.Reload();
            Assert.Equal(0, (int)app.Api("Play", "path", clip)["code"]);
            App.Wait(() => File.Exists(clip + ".played"));
            Assert.Equal("指定されたアプリがありません。設定を確認してください。 /no/player", (string)app.Api("Play", "path", Path.Combine(app.Library, "a.ts"))["message"]);
            // パスの " で引数が切れない。管理フォルダの外は開かない
            File.Delete(clip + ".played");
            // A name with double quotes must reach cp as one argument; the copy's contents prove
            // the whole path was passed.
            var quoted = Path.Combine(app.Library, "a \"b\".mp4");
            File.WriteAllText(quoted, "引用符");
            Assert.Equal(0, (int)app.Api("Play", "path", quoted)["code"]);
            App.Wait(() => File.ReadAllText(clip + ".played") == "引用符");
            File.Delete(quoted);
            var outside = Path.Combine(Media.TempDir(), "outside.mp4");
            Assert.Equal("管理フォルダの外のファイルは開けません。" + outside, (string)app.Api("Play", "path", outside)["message"]);
            // SetPlayData must raise count to 1 and set a positive playtime.
            app.Api("SetPlayData", "id", id);
            var row = app.Row("select count, playtime from media where id = " + id);
            Assert.Equal(1, (int)row[0]);
            Assert.True((long)row[1] > 0);
        }

        [Fact]
        public void ScanAndClearScanDataRedoTheScan()
        {
            // 登録されていない id のスキャンが失敗しても、スキャンのタスクは終わる
            app.Api("Scan", "id", "99999");
            // Waiting for idle scanners shows that a scan of an unknown id still finishes.
            App.Wait(App.ScannersIdle);
            var id = Add(Media.Image(app.Library, "rescan.png", 10, 10, Color.Red));
            var thumb = AppState.ThumbInfoList[0].GetPath((int)id);
            File.Delete(thumb);
            Assert.Equal(0, (int)app.Api("Scan", "id", id.ToString())["code"]);
            App.Wait(() => File.Exists(thumb) && app.Row("select tag from media where id = " + id)[0].ToString() == "" && App.ScannersIdle());

            Assert.Equal(0, (int)app.Api("ClearScanData")["code"]);
            // ClearScanData removes the thumbnail folder and resets rows to length -1 with tag
            // "<!>"; the update below strips "<!>" again so other tests do not see it.
            Assert.False(Directory.Exists(Util.GetThumbPath()));
            var row = app.Row("select length, tag from media where id = " + id);
            Assert.Equal(-1, (int)row[0]);
            Assert.Equal("<!>", (string)row[1]);
            using (var mdb = new Mdb(true))
            {
                mdb.Sql = "update media set tag = replace(tag, '<!>', '')";
                mdb.Execute();
            }
        }

        [Fact]
        public void ThumbnailsAndTheErrorImageAreServed()
        {
            var id = Add(Media.Image(app.Library, "thumb.png", 10, 10, Color.Red));
            foreach (var key in new[] { "small", "large" })
            {
                // ThumbInfo built from the configured value for the key gives the grid size the
                // served image must have.
                var t = new ThumbInfo(AppState.Thumb[key]);
                using (var img = new Bitmap(new MemoryStream(app.Get("/thumb/" + key + "/" + id).Body)))
                    Assert.Equal(new Size(t.Width * t.Col, t.Height * t.Row), img.Size);
                // A request without an id is answered with a JPEG error image, and error.jpg must
                // then exist in that kind's thumbnail folder.
                var error = app.Get("/thumb/" + key + "/");
                Assert.Equal("image/jpeg", error.ContentType);
                Assert.True(File.Exists(Path.Combine(Util.GetThumbPath(), AppState.Thumb[key], "error.jpg")));
            }
        }

        [Theory]
        [InlineData(".zip")]
        [InlineData(".7z")]
        public void BookPagesAreServedWithCaching(string ext)
        {
            var dir = Media.TempDir();
            var id = Add(Media.Book(app.Library, "pages" + ext, Media.Image(dir, "1.png", 10, 10, Color.Red), Media.Image(dir, "2.jpg", 10, 10, Color.Blue))).ToString();
            // Pages are zero-based: page 1 is the second file, 2.jpg, served byte for byte;
            // resending its ETag gives 304, and index 2 is past the end, so 404.
            Assert.Equal(2, (int)app.Api("GetBookLength", "id", id)["data1"]);
            var page = app.Get("/book/" + id + "/1");
            Assert.Equal("image/jpeg", page.ContentType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "2.jpg")), page.Body);
            Assert.Equal(HttpStatusCode.NotModified, app.Get("/book/" + id + "/1", page.ETag).Status);
            Assert.Equal(HttpStatusCode.NotFound, app.Get("/book/" + id + "/2").Status);
        }

        [Fact]
        public void DownloadSendsTheFile()
        {
            var path = Path.Combine(app.Library, "file.txt");
            File.WriteAllText(path, "ダウンロード");
            var id = Add(path);
            // The download body must equal the file's bytes exactly.
            Assert.Equal(File.ReadAllBytes(path), app.Get("/download/" + id).Body);
        }
    }
}
