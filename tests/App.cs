/*
 * Runs MediaIndex against a fresh user/ folder so tests can reach it over its web server. The
 * constructor works in a fixed order: it makes the base path the current directory, wipes and
 * recreates user/, picks a free loopback port, and writes main.def with that port and folder.def
 * with a new temporary Library folder. It then creates MainForm on the one shared UI thread and
 * polls until GET / answers 200. Api, Row and Log build on Get, and IndexAndScan combines them
 * with Wait.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MediaIndex.Tests
{
    // MediaIndex.exe の MainForm をメッセージループのあるスレッドで動かす。
    // user/ は main.def (空いているポート) と folder.def (テストのフォルダ) だけを置いて始める
    public class App : IDisposable
    {
        public readonly string Library = Media.TempDir();
        internal MainForm Form;
        readonly int port;

        public App()
        {
            Environment.CurrentDirectory = Util.GetBasePath();
            if (Directory.Exists(Util.GetUserPath())) Directory.Delete(Util.GetUserPath(), true);
            Directory.CreateDirectory(Util.GetUserPath());
            // Binding to port 0 lets the system choose a free port; the listener is stopped again
            // so MainForm's web server can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Only the exact text web.port=8080 is replaced; every other default setting is copied
            // unchanged.
            File.WriteAllText(Util.GetUserPath("main.def"), File.ReadAllText(Util.GetBasePath("default/main.def")).Replace("web.port=8080", "web.port=" + port));
            File.WriteAllText(Util.GetUserPath("folder.def"), Library + "\r\n");
            OnUi(() =>
            {
                Form = new MainForm();
                Form.Show();
            });
            // Get throws while the server is still starting, and Wait counts that as not yet done.
            Wait(() => Get("/").Status == HttpStatusCode.OK);
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) OnUi(Form.Close);
        }

        // Mono の Windows Forms は UI のスレッドが替わると同期コンテキストが働かないので、
        // メッセージループのスレッドを1つだけ動かして、すべての MainForm をそこで作る
        static readonly Control ui = StartUi();

        /// <summary>
        /// Waiting on ready makes sure the control's handle exists before Invoke is called on it;
        /// the background flag keeps this thread from holding the test process open.
        /// </summary>
        static Control StartUi()
        {
            Control control = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return control;
        }

        public static void OnUi(Action action)
        {
            // Invoke blocks until the action has run; BeginOnUi returns at once, for actions that
            // would block, such as showing a modal message box.
            ui.Invoke(action);
        }

        public static void BeginOnUi(Action action)
        {
            ui.BeginInvoke(action);
        }

        // 答えを読み終えて閉じる (つながりを残さない)
        public Reply Get(string path, string ifNoneMatch = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + path);
            if (ifNoneMatch != null) req.Headers["If-None-Match"] = ifNoneMatch;
            HttpWebResponse res;
            // A status such as 304 or 404 throws a WebException carrying the response, and that
            // response is returned as a Reply; an error with no response, such as a refused
            // connection, passes to the caller.
            try
            {
                res = (HttpWebResponse)req.GetResponse();
            }
            catch (System.Net.WebException e) when (e.Response != null)
            {
                res = (HttpWebResponse)e.Response;
            }
            using (res)
            using (var ms = new MemoryStream())
            {
                res.GetResponseStream().CopyTo(ms);
                return new Reply { Status = res.StatusCode, ContentType = res.ContentType, ETag = res.Headers["ETag"], AllowOrigin = res.Headers["Access-Control-Allow-Origin"], Body = ms.ToArray() };
            }
        }

        public class Reply
        {
            public HttpStatusCode Status;
            public string ContentType, ETag, AllowOrigin;
            public byte[] Body;
        }

        // /api/name?query を呼んで、答えの JSON を返す。values は名前と値の組
        public JObject Api(string name, params string[] values)
        {
            var q = new StringBuilder();
            // Values come as name and value pairs, so an odd count throws
            // IndexOutOfRangeException; only values are escaped, e.g. ("sql", "select 1") gives
            // ?sql=select%201.
            for (int i = 0; i < values.Length; i += 2)
                q.Append(i == 0 ? "?" : "&").Append(values[i]).Append('=').Append(Uri.EscapeDataString(values[i + 1]));
            return JObject.Parse(Encoding.UTF8.GetString(Get("/api/" + name + q).Body));
        }

        // GetTable の最初の行
        public JArray Row(string sql)
        {
            var rows = (JArray)Api("GetTable", "sql", sql)["data1"];
            return rows.Count == 0 ? null : (JArray)rows[0];
        }

        public static void Wait(Func<bool> done, int seconds = 60)
        {
            // Polls every 200 ms until the deadline, counting an exception as not done; the last
            // check runs outside the catch, so a false result or an exception there fails the
            // test.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                try
                {
                    if (done()) return;
                }
                catch (Exception)
                {
                }
            }
            Assert.True(done());
        }

        // インデックス更新 (とそのあとのスキャン) が終わるまで待つ
        public void IndexAndScan()
        {
            const string done = "select count(*) from log where message like 'インデックス完了%'";
            // Existing completion rows are counted first so an earlier index run cannot end the
            // wait; it ends only when a new row appears, no media tag contains <!>, and no scanner
            // task is left.
            var count = (long)Log(done)[0];
            Assert.Equal(0, (int)Api("StartIndex")["code"]);
            Wait(() => (long)Log(done)[0] > count && Row("select id from media where tag like '%<!>%'") == null && ScannersIdle());
        }

        // スキャンのタスクがすべて終わった
        public static bool ScannersIdle()
        {
            // Reads Scanner's private static taskCount by reflection; if that field is renamed,
            // this throws NullReferenceException.
            return (int)typeof(Scanner).GetField("taskCount", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) == 0;
        }

        // GetLog の最初の行
        public JArray Log(string sql)
        {
            var rows = (JArray)Api("GetLog", "sql", sql)["data1"];
            return rows.Count == 0 ? null : (JArray)rows[0];
        }
    }
}
