// SevenZipSharp の代替 (stubs/)。Windows の 7z.dll は読み込まず、アーカイブ (7z, zip など) の読み取りは
// NuGet の SharpCompress に任せる。BookFit と WebBook が呼ぶメンバーだけを持つ。
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SharpCompress.Archives;

namespace SevenZip
{
    public abstract class SevenZipBase
    {
        // 7z.dll の場所。SharpCompress が読むので使わない
        public static void SetLibraryPath(string libraryPath)
        {
        }
    }

    /// <summary>
    /// Has no members here, whereas SevenZipSharp's compressor creates archives.
    /// </summary>
    public class SevenZipCompressor : SevenZipBase
    {
    }

    public class SevenZipExtractor : SevenZipBase, IDisposable
    {
        IArchive archive;

        public SevenZipExtractor(string archiveFullName)
        {
            archive = ArchiveFactory.Open(archiveFullName);
            ArchiveFileNames = new ReadOnlyCollection<string>(archive.Entries.Where(e => !e.IsDirectory).Select(e => e.Key).ToList());
        }

        public ReadOnlyCollection<string> ArchiveFileNames { get; private set; }

        public void ExtractFile(string fileName, Stream stream)
        {
            var entry = archive.Entries.FirstOrDefault(e => e.Key == fileName);
            if (entry == null) throw new ArgumentOutOfRangeException("fileName", "アーカイブにファイルがありません。" + fileName);
            entry.WriteTo(stream);
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
