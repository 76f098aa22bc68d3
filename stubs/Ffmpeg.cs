// stubs/ の代替部品 (DirectShowLib, MediaFoundation, rplsinfo) が共有する補助。
// Windows のコーデックの代わりに Debian の ffprobe / ffmpeg をプロセスとして動かして、長さ・大きさ・フレームを得る。
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace MediaIndex.Stubs
{
    class FfVideo
    {
        public int Width;
        public int Height;
        public long Duration;   // 100ns単位

        // ffprobe でビデオストリームを調べる。ビデオでなければ null
        public static FfVideo Probe(string path)
        {
            var v = new FfVideo();
            double sec;
            foreach (var line in Ffmpeg.Run("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height:format=duration -of default=nw=1 \"" + path + "\"").Split('\n'))
            {
                var kv = line.Trim().Split('=');
                if (kv.Length != 2) continue;
                if (kv[0] == "width") int.TryParse(kv[1], out v.Width);
                if (kv[0] == "height") int.TryParse(kv[1], out v.Height);
                if (kv[0] == "duration" && double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out sec)) v.Duration = (long)(sec * 10000000);
            }
            return v.Width > 0 && v.Height > 0 ? v : null;
        }

        // pos (100ns単位) のフレームを 32bit BGRA、上から下の行順で得る。得られなければ null
        public byte[] Frame(string path, long pos)
        {
            var ms = new MemoryStream();
            Ffmpeg.Run("ffmpeg", "-v error -ss " + (pos / 10000000.0).ToString(CultureInfo.InvariantCulture) + " -i \"" + path + "\" -frames:v 1 -s " + Width + "x" + Height + " -f rawvideo -pix_fmt bgra -", ms);
            return ms.Length >= Width * Height * 4 ? ms.ToArray() : null;
        }
    }

    static class Ffmpeg
    {
        // 標準出力を返す。output があればそこへ書き写す。標準入力は閉じて、呼び出し元の標準入力を読ませない
        public static string Run(string exe, string args, Stream output = null)
        {
            var p = new Process();
            p.StartInfo.FileName = exe;
            p.StartInfo.Arguments = args;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            p.StandardInput.Close();
            string text = "";
            if (output != null) p.StandardOutput.BaseStream.CopyTo(output);
            else text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }
    }
}
