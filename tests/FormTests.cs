/*
 * Tests drive SetupForm and its two add dialogs on the shared UI thread, reaching their private
 * fields and click handlers by reflection. They then check the .def files under user/ and the
 * settings loaded into AppState. All FormTests share one App and its user/ folder, so settings
 * written by one test stay for the next. ExitTests gets its own App, closes its MainForm and
 * checks that the web server is gone and the newest log row is the exit message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MediaIndex.Tests
{
    // 設定画面と追加画面、ログ
    public class FormTests : IClassFixture<App>
    {
        readonly App app;
        public FormTests(App app) { this.app = app; }

        static T Get<T>(object form, string name)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Searches the form's own type and then one base class only; a field declared further
            // up leaves f null and throws.
            var f = form.GetType().GetField(name, flags) ?? form.GetType().BaseType.GetField(name, flags);
            return (T)f.GetValue(form);
        }

        // 設定画面の「追加...」
        static void ClickLink(SetupForm setup, string handler)
        {
            // Calls the handler with a null sender and null event arguments, as a link click
            // would; it stores the add dialog in a field that Get then reads.
            typeof(SetupForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(setup, new object[] { null, null });
        }

        [Fact]
        public void AddedLinesReachTheBoxesAndOkWritesOnlyChangedFilesAndReloads()
        {
            var folder = File.ReadAllText(Util.GetUserPath("folder.def"));
            App.OnUi(() =>
            {
                var setup = new SetupForm();
                setup.Show();
                Assert.Equal(File.ReadAllText(Util.GetUserPath("mediatype.def")), Get<TextBox>(setup, "mediaTypeBox").Text);

                ClickLink(setup, "mediaTypeAddButton_LinkClicked");
                var typeForm = Get<MediaTypeAddForm>(setup, "mediaTypeAddForm");
                Get<TextBox>(typeForm, "fileBox").Text = "*.webm";
                Get<ComboBox>(typeForm, "typeBox").Text = "video/ds";
                Get<Button>(typeForm, "addButton").PerformClick();
                // The add button closes and disposes the dialog after handing its line to the
                // setup box.
                Assert.True(typeForm.IsDisposed);

                ClickLink(setup, "playerAddButton_LinkClicked");
                var playerForm = Get<PlayerAddForm>(setup, "playerAddForm");
                Get<TextBox>(playerForm, "fileBox").Text = "*.webm";
                Get<TextBox>(playerForm, "appBox").Text = "/usr/bin/mpv";
                Get<Button>(playerForm, "addButton").PerformClick();

                // Added lines go to the front of each box with CRLF endings, and the player line
                // gets ?{media} appended to the app path.
                Assert.StartsWith("*.webm=video/ds\r\n", Get<TextBox>(setup, "mediaTypeBox").Text);
                Assert.StartsWith("*.webm=/usr/bin/mpv?{media}\r\n", Get<TextBox>(setup, "playerBox").Text);
                Get<Button>(setup, "acceptButton").PerformClick();
                Assert.True(setup.IsDisposed);
            });
            // AppState holds the new lines right after OK, so OK reloads the settings.
            Assert.Equal("video/ds", AppState.MediaType["*.webm"]);
            Assert.Equal("/usr/bin/mpv?{media}", AppState.Player["*.webm"]);
            Assert.Equal(folder, File.ReadAllText(Util.GetUserPath("folder.def")));
        }

        // 読めなかった設定ファイルがあれば、空の箱で上書きさせない
        [Fact]
        public void OkIsRefusedWhenASettingsFileCannotBeRead()
        {
            var player = File.ReadAllText(Util.GetUserPath("player.def"));
            // With folder.def moved away, the SetupForm constructor fails to read it and shows a
            // message box.
            File.Move(Util.GetUserPath("folder.def"), Util.GetUserPath("folder.bak"));
            SetupForm setup = null;
            // BeginOnUi is used because the constructor blocks on that modal box; the Wait loop
            // closes the box, found by its type name, until the constructor has finished and setup
            // is set.
            App.BeginOnUi(() => setup = new SetupForm());
            // 読み込みの失敗を知らせるメッセージボックスを閉じる
            App.Wait(() =>
            {
                App.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")?.Close());
                return setup != null;
            });
            // The file is back before OK, so any refusal comes from the earlier failed read.
            File.Move(Util.GetUserPath("folder.bak"), Util.GetUserPath("folder.def"));
            App.OnUi(() =>
            {
                setup.Show();
                var box = Get<TextBox>(setup, "playerBox");
                box.Text = "*.mkv=/usr/bin/mpv?{media}";
                // Setting Text from code clears Modified, so it must be set again for the box to
                // count as changed.
                box.Modified = true;
                Get<Button>(setup, "acceptButton").PerformClick();
                // OK was refused and left the form open, so it is closed here.
                setup.Close();
            });
            Assert.Equal(player, File.ReadAllText(Util.GetUserPath("player.def")));
        }

        [Fact]
        public void CancelWritesNothing()
        {
            var before = File.ReadAllText(Util.GetUserPath("folder.def"));
            App.OnUi(() =>
            {
                var setup = new SetupForm();
                setup.Show();
                ClickLink(setup, "mediaTypeAddButton_LinkClicked");
                // Cancel in the add dialog must leave mediaTypeBox as it was read from
                // mediatype.def.
                Get<Button>(Get<MediaTypeAddForm>(setup, "mediaTypeAddForm"), "cancelButton").PerformClick();
                Assert.Equal(File.ReadAllText(Util.GetUserPath("mediatype.def")), Get<TextBox>(setup, "mediaTypeBox").Text);
                var box = Get<TextBox>(setup, "folderBox");
                box.Text = "/elsewhere";
                box.Modified = true;
                // Cancel must close the form without writing the changed folderBox.
                Get<Button>(setup, "cancelButton").PerformClick();
                Assert.True(setup.IsDisposed);
            });
            Assert.Equal(before, File.ReadAllText(Util.GetUserPath("folder.def")));
        }

        // Mono の TextBox は Enter を "\n" で入れる。テキストエディタで書いた .def も同じ
        [Fact]
        public void LinesEndedWithLfAreUsedAfterOk()
        {
            App.OnUi(() =>
            {
                var setup = new SetupForm();
                setup.Show();
                var types = Get<TextBox>(setup, "mediaTypeBox");
                // Every added line ends with LF only, the way Mono's TextBox enters Enter.
                types.AppendText("*.tsx=etc\n*.foo=ignore\n");
                types.Modified = true;
                var folders = Get<TextBox>(setup, "folderBox");
                folders.Text = app.Library + "\n/tmp\n";
                folders.Modified = true;
                Get<Button>(setup, "acceptButton").PerformClick();
            });
            Assert.Equal("etc", AppState.MediaType["*.tsx"]);
            Assert.Equal("ignore", AppState.MediaType["*.foo"]);
            // The trailing LF must not add an empty folder entry.
            Assert.Equal(new[] { app.Library, "/tmp" }, AppState.Folder);
        }

        [Fact]
        public void LogRowsAreReadAndCleared()
        {
            MediaIndex.Log.Alert("テストの警告");
            Assert.Equal("alert", (string)app.Log("select level from log where message = 'テストの警告'")[0]);
            Assert.Equal(0, (int)app.Api("ClearLog")["code"]);
            // group_concat joins every message, so this passes only if ClearLog left a single row,
            // its own notice.
            Assert.Equal("ログをクリアしました。", (string)app.Log("select group_concat(message) from log")[0]);
        }
    }

    // 終了すると Webサーバーが止まり、ログに終了の行が残る
    public class ExitTests : IClassFixture<App>
    {
        readonly App app;
        public ExitTests(App app) { this.app = app; }

        [Fact]
        public void ClosingTheMainFormStopsTheWebServerAndLogsTheEnd()
        {
            // BeginOnUi returns at once, and Wait polls until the form has gone.
            App.BeginOnUi(app.Form.Close);
            App.Wait(() => app.Form.IsDisposed);
            // With the server stopped, the refused connection has no response, so Get lets the
            // WebException through.
            Assert.Throws<System.Net.WebException>(() => app.Get("/"));
            // The web API is down, so the log database is read directly, newest row first by
            // rowid.
            using (var ldb = new Ldb(true))
            {
                ldb.Sql = "select message from log order by rowid desc";
                Assert.EndsWith("を終了しました。", (string)ldb.GetData());
            }
        }
    }
}
