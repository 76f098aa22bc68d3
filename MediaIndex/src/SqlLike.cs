/*
 * Each call turns the pattern into an anchored regular expression and tests the value against it.
 * A null in either argument gives null.
 */
using System.IO;
using System.Data.SQLite;
using System.Text;
using System.Text.RegularExpressions;

namespace MediaIndex
{
    // SQLite の like(pattern, value)。% と _ と ASCII の大文字小文字を区別しないのは同じで、
    // パターンの \ はこの環境のフォルダ区切りにも一致する
    [SQLiteFunction(Name="like", Arguments=2)]
    class SqlLike : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] is System.DBNull || args[1] is System.DBNull)
            {
                return null;
            }
            var pattern = new StringBuilder("^");
            foreach (char c in AsciiLower(args[0].ToString()))
            {
                // Other characters are escaped so they match literally. A \ becomes the class
                // [\\/] on Linux, so the pattern d\% matches both d\x and d/x.
                pattern.Append(c == '%' ? ".*" : c == '_' ? "." : c == '\\' ? "[\\\\" + Regex.Escape(Path.DirectorySeparatorChar.ToString()) + "]" : Regex.Escape(c.ToString()));
            }
            // Singleline lets % and _ match newlines too. The result is 1 or 0, SQLite's form of
            // true and false.
            return Regex.IsMatch(AsciiLower(args[1].ToString()), pattern.Append("$").ToString(), RegexOptions.Singleline) ? 1 : 0;
        }

        static string AsciiLower(string s)
        {
            var b = new StringBuilder(s);
            for (int i = 0; i < b.Length; i++)
            {
                // Only A to Z shift by 32 to a to z. Other letters keep their case, unlike with
                // ToLower.
                if (b[i] >= 'A' && b[i] <= 'Z') b[i] = (char)(b[i] + 32);
            }
            return b.ToString();
        }
    }
}
