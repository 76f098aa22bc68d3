/*
 * Serves static files for the web server. Run maps the URL path to a file under wwwroot, with the
 * empty path giving index.html. SendFile writes the file with a content type chosen by extension,
 * a Last-Modified header and an ETag. Subclasses reuse SendFile, GetContentType and GetMD5. A
 * missing file or a path outside the root becomes a WebException carrying 404.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MediaIndex
{
    /// <summary>
    /// ファイルを送る。このクラス自身は wwwroot のファイルを送る (/ は index.html)
    /// </summary>
    class WebFile : WebTask
    {
        public WebFile(HttpListenerContext con) : base(con)
        {

        }

        public override void Run()
        {
            var path = Uri.UnescapeDataString(con.Request.Url.AbsolutePath).TrimStart('/');
            var root = Util.GetWwwRootPath() + Path.DirectorySeparatorChar;
            // GetFullPath resolves .. segments, so /../x ends up outside root and fails the check.
            // root ends with a separator, so a sibling folder such as wwwroot2 does not pass.
            var file = Path.GetFullPath(root + (path == "" ? "index.html" : path));
            //wwwroot の外 (../ を含むパス) は送らない
            if (!file.StartsWith(root))
            {
                throw new WebException(HttpStatusCode.NotFound);
            }
            SendFile(file);
        }

        protected void SendFile(string path)
        {
            if (!File.Exists(path))
            {
                throw new WebException(HttpStatusCode.NotFound);
            }
            con.Response.ContentType = GetContentType(path);
            string lm = File.GetLastWriteTimeUtc(path).ToString("r");
            con.Response.Headers["Last-Modified"] = lm;
            // The ETag is the MD5 of the path plus the write time, so it changes when the file is
            // rewritten. A matching If-None-Match gets a 304 with no body.
            string etag = GetMD5(path + lm);
            con.Response.Headers["ETag"] = etag;
            if (con.Request.Headers["If-None-Match"] == etag)
            {
                con.Response.StatusCode = 304;
                con.Response.OutputStream.Close();
                return;
            }
            using (var fs = File.OpenRead(path))
            {
                // The length is set before copying, so the response carries a Content-Length.
                con.Response.ContentLength64 = fs.Length;
                fs.CopyTo(con.Response.OutputStream);
            }
            con.Response.OutputStream.Close();
        }

        protected string GetContentType(string file)
        {
            // ToLower makes .JPG match too. Unknown extensions are sent as octet-stream.
            switch (Path.GetExtension(file).ToLower())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".tif": return "image/tiff";
                case ".mp4": return "video/mp4";
                default: return "application/octet-stream";
            }
        }

        protected string GetMD5(string text)
        {
            using (var md5 = MD5.Create())
            {
                // Gives the hash bytes as 32 lowercase hex digits.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }
    }
}
