/*
 * Static logger over one shared Ldb connection. Open must run before any message is stored, and
 * Close ends storage. The same lock guards Open, Close and every write, so writes from several
 * threads go one at a time. Each level method adds one row holding the local time, the level name
 * and the message.
 */
using System;

namespace MediaIndex
{
    /// <summary>
    /// log.db の log テーブルへ1回の呼び出しを1行書く。どのスレッドからも呼べる
    /// </summary>
    static class Log
    {
        static Ldb ldb;
        static object lockObj = new object();

        public static void Open()
        {
            lock (lockObj)
            {
                ldb = new Ldb(true);
            }
        }

        public static void Close()
        {
            lock (lockObj)
            {
                // Needs an earlier Open, because ldb is null otherwise.
                ldb.Dispose();
                ldb = null;
            }
        }

        public static void Info(string message) { Write("info", message); }
        public static void Alert(string message) { Write("alert", message); }
        public static void Error(string message) { Write("error", message); }
        public static void Debug(string message) { Write("debug", message); }

        //開いていないときは書かない
        static void Write(string level, string message)
        {
            lock (lockObj)
            {
                if (ldb != null)
                {
                    ldb.Sql = "insert into log values(?, ?, ?)";
                    // The three values fill the three columns in table order. A null message is
                    // stored as an empty string.
                    ldb.Execute(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), level, message ?? "");
                }
            }
        }
    }
}
