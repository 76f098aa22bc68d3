/*
 * Common base for the scanners. Subclasses supply Open, GetLength and GetImage over positions 0 to
 * GetLength()-1. The public GetThumb spaces samples over those positions, draws each into a grid
 * cell placed by CalcRect, and writes the grid as a JPEG. Subclasses can override CalcRect to
 * change the layout, or GetThumb to change the sampling. Static helpers release COM objects, and
 * SaveJpeg looks up the JPEG encoder.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace MediaIndex
{
    /// <summary>
    /// Scannerの基底クラス
    /// </summary>
    public abstract class ScannerBase : IScanner
    {
        /// <summary>
        /// Scanner名
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// パスを渡してスキャナーを準備する
        /// </summary>
        public abstract void Open(string path);

        /// <summary>
        /// シーク長さを取得する。
        /// </summary>
        public abstract int GetLength();

        /// <summary>
        /// シーク位置から画像を取得する。
        /// </summary>
        public abstract Bitmap GetImage(int pos);


 
        /// <summary>
        /// 停止。
        /// </summary>
        public virtual void Close()
        {

        }

        /// <summary>
        /// 動画の概要を取得する。なければnullで。
        /// </summary>
        public virtual string GetDesc()
        {
            return null;
        }

        /// <summary>
        /// サムネイルを取得する
        /// </summary>
        public virtual void GetThumb(string path, int width, int height, int col, int row, int quality)
        {
            //サムネイル取得
            using (var bmp = GetThumb(width, height, col, row))
            {
                //Jpeg保存
                SaveJpeg(bmp, path, quality);
            }
        }

        /// <summary>
        /// Returns a canvas of col by row cells that the caller owns. Each image from GetImage is
        /// disposed right after it is drawn, so any GetImage used here must return a bitmap the
        /// caller may dispose.
        /// </summary>
        protected virtual Bitmap GetThumb(int width, int height, int col, int row)
        {
            //合成用画像
            Bitmap target = new Bitmap(width * col, height * row);
            //全体的なサイズ
            int fullSize = col * row;
            //全体長さを取得
            int length = GetLength();
            //間隔計算
            int space = length / (fullSize + 1);
            // The spacing skips position 0 and stops short of the end: 100 positions on a 3x3 grid
            // give spacing 10 and samples 10 to 90. A length below cells plus one gives 0, which
            // is raised to 1.
            if (space == 0) space = 1;

            using (var g = Graphics.FromImage(target))
            {
                g.InterpolationMode = InterpolationMode.High;

                //合成対象として順に描いてゆく
                int successCount = 0;
                string lastError = "";

                for (var i = 0; i < fullSize; i++)
                {
                    int pos = space * (i + 1);
                    // Reached only when the spacing was forced to 1; the remaining cells stay
                    // blank.
                    if (pos >= length) break;

                    // A failed sample leaves its cell blank and the loop goes on; its message is
                    // kept for the error below.
                    try
                    {
                        //画像取得
                        using (var img = GetImage(pos))
                        {
                            var rect = CalcRect(img, width, height, col, row, i);
                            g.DrawImage(img, rect);
                        }
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                        continue;
                    }
                }
                // Throws when every attempted sample failed or none was attempted, as with a
                // length of 0.
                if (successCount == 0)
                    throw new Exception("イメージが1度も取得できません。[詳細] " + lastError);

            }

            return target;
        }

        protected virtual Rectangle CalcRect(Bitmap image, int width, int height, int col, int row, int index)
        {
            // If the image would be taller than the cell at full cell width, it is fitted to the
            // cell height and centered horizontally. Otherwise it is fitted to the width and
            // centered vertically. In a 160x90 cell, a 1080x1920 image becomes 50x90 at X 55, and
            // a 1920x1080 image fills 160x90.
            Rectangle rect = new Rectangle();

            //マス目にフィットさせる
            if (image.Height * ((double)width / image.Width) > height)
            {
                // 縦に大きいので縦に合わせる
                // height = image.Height * ( w / image.Width) =>  w * image.Height = image.Width *  height => w = image.Width / image. Height * height;
                rect.Width = (int)(image.Width * ((double)height / image.Height));
                rect.Height = height;
                rect.X = width / 2 - rect.Width / 2;
                rect.Y = 0;
            }
            else
            {
                //横に大きいので横に合わせる
                rect.Width = width;
                rect.Height = (int)(image.Height * ((double)width / image.Width));
                rect.X = 0;
                rect.Y = height / 2 - rect.Height / 2;
            }
            // Moves the rectangle to its cell, counted row by row: with col 3, index 4 is column 1
            // of row 1, so one width and one height are added.
            rect.X += width * (index % col);
            rect.Y += height * (index / col);

            return rect;
        }

        /// <summary>
        /// COMオブジェクトを解放する。COMでないもの (null など) はそのまま
        /// </summary>
        protected static void ReleaseComObjects(params object[] objects)
        {
            foreach (var o in objects)
            {
                // Null and non-COM objects are skipped, so callers can pass fields that were never
                // set.
                if (o != null && Marshal.IsComObject(o))
                    Marshal.ReleaseComObject(o);
            }
        }

        protected void SaveJpeg(Bitmap bmp, string path, int quality)
        {
            foreach (var enc in ImageCodecInfo.GetImageEncoders())
            {
                // Encoders are matched by format ID; if none is JPEG, the loop ends and the
                // exception below is thrown.
                if (enc.FormatID == ImageFormat.Jpeg.Guid)
                {
                    EncoderParameters param = new EncoderParameters(1);
                    // The quality goes to the encoder as a long, the type the Quality parameter
                    // takes.
                    param.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);

                    bmp.Save(path, enc, param);
                    return;
                }
            }

            throw new Exception("画像を保存できませんでした。");
        }
    }
}
