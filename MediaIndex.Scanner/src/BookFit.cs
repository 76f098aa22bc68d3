/*
 * Builds thumbnail grids from the pictures inside an archive opened with the 7-Zip library. Open
 * loads 7z.dll from the assembly folder, then collects the names of entries with picture
 * extensions and sorts them, so a position is an index into that sorted list. GetLength and
 * GetImage both read that list, so Open must come first. GetThumb spreads positions across the
 * list, draws each picture into its grid cell through CalcRect, and saves the grid as a JPEG.
 */
using SevenZip;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
 
namespace MediaIndex
{
    public class BookFit : ScannerBase
    {
        public override string Name
        {
            get
            {
                return "book/fit";
            }
        }
 
        /// <summary>
        /// The archive that GetImage extracts from, held until Close disposes it.
        /// </summary>
        SevenZipExtractor archive = null;
        /// <summary>
        /// Sorted names of the picture entries; null until the first Open.
        /// </summary>
        List<string> images = null;
        
        public override void Close()
        {
            if (archive != null)
                archive.Dispose();
            archive = null;
        }
 
        public override void GetThumb(string path, int width, int height, int col, int row, int quality)
        {
            //合成用画像
            Bitmap bmp = new Bitmap(width * col, height * row);
            //全体的なサイズ
            int fullSize = col * row;
            //全体長さを取得
            int length = GetLength();
            //間隔
            int space = length / (fullSize + 1);
            // With fewer pictures than cells plus one, the spacing would be zero, so it is forced
            // to 1. For example, 3 pictures on a 2x2 grid give spacing 1: cells 0 and 1 show
            // pictures 0 and 2, and the loop stops at position 3.
            if (space == 0) space = 1;
 
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.High;
 
                int successCount = 0;
                string lastError = "";
 
                for (var i = 0; i < fullSize; i++)
                {
                    int pos = space * (i + 1);
                    if (pos >= length) break;
 
                    // Unlike the base sampling, the first cell shows the first picture and the
                    // last cell, when reached, shows the last one. For example, 10 pictures on a
                    // 2x2 grid give spacing 2 and positions 0, 4, 6 and 9.
                    if (i == 0)
                        pos = 0;
                    else if (i == fullSize - 1)
                        pos = length - 1;
 
                    // A picture that fails to extract or decode leaves its cell blank; only the
                    // last error message is kept for the report below.
                    try
                    {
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
                // An empty archive also ends up here, because the loop breaks before any draw.
                if (successCount == 0)
                    throw new Exception("イメージが1度も取得できません。[詳細] " + lastError);
            }
 
            //Jpeg保存
            SaveJpeg(bmp, path, quality);
            bmp.Dispose();
        }
 
 
       
        public override void Open(string media)
        {
            //7zipを読めるように準備
            try
            {
                // Set before the extractor is created, so that it loads 7z.dll from beside this
                // assembly.
                SevenZipCompressor.SetLibraryPath( SevenZipDllPath);
                //前に開いたアーカイブを閉じる
                Close();
                archive = new SevenZipExtractor(media);
 
                images = new List<string>();
                for (var i = 0; i < archive.ArchiveFileNames.Count; i++)
                {
                    var ext = Path.GetExtension(archive.ArchiveFileNames[i]).ToLower();
                    // Extensions are lowered first, so .JPG and .jpg both count; entries with any
                    // other extension, or none, are left out.
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".tif")
                        images.Add(archive.ArchiveFileNames[i]);
                }
                // Sorted with the default string comparer, so position order follows entry-name
                // order.
                images.Sort();
            }
            catch (Exception ex)
            {
                // Only the inner message is carried into the new exception.
                throw new Exception("圧縮ファイルを開けません。" + ex.Message);
            }
        }
 
        public override int GetLength()
        {
            if (images != null)
                return images.Count;
            else
                throw new Exception("圧縮ファイルを開いていません。");
        }
 
        static string GetBasePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
 
        static string GetBasePath(string file)
        {
            return Path.Combine(GetBasePath(), file);
        }
 
        string SevenZipDllPath
        {
            get
            {
                return GetBasePath("7z.dll");
            }
        }
 
        public override Bitmap GetImage(int pos)
        {
            // Only the upper bound is checked; a negative position fails in the list indexer
            // instead.
            if (images.Count <= pos)
                throw new Exception("シーク位置が範囲外です。");
 
            // The stream is not disposed because GDI+ reads from it for the life of the returned
            // Bitmap, which the caller owns.
            var ms = new MemoryStream();
            var imageName = images[pos];
            archive.ExtractFile(imageName, ms);
 
            return new Bitmap(ms);
        }
    }
}
