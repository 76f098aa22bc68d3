/*
 * Starts Scanner.exe as a child process and talks to it over stdin and stdout. Each command is its
 * fields joined by U+0001 and ended by a NUL byte, and each reply is read up to the next NUL and
 * starts with "ok" or "error", then U+0001 and a value. A scanner must be chosen with "select"
 * before "open", and the "get" commands act on the opened file. xUnit creates a new instance for
 * each test, so every test gets its own process and temp folder, and Dispose sends "exit".
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace MediaIndex.Tests
{
    // Scanner.exe を MediaIndex.exe と同じように起動し、NUL 区切りのコマンドを送って答えを読む
    public class ScannerExeTests : IDisposable
    {
        readonly Process scanner = new Process();
        readonly string dir = Media.TempDir();

        public ScannerExeTests()
        {
            scanner.StartInfo.FileName = "Scanner.exe";
            // Both the child and this process use the test assembly's folder, so relative paths
            // resolve there.
            scanner.StartInfo.WorkingDirectory = Path.GetDirectoryName(typeof(ScannerExeTests).Assembly.Location);
            scanner.StartInfo.UseShellExecute = false;
            scanner.StartInfo.RedirectStandardInput = true;
            scanner.StartInfo.RedirectStandardOutput = true;
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(ScannerExeTests).Assembly.Location);
            scanner.Start();
        }

        public void Dispose()
        {
            // Sends exit only if the process is still running, since a test may already have ended
            // it.
            if (!scanner.HasExited) Cmd("exit");
            scanner.WaitForExit(10000);
        }

        string Cmd(params string[] fields)
        {
            var b = Encoding.UTF8.GetBytes(string.Join("\u0001", fields) + "\0");
            scanner.StandardInput.BaseStream.Write(b, 0, b.Length);
            scanner.StandardInput.BaseStream.Flush();
            // exit gets no reply, so reading here would wait on a closing process.
            if (fields[0] == "exit") return null;
            var res = new MemoryStream();
            // Reads byte by byte until a 0 byte or the end of the stream (-1); the NUL terminator
            // is dropped, and UTF-8 decoding happens only once the whole reply is in, so multibyte
            // characters are not split.
            for (int c; (c = scanner.StandardOutput.BaseStream.ReadByte()) > 0;) res.WriteByte((byte)c);
            return Encoding.UTF8.GetString(res.ToArray());
        }

        // サムネイルを作り、その画像を返す
        Bitmap Thumb(string name, int width, int height, int col, int row)
        {
            var path = Path.Combine(dir, name + ".jpg");
            // The thumbnail is written as a .jpg in the temp folder and loaded for pixel checks;
            // the caller must dispose the Bitmap.
            Assert.Equal("ok", Cmd("get thumb", path, width.ToString(), height.ToString(), col.ToString(), row.ToString(), "80"));
            return new Bitmap(path);
        }

        [Fact]
        public void SelectKnowsEachScannerAndRefusesAnUnknownOne()
        {
            foreach (var name in new[] { "image/fit", "book/fit", "book/part", "video/ds", "video/mf", "video/ts" })
                Assert.Equal("ok", Cmd("select", name));
            Assert.Equal("error\u0001スキャナーが見つかりません。", Cmd("select", "video/none"));
        }

        [Fact]
        public void ImageFitFitsTheImageInTheFirstCell()
        {
            Cmd("select", "image/fit");
            Assert.Equal("ok", Cmd("open", Media.Image(dir, "wide.png", 200, 100, Color.Red)));
            Assert.Equal("ok\u00011", Cmd("get length"));
            using (var thumb = Thumb("image", 80, 60, 2, 2))
            {
                // A 200×100 image fitted into an 80×60 cell becomes 80×40 and is centred, so
                // (40,30) in the first cell is red while (120,90) in the last cell stays empty.
                Assert.Equal(new Size(160, 120), thumb.Size);
                Assert.True(thumb.GetPixel(40, 30).R > 200);
                Assert.True(thumb.GetPixel(120, 90).R < 50);
            }
        }

        [Theory]
        [InlineData("book/fit", ".zip")]
        [InlineData("book/part", ".7z")]
        public void BookScannersCountPagesAndTileThem(string name, string ext)
        {
            var book = Media.Book(dir, "book" + ext, Media.Image(dir, "1.png", 40, 160, Color.Blue), Media.Image(dir, "2.jpg", 40, 160, Color.Blue), Media.Image(dir, "3.png", 40, 160, Color.Blue));
            Cmd("select", name);
            Assert.Equal("ok", Cmd("open", book));
            Assert.Equal("ok\u00013", Cmd("get length"));
            using (var thumb = Thumb("book", 80, 60, 2, 1))
            {
                // Three 40×160 pages in 2×1 cells of 80×60: book/fit scales a page to 15×60
                // centred around x=40, leaving x=5 unpainted, while book/part fills the 80-pixel
                // width, so x=5 is blue.
                Assert.Equal(new Size(160, 60), thumb.Size);
                // book/fit は高さに合わせて中央に、book/part はマスの幅いっぱいに描く
                Assert.Equal(name == "book/part", thumb.GetPixel(5, 30).B > 200);
                Assert.True(thumb.GetPixel(40, 30).B > 200);
            }
            Assert.Equal("ok", Cmd("close"));
        }

        [Theory]
        [InlineData("video/ds")]
        [InlineData("video/mf")]
        public void VideoScannersGiveLengthAndFrames(string name)
        {
            Cmd("select", name);
            var text = Path.Combine(dir, "text.mp4");
            File.WriteAllText(text, "no video");
            // A file with a video extension but text contents must be refused with an error reply.
            Assert.StartsWith("error\u0001", Cmd("open", text));
            Assert.Equal("ok", Cmd("open", Media.Video(dir, "clip.mp4")));
            Assert.Equal("ok\u00014", Cmd("get length"));
            using (var thumb = Thumb("video", 64, 48, 2, 2))
            {
                // 64×48 cells in a 2×2 grid give 128×96; (96,6) and (96,42) are the top and bottom
                // of the second cell, so red above blue shows the frame is upright.
                Assert.Equal(new Size(128, 96), thumb.Size);
                // 上下の向きが正しいフレームが、1・2・3 秒目の順にマスに並ぶ
                Assert.True(thumb.GetPixel(96, 6).R > 200);
                Assert.True(thumb.GetPixel(96, 42).B > 200);
            }
        }

        [Fact]
        public void VideoTsDescribesTheService()
        {
            Cmd("select", "video/ts");
            Assert.Equal("ok", Cmd("open", Media.Video(dir, "clip.ts", "-metadata service_name=TestChannel -f mpegts")));
            // The desc reply is the service name written by ffmpeg's metadata, followed by CRLF.
            Assert.Equal("ok\u0001TestChannel\r\n", Cmd("get desc"));
            Assert.Equal("ok\u00014", Cmd("get length"));
        }

        [Fact]
        public void CloseUnknownCommandAndExit()
        {
            Cmd("select", "image/fit");
            Cmd("open", Media.Image(dir, "a.png", 10, 10, Color.Red));
            Assert.Equal("ok", Cmd("close"));
            // An unknown command is echoed after the error message.
            Assert.Equal("error\u0001コマンドが間違っています。bogus", Cmd("bogus"));
            Cmd("exit");
            Assert.True(scanner.WaitForExit(10000));
        }
    }
}
