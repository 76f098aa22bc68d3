/*
 * Builds every path from the folder of the running assembly, with a user folder holding the def
 * files and thumbnails. It also copies missing default files into the user folder, saves JPEGs at
 * a chosen quality, deletes thumbnails by id, and matches names against wildcard patterns.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MediaIndex {
    static class Util {
        public static String GetBasePath() {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static String GetBasePath(String file) {
            return Path.Combine(GetBasePath(), file);
        }

        public static String GetWwwRootPath() {
            return Path.Combine(GetBasePath(), "wwwroot");
        }

        public static String GetUserPath() {
            return Path.Combine(GetBasePath(), "user");
        }

        public static String GetUserPath(String file) {
            return Path.Combine(GetUserPath(), file);
        }

        public static String GetThumbPath() {
            return Path.Combine(GetUserPath(), "thumb");
        }
        
        public static String GetThumbPath(int id, String size) {
            // Ids are grouped 1000 to a folder: id 12345 with size "s" gives thumb\s\12\12345.jpg
            // under the user folder.
            return Path.Combine(GetThumbPath(), size, (id / 1000).ToString(), id.ToString() + ".jpg");
        }
        
        /// <summary>
        /// Creates the user folder and copies only files missing from it, so files already there
        /// are never overwritten. Subfolders of default are not copied.
        /// </summary>
        public static void CopyUserFile() {
            String userPath = GetUserPath();
            if(!Directory.Exists(userPath)) {
                Directory.CreateDirectory(userPath);
            }
            DirectoryInfo di = new DirectoryInfo(GetBasePath("default"));
            foreach(FileInfo fi in di.GetFiles()) {
                String path = Path.Combine(userPath, fi.Name);
                if(!File.Exists(path)) {
                    fi.CopyTo(path);
                }
            }
        }

        /// <summary>
        /// Uses the first installed encoder whose format is JPEG, with quality passed as the
        /// encoder's Quality parameter, and throws when none is found.
        /// </summary>
        public static void SaveJpeg(Bitmap bmp, String path, int quality) {
            foreach (System.Drawing.Imaging.ImageCodecInfo ici in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()) {
            	if (ici.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) {
					System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters(1);
                	ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
					bmp.Save(path, ici, ep);
                    return;
            	}
            }
            throw new Exception("画像を保存できませんでした。");
        }
        
        public static void RemoveThumb(int id) {
            String thumbPath = GetThumbPath();
            if(!Directory.Exists(thumbPath)) {
                return;
            }
            // Searches every size folder under thumb, so all thumbnails of the id are deleted.
            foreach(String path in Directory.GetFiles(thumbPath, id.ToString() + ".jpg", SearchOption.AllDirectories)) {
                if(File.Exists(path)) {
                    File.Delete(path);
                }
            }
        }
        
        /// <summary>
        /// Each character is mapped on its own: '?' becomes any single character, '*' becomes any
        /// run, and everything else is escaped. The result is anchored so the whole string must
        /// match; for example "*.mp?" gives "^.*\.mp.$".
        /// </summary>
        private static String WildcardToRegex(String wild) {

            String pattern = Regex.Replace(
            wild,
            ".",
            m =>
            {
                string x = m.Value;
                if (x.Equals("?"))
                    return ".";
                else if (x.Equals("*"))
                    return ".*";
                else
                    return Regex.Escape(x);
            });

            return "^" + pattern + "$";

        }
        
        public static Boolean IsMatch(String str, String wild) {
            String pattern = WildcardToRegex(wild);
            // The match ignores case, so "A.MP4" matches "*.mp4".
            return Regex.IsMatch(str, pattern, RegexOptions.IgnoreCase);
        }
    }
}
