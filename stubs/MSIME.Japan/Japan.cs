// MSIME.Japan (Windows の日本語 IME の COM オブジェクト) の代替 (stubs/)。MediaIndex.exe に組み込まれ、
// COM のない Mono では Yomi がこのクラスを使う。読み (ひらがな) は Debian の kakasi で得る。
using System;
using System.Diagnostics;
using System.Text;
using MediaIndex;

namespace MSIME
{
    class Japan : Yomi.IFELanguage
    {
        const int E_NOTIMPL = unchecked((int)0x80004001);

        public int Open() { return 0; }
        public int Close() { return 0; }

        // 漢字とカタカナをひらがなにする。start は 1 から、length が -1 なら最後まで
        public int GetPhonetic(string @string, int start, int length, out string result)
        {
            var p = new Process();
            p.StartInfo.FileName = "kakasi";
            p.StartInfo.Arguments = "-JH -KH -i utf8 -o utf8";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            p.Start();
            var input = Encoding.UTF8.GetBytes(length < 0 ? @string.Substring(start - 1) : @string.Substring(start - 1, length));
            p.StandardInput.BaseStream.Write(input, 0, input.Length);
            p.StandardInput.Close();
            result = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0 ? 0 : unchecked((int)0x80004005); // E_FAIL
        }

        public int GetJMorphResult(uint dwRequest, uint dwCMode, int cwchInput, string pwchInput, IntPtr pfCInfo, out object ppResult)
        {
            ppResult = null;
            return E_NOTIMPL;
        }

        public int GetConversionModeCaps(ref uint pdwCaps) { return E_NOTIMPL; }

        /// <summary>
        /// GetConversion only gives E_NOTIMPL and a null result here, whereas the Windows IME
        /// converts the text.
        /// </summary>
        public int GetConversion(string @string, int start, int length, out string result)
        {
            result = null;
            return E_NOTIMPL;
        }
    }
}
