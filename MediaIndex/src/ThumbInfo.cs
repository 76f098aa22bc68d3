/*
 * Parses a value such as 160x120x4x3x80 by splitting on runs of non-digits. That gives width 160,
 * height 120, 4 columns, 3 rows and quality 80. The raw text is kept to name the thumbnail folder.
 */
using System.Text.RegularExpressions;

namespace MediaIndex
{
    /// <summary>
    /// thumb.def の値 "幅x高さx列x行x画質"。値はサムネイルのフォルダ名にもなる
    /// </summary>
    public class ThumbInfo
    {
        string value;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Col { get; private set; }
        public int Row { get; private set; }
        public int Quality { get; private set; }

        public ThumbInfo(string value)
        {
            this.value = value;
            var v = Regex.Split(value, @"\D+");
            Width = v[0].ToInt();
            Height = v[1].ToInt();
            Col = v[2].ToInt();
            Row = v[3].ToInt();
            Quality = v[4].ToInt();
        }

        public string GetPath(int id)
        {
            return Util.GetThumbPath(id, value);
        }
    }
}
