/*
 * Thumbnail scanner for a single picture file. Open loads the file into one bitmap, and GetLength
 * reports one position. GetThumb draws that bitmap fitted into the first cell only, leaves the
 * other cells unpainted, and saves the canvas as a JPEG.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MediaIndex
{
    /// <summary>
    /// 画像ファイルを開くだけのスキャナー
    /// </summary>
    public class ImageFit : ScannerBase
    {
        public override string Name
        {
            get
            {
                return "image/fit";
            }
        }

        /// <summary>
        /// 画像が1枚しかないため、1マスの大きさに最大限に広げてしまう
        /// </summary>
        public override void GetThumb(string path, int width, int height, int col, int row, int quality)
        {
            //合成用画像
            using (Bitmap target = new Bitmap(width * col, height * row))
            using (var g = Graphics.FromImage(target))
            {
                g.InterpolationMode = InterpolationMode.High;

                var rect = CalcRect(bmp, width, height, col, row, 0);
                g.DrawImage(bmp, rect);
                //Jpeg保存
                SaveJpeg(target, path, quality);
            }
        }

        /// <summary>
        /// Held from Open until Close; GDI+ keeps the source file open while this bitmap lives.
        /// </summary>
        Bitmap bmp;

        public override void Open(string media)
        {
            Close();
            bmp = new Bitmap(media);
        }

        public override void Close()
        {
            if (bmp != null)
                bmp.Dispose();
            bmp = null;
        }

        public override int GetLength()
        {
            return 1;
        }

        public override Bitmap GetImage(int pos)
        {
            if (pos != 0)
                throw new Exception("範囲外です。");

            // Returns the held bitmap itself, so a caller that disposes it breaks later use until
            // the next Open.
            return bmp;
        }
    }
}
