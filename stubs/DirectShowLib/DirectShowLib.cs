// DirectShowLib の代替 (stubs/)。Windows の DirectShow はないので、フィルターグラフは
// ソース → サンプルグラバ → ヌルレンダラの接続を覚えるだけにして、長さとフレームは Debian の ffprobe / ffmpeg から得る。
// VideoDs が呼ぶメンバーだけを持つ。
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MediaIndex.Stubs;

namespace DirectShowLib
{
    public enum PinDirection { Input, Output }
    public enum EventCode { Complete = 1, ErrorAbort = 3 }
    public enum FilterState { Stopped, Paused, Running }
    public enum OABool { False = 0, True = -1 }
    [Flags] public enum AMSeekingSeekingFlags { AbsolutePositioning = 1, SeekToKeyFrame = 4 }

    public static class MediaType { public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71"); }
    public static class MediaSubType { public static readonly Guid RGB32 = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770"); }
    public static class FormatType { public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a"); }

    public class AMMediaType
    {
        public Guid majorType, subType, formatType;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Width;
        public int Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public BitmapInfoHeader BmiHeader;
    }

    public struct FilterInfo { public string achName; }

    public class DsLong
    {
        public long Value;
        public DsLong(long value) { Value = value; }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0) throw new COMException("DirectShow のエラーです。0x" + hr.ToString("X8"), hr);
        }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mt)
        {
            if (mt.formatPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(mt.formatPtr);
            mt.formatPtr = IntPtr.Zero;
        }
    }

    public static class DsFindPin
    {
        public static IPin ByDirection(IBaseFilter filter, PinDirection dir, int index)
        {
            var f = (Filter)filter;
            // Only index 0 gives a pin, and it is taken straight from the stub filter; real
            // DirectShowLib enumerates the filter's pins.
            return index == 0 ? (dir == PinDirection.Input ? f.Input : f.Output) : null;
        }
    }

    public interface IPin { }
    public interface IBaseFilter
    {
        int QueryFilterInfo(out FilterInfo info);
        int GetClassID(out Guid classId);
    }
    public interface IEnumFilters { int Next(int count, IBaseFilter[] filters, IntPtr fetched); }
    public interface IGraphBuilder
    {
        int EnumFilters(out IEnumFilters filters);
        int AddFilter(IBaseFilter filter, string name);
        int AddSourceFilter(string file, string name, out IBaseFilter filter);
        int Connect(IPin output, IPin input);
    }
    public interface IMediaControl
    {
        int Run();
        int Stop();
        int GetState(int timeout, out FilterState state);
    }
    public interface IMediaEventEx { int WaitForCompletion(int timeout, out EventCode code); }
    public interface IMediaSeeking
    {
        int GetDuration(out long duration);
        int SetPositions(DsLong current, AMSeekingSeekingFlags currentFlags, DsLong stop, AMSeekingSeekingFlags stopFlags);
    }
    public interface IBasicAudio { int put_Volume(int volume); }
    public interface IVideoWindow { int put_AutoShow(OABool autoShow); }
    public interface ISampleGrabber
    {
        int SetOneShot(bool oneShot);
        int SetMediaType(AMMediaType mediaType);
        int GetConnectedMediaType(AMMediaType mediaType);
        int SetBufferSamples(bool bufferThem);
        int GetCurrentBuffer(ref int size, IntPtr buffer);
    }

    class Pin : IPin
    {
        public Filter Owner;
        public Pin Connected;
        public Pin(Filter owner) { Owner = owner; }
    }

    public abstract class Filter : IBaseFilter
    {
        internal string Name;
        internal Pin Input, Output;

        // 入力ピンの先をたどってソースを探す
        internal SourceFilter Source
        {
            get { return this as SourceFilter ?? (Input != null && Input.Connected != null ? Input.Connected.Owner.Source : null); }
        }

        public int QueryFilterInfo(out FilterInfo info)
        {
            info = new FilterInfo { achName = Name };
            return 0;
        }

        public int GetClassID(out Guid classId)
        {
            classId = GetType().GUID;
            return 0;
        }
    }

    class SourceFilter : Filter
    {
        public string Path;
        public FfVideo Video;
        public SourceFilter() { Output = new Pin(this); }
    }

    public class NullRenderer : Filter
    {
        public NullRenderer() { Input = new Pin(this); }
    }

    public class SampleGrabber : Filter, ISampleGrabber
    {
        internal byte[] Buffer;

        public SampleGrabber() { Input = new Pin(this); Output = new Pin(this); }

        /// <summary>
        /// These three setters only return success and store nothing, while the real sample grabber
        /// applies each setting.
        /// </summary>
        public int SetOneShot(bool oneShot) { return 0; }
        public int SetMediaType(AMMediaType mediaType) { return 0; }
        public int SetBufferSamples(bool bufferThem) { return 0; }

        public int GetConnectedMediaType(AMMediaType mt)
        {
            if (Source == null) return unchecked((int)0x80040209); // VFW_E_NOT_CONNECTED
            mt.majorType = MediaType.Video;
            mt.subType = MediaSubType.RGB32;
            mt.formatType = FormatType.VideoInfo;
            var vih = new VideoInfoHeader();
            vih.BmiHeader.Width = Source.Video.Width;
            vih.BmiHeader.Height = Source.Video.Height;
            mt.formatPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(vih));
            Marshal.StructureToPtr(vih, mt.formatPtr, false);
            return 0;
        }

        // RGB32 は下の行から上の行の順
        public int GetCurrentBuffer(ref int size, IntPtr buffer)
        {
            if (Buffer == null) return unchecked((int)0x80040227); // VFW_E_WRONG_STATE
            int stride = Source.Video.Width * 4, height = Source.Video.Height;
            size = Math.Min(size, stride * height);
            for (int y = 0; y < height && (y + 1) * stride <= size; y++)
            {
                Marshal.Copy(Buffer, (height - 1 - y) * stride, buffer + y * stride, stride);
            }
            return 0;
        }
    }

    class FilterEnum : IEnumFilters
    {
        List<Filter> list;
        int index;
        public FilterEnum(List<Filter> list) { this.list = list; }

        public int Next(int count, IBaseFilter[] filters, IntPtr fetched)
        {
            // Hands back one filter per call whatever count is, and never writes fetched; the real
            // Next fills up to count filters and reports how many.
            if (index >= list.Count) return 1; // S_FALSE
            filters[0] = list[index++];
            return 0;
        }
    }

    public class FilterGraph : IGraphBuilder, IMediaControl, IMediaEventEx, IMediaSeeking, IBasicAudio, IVideoWindow
    {
        List<Filter> filters = new List<Filter>();
        long position;
        EventCode result = EventCode.ErrorAbort;

        public int EnumFilters(out IEnumFilters e)
        {
            e = new FilterEnum(filters);
            return 0;
        }

        public int AddFilter(IBaseFilter filter, string name)
        {
            ((Filter)filter).Name = name;
            filters.Add((Filter)filter);
            return 0;
        }

        public int AddSourceFilter(string file, string name, out IBaseFilter filter)
        {
            filter = null;
            var video = FfVideo.Probe(file);
            if (video == null) return unchecked((int)0x80040265); // VFW_E_UNSUPPORTED_STREAM
            filter = new SourceFilter { Path = file, Video = video };
            return AddFilter(filter, name);
        }

        public int Connect(IPin output, IPin input)
        {
            Pin o = (Pin)output, i = (Pin)input;
            if (o.Connected != null || i.Connected != null) return unchecked((int)0x80040217); // VFW_E_CANNOT_CONNECT
            o.Connected = i;
            i.Connected = o;
            return 0;
        }

        // 各サンプルグラバへ現在位置のフレームを渡す
        public int Run()
        {
            // Takes the frame synchronously through FfVideo.Frame at the position given by the
            // last SetPositions, whereas real Run starts streaming and returns at once.
            result = EventCode.ErrorAbort;
            foreach (var f in filters)
            {
                var grabber = f as SampleGrabber;
                if (grabber == null || grabber.Source == null) continue;
                grabber.Buffer = grabber.Source.Video.Frame(grabber.Source.Path, position);
                if (grabber.Buffer != null) result = EventCode.Complete;
            }
            return 0;
        }

        public int Stop() { return 0; }

        public int GetState(int timeout, out FilterState state)
        {
            // Always reports Stopped, unlike the real graph's current state. WaitForCompletion
            // also returns the stored result at once, with the timeout ignored.
            state = FilterState.Stopped;
            return 0;
        }

        public int WaitForCompletion(int timeout, out EventCode code)
        {
            code = result;
            return 0;
        }

        public int GetDuration(out long duration)
        {
            var source = filters.Find(f => f is SourceFilter);
            duration = source == null ? 0 : ((SourceFilter)source).Video.Duration;
            return 0;
        }

        public int SetPositions(DsLong current, AMSeekingSeekingFlags currentFlags, DsLong stop, AMSeekingSeekingFlags stopFlags)
        {
            position = current.Value;
            return 0;
        }

        /// <summary>
        /// Volume and auto-show are accepted and ignored.
        /// </summary>
        public int put_Volume(int volume) { return 0; }
        public int put_AutoShow(OABool autoShow) { return 0; }
    }
}
