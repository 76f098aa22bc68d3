/*
 * Serves thumbnails and original media files through WebFile.SendFile, and converts text with the
 * Japanese IME over COM. WebThumb maps /x/size/id to a stored thumbnail path and falls back to a
 * generated blank error image when the id is not a number. WebDownload maps /x/id to the media's
 * file path from the database. Yomi wraps the IFELanguage COM interface: construct it once, call
 * Conv as needed, then Dispose to close the IME.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MediaIndex
{
    class WebThumb : WebFile
    {
        public WebThumb(HttpListenerContext con) : base(con)
        {

        }

        public override void Run()
        {
            string[] url = con.Request.Url.AbsolutePath.Split(new char[] { '/' },
               StringSplitOptions.RemoveEmptyEntries);

            var path = GetThumbPath(url);
            SendFile(path);
        }

        private string GetThumbPath(string[] url)
        {
            // The second segment is a key into AppState.Thumb; the looked-up value is used as the
            // size for both the thumbnail and the error-image path.
            var size = AppState.Thumb[url[1]];
            int id;
            // A missing or non-numeric id, e.g. /thumb/s/abc, does not fail; it gets the error
            // image instead.
            if (int.TryParse(url.Length > 2 ? url[2] : "", out id))
            {
                return Util.GetThumbPath(id, size);
            }
            return CreateErrorImage(size);
        }

        string GetErrorImagePath(string size)
        {
            return Path.Combine(Util.GetThumbPath(), size, "error.jpg");
        }

        string CreateErrorImage(string size)
        {
            var path = GetErrorImagePath(size);
            // The static lock makes the exists check and the creation one step, so concurrent
            // requests create each size's error image only once; after that the file is reused.
            lock (lockObj)
            {
                if (!File.Exists(path))
                {
                    var t = new ThumbInfo(size);
                    // The blank image covers a grid of Col by Row thumbnails, e.g. Width 160, Col
                    // 4, Height 90, Row 3 gives 640 by 270 pixels.
                    var b = new Bitmap(t.Width * t.Col, t.Height * t.Row);

                    var dir = Path.GetDirectoryName(path);
                    // ClearScanData deletes the whole thumbnail folder, so the size folder is
                    // created again when missing.
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    Util.SaveJpeg(b, path, 50);
                }
            }
            return path;
        }

        static object lockObj = new object();
    }

    class WebDownload : WebFile
    {
        public WebDownload(HttpListenerContext con) : base(con)
        {

        }

        public override void Run()
        {
            string[] url = con.Request.Url.AbsolutePath.Split(new char[] { '/' },
               StringSplitOptions.RemoveEmptyEntries);

            var path = IdToPath(url);
            SendFile(path);
        }

        private string IdToPath(string[] url)
        {
            // Needs at least /x/id. An id with no media row gives 404; otherwise the file path
            // from the database is sent.
            if (url.Length < 2)
            {
                throw new Exception("IDを指定してください。");
            }
            int id = url[1].ToInt();
            using (var mdb = new Mdb(true))
            {
                var media = Media.Create(mdb, id);
                if (media == null)
                {
                    throw new WebException(HttpStatusCode.NotFound);
                }
                return media.Path;
            }
        }
    }

    #region IMEの仮名変換
    class Yomi : IDisposable
    {
        IFELanguage lang;
        Dictionary<string, string> dic = new Dictionary<string, string>();

        public Yomi()
        {
            Type type;
            try
            {
                // The IME is looked up by ProgID; the catch below resolves the same name as a .NET
                // type instead.
                type = Type.GetTypeFromProgID("MSIME.Japan");
            }
            catch (NotImplementedException)
            {
                //COM がない (Mono) ときは同じ名前のクラス
                type = Type.GetType("MSIME.Japan");
            }
            // If the created object does not implement IFELanguage, the as cast yields null and
            // construction fails.
            lang = Activator.CreateInstance(type) as IFELanguage;
            if (lang == null)
            {
                throw new Exception("かな変換の初期化に失敗しました。");
            }
            // Open must succeed before Conv is used; a nonzero HRESULT becomes the matching
            // exception.
            var hr = lang.Open();
            if (hr != 0)
                throw Marshal.GetExceptionForHR(hr);
        }

        public string Conv(string src)
        {
            string result = null;
            // Inputs under 100 characters are converted in one GetPhonetic call with start 1 and
            // length -1.
            if (src.Length < 100)
            {
                    int hr = lang.GetPhonetic(src, 1, -1, out result);
                    if (hr != 0)
                        throw Marshal.GetExceptionForHR(hr);
            }
            else
            {
                //長いと違う結果になるのでしょうがないから分割する...
                string buf = "";
                // Longer input is cut after each separator, and the separator stays at the end of
                // its chunk: "ab(cd) ef" is converted as "ab(", "cd)", " " and "ef", and the
                // results are joined in order.
                for (int i = 0; i < src.Length; i++)
                {
                    buf += src[i];
                    //スペース、ハイフン、カッコで分割する
                    if (src[i] != ' '
                        && src[i] != '('
                        && src[i] != ')'
                        && src[i] != '-'
                        && src[i] != '\\'
                        && src[i] != '['
                        && src[i] != ']'
                        && src[i] != '　')
                    {
                        continue;
                    }
                    string res;
                    int hr = lang.GetPhonetic(buf, 1, -1, out res);
                    if (hr != 0)
                        throw Marshal.GetExceptionForHR(hr);

                    result += res;
                    buf = "";
                }
                // The text after the last separator is converted last; it is empty when the input
                // ends with a separator.
                int hr2 = lang.GetPhonetic(buf, 1, -1, out buf);
                if (hr2 != 0)
                    throw Marshal.GetExceptionForHR(hr2);
                result += buf;
            }
            return result;
        }

        public void Dispose()
        {
            lang.Close();
        }

        /// <summary>
        /// The method order mirrors the native COM interface's vtable, so members stay in this
        /// order, including ones Yomi does not call.
        /// </summary>
        [
        ComImport,
        Guid("019F7152-E6DB-11d0-83C3-00C04FDDB82E"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
        ]
        public interface IFELanguage
        {
            int Open();
            int Close();
            int GetJMorphResult(uint dwRequest, uint dwCMode, int cwchInput, [MarshalAs(UnmanagedType.LPWStr)] string pwchInput, IntPtr pfCInfo, out object ppResult);
            int GetConversionModeCaps(ref uint pdwCaps);
            int GetPhonetic([MarshalAs(UnmanagedType.BStr)] string @string, int start, int length, [MarshalAs(UnmanagedType.BStr)] out string result);
            int GetConversion([MarshalAs(UnmanagedType.BStr)] string @string, int start, int length, [MarshalAs(UnmanagedType.BStr)] out string result);
        }
    }
    #endregion
}
