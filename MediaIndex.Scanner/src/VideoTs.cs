/*
 * DirectShow scanner for TS files that first runs rplsinfo.exe from the assembly folder to collect
 * a description, then opens the video. The tool's output is kept for GetDesc.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MediaIndex
{
    /// <summary>
    /// Tsファイルのスキャン処理実装。rplsinfoを配置していると概要情報も得られる。
    /// </summary>
    public class VideoTs: VideoDs
    {
        private string desc = "";

        public override string Name
        {
            get
            {
                return "video/ts";
            }
        }

        public override void Open(string path)
        {
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Process proc = new Process();
                proc.StartInfo.FileName = Path.Combine(dir, "rplsinfo.exe");
                proc.StartInfo.Arguments = string.Format("\"{0}\" -N -bieg", path);
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.Start();
                // Output is read to the end before waiting for exit, so a full output pipe cannot
                // stall the child process.
                desc = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                // A non-zero exit code turns the description into null, the value GetDesc uses for
                // no description.
                desc = proc.ExitCode == 0 ? desc : null;
                proc.Dispose();
            }
            catch { }

            // Any exception from the tool step is swallowed, so a missing tool leaves desc
            // unchanged (the empty string on first use) and the video still opens.
            base.Open(path);
        }

        public static string GetBasePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        public static string GetBasePath(string file)
        {
            return Path.Combine(GetBasePath(), file);
        }

        /// <summary>
        /// 動画の概要を取得する。なければnullで。
        /// </summary>
        public override string GetDesc()
        {
            return desc;
        }

    }
}
