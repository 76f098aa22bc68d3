// rplsinfo.exe の代替 (stubs/)。VideoTs が `rplsinfo.exe "<file>" -N -bieg` で呼ぶ。
// Debian の ffprobe が読む番組情報 (サービス名、あれば番組名) を1行ずつ出力し、何も読めなければ 1 で終わる。
using System;
using MediaIndex.Stubs;

namespace MediaIndex.Stubs
{
    static class RplsInfo
    {
        static int Main(string[] args)
        {
            if (args.Length == 0) return 2;
            var text = Ffmpeg.Run("ffprobe", "-v error -show_entries program_tags=service_name:format_tags=title -of default=nw=1:nk=1 \"" + args[0] + "\"").Trim();
            Console.Write(text == "" ? "" : text + "\r\n");
            return text == "" ? 1 : 0;
        }
    }
}
