/*
 * Dispatches an API request by name to a public method of the concrete subclass. Whatever happens,
 * it answers with a JSON body built from ret, whose code and message report success or failure.
 */
using System;
using System.Net;
using System.Text;
using Codeplex.Data;
using System.Reflection;

namespace MediaIndex
{
    abstract class WebApiBase : WebTask
    {
        protected WebApiData ret = new WebApiData();

        protected WebApiBase(HttpListenerContext con) : base(con)
        {

        }

        public override void Run()
        {
            // The second path segment names the method, e.g. /api/GetTable calls GetTable; the
            // first segment is ignored.
            string[] url = con.Request.Url.AbsolutePath.Split(new char[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            Execute(url[1]);
        }

        void Execute(string func)
        {
            try
            {
                // DeclaredOnly limits calls to methods declared on the subclass itself, so Run and
                // inherited members cannot be invoked. No arguments are passed, so a method with
                // parameters does not bind and raises MissingMethodException.
                var type = this.GetType();
                //WebApi 自身のメソッドだけを呼ぶ
                type.InvokeMember(func, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly |
                    BindingFlags.InvokeMethod, null, this, null);
            }
            catch (TargetInvocationException e)
            {
                // Exceptions thrown inside the invoked method arrive wrapped; only the inner
                // message is reported, and it is not logged.
                ret.SetCode(1, e.InnerException.Message);
            }
            catch (MissingMethodException)
            {
                ret.SetCode(1, "指定されたWeb Apiはありません。" + func);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                ret.SetCode(1, e.Message);
            }

            try
            {
                // Status is 200 even on failure, so callers read code and message. The CORS header
                // allows only localhost on the configured web port.
                con.Response.Headers["Access-Control-Allow-Origin"] = "http://localhost:{0}".Formatex(AppState.Main["web.port"]);

                string json = DynamicJson.Serialize(ret);
                var buf = Encoding.UTF8.GetBytes(json);
                con.Response.SendChunked = false;
                con.Response.ContentLength64 = buf.Length;
                con.Response.ContentType = "application/json";
                con.Response.StatusCode = 200;
                con.Response.OutputStream.Write(buf, 0, buf.Length);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
            }
        }
    }

    class WebApiData
    {
        public int code { get; set; }
        public string message { get; set; }
        public object data1 { get; set; }

        public WebApiData()
        {
            SetCode(0, "");
        }

        public void SetCode(int code, string message)
        {
            this.code = code;
            this.message = message;
        }
    }
}
