/*
 * Creates test media on disk and returns each created path: unique temp folders, solid-color
 * images, zip or 7z books built from page files, and short generated videos. 7z archives and
 * videos are made by running the external 7z and ffmpeg programs through Run, which throws when
 * the program exits with a nonzero code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;

namespace MediaIndex.Tests
{
    // テストが作るメディア
    static class Media
    {
        public static string TempDir()
        {
            // A new GUID for each call keeps the folders of different tests and runs apart.
            var dir = Path.Combine(Path.GetTempPath(), "mi-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Image(string dir, string name, int width, int height, Color color)
        {
            var path = Path.Combine(dir, name);
            using (var bmp = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(color);
                // Only a .jpg name is saved as JPEG; any other name, such as retyped.gif, gets PNG
                // data.
                bmp.Save(path, name.EndsWith(".jpg") ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        public static string Book(string dir, string name, params string[] pages)
        {
            var path = Path.Combine(dir, name);
            if (name.EndsWith(".zip"))
            {
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                    foreach (var page in pages) zip.CreateEntryFromFile(page, Path.GetFileName(page));
            }
            else Run("7z", "a -bd \"" + path + "\" \"" + string.Join("\" \"", pages) + "\"");
            return path;
        }

        // 上半分が赤、下半分が青の 4 秒の動画を ffmpeg で作る
        public static string Video(string dir, string name, string options = "")
        {
            var path = Path.Combine(dir, name);
            Run("ffmpeg", "-v error -nostdin -y -f lavfi -i color=c=red:s=160x120:d=4:r=10,drawbox=y=60:h=60:c=blue:t=fill " + options + " \"" + path + "\"");
            return path;
        }

        static void Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Draining stdout before waiting keeps the child from blocking on a full output pipe.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(exe + " " + args);
        }
    }
}
