/*
 * Base of the request handlers. It keeps the listener context for Run and reads query values. The
 * one-argument GetQuery throws when the parameter is absent, and the two-argument one returns the
 * default instead.
 */
using System;
using System.Net;

namespace MediaIndex
{
    /// <summary>
    /// Webサーバーへの1つの要求に答える処理の基底クラス
    /// </summary>
    abstract class WebTask
    {
        protected HttpListenerContext con;

        protected WebTask(HttpListenerContext con)
        {
            this.con = con;
        }

        public abstract void Run();

        public string GetQuery(string name)
        {
            var value = con.Request.QueryString[name];
            if (value == null)
            {
                throw new Exception("パラメータ '{0}' がありません。".Formatex(name));
            }
            return value;
        }

        public string GetQuery(string name, string def)
        {
            return con.Request.QueryString[name] ?? def;
        }
    }
}
