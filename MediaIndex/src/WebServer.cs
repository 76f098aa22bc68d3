/*
 * Runs an HttpListener on localhost at the configured port. Run blocks and hands each request to
 * its own task. Stop closes the listener, which makes the waiting GetContext throw and Run return.
 * Answer picks a WebTask by the first path segment and runs it. A WebException becomes its status
 * code, and any other exception becomes a logged 500. The response is closed in every case.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace MediaIndex
{
    /// <summary>
    /// http://localhost:(main.def の web.port)/ の Webサーバー。最初のパスで答える処理を選ぶ
    /// </summary>
    static class WebServer
    {
        static HttpListener listener;

        //Stop() まで要求を受ける
        public static void Run()
        {
            var prefix = "http://localhost:{0}/".Formatex(AppState.Main["web.port"]);
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Log.Info("Webサーバーを開始しました。" + prefix);
            while (true)
            {
                HttpListenerContext con;
                try
                {
                    con = listener.GetContext();
                }
                catch (Exception)
                {
                    //停止した
                    return;
                }
                // con is declared inside the loop, so each task captures its own context.
                Task.Factory.StartNew(() => Answer(con));
            }
        }

        public static void Stop()
        {
            if (listener != null)
            {
                listener.Close();
            }
        }

        static void Answer(HttpListenerContext con)
        {
            try
            {
                CreateTask(con).Run();
            }
            catch (WebException e)
            {
                con.Response.StatusCode = (int)e.StatusCode;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                con.Response.StatusCode = 500;
            }
            finally
            {
                try
                {
                    // Errors from Close are ignored, for example when the output is already closed
                    // or the client has gone.
                    con.Response.Close();
                }
                catch
                {
                }
            }
        }

        static WebTask CreateTask(HttpListenerContext con)
        {
            // Empty segments are dropped, so //api/x and /api/x both pick WebApi. / and any
            // unknown first segment fall back to WebFile.
            var url = con.Request.Url.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            switch (url.Length > 0 ? url[0] : "")
            {
                case "api": return new WebApi(con);
                case "thumb": return new WebThumb(con);
                case "book": return new WebBook(con);
                case "download": return new WebDownload(con);
                default: return new WebFile(con);
            }
        }
    }
}
