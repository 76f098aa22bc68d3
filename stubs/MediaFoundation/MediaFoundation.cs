// MediaFoundation の代替 (stubs/)。Windows の Media Foundation はないので、ソースリーダーは
// Debian の ffprobe / ffmpeg から長さ・大きさ・指定位置のフレーム (32bit RGB、上から下の行順) を得る。
// VideoMf が呼ぶメンバーだけを持つ。
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MediaFoundation.Misc;
using MediaFoundation.ReadWrite;
using MediaIndex.Stubs;

namespace MediaFoundation
{
    public enum MFStartup { Full = 0 }

    public static class MFError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0) throw new COMException("Media Foundation のエラーです。0x" + hr.ToString("X8"), hr);
        }
    }

    public static class MFMediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
    }

    public static class MFAttributesClsid
    {
        public static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
        public static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid MF_MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        public static readonly Guid MF_PD_DURATION = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
        public static readonly Guid MF_SOURCE_READER_MEDIASOURCE_CHARACTERISTICS = new Guid("6d23f5c8-c5d7-4a9b-9971-5d11f8bca880");
    }

    // 属性は Guid ごとの値 (long、Guid、または上位32bit・下位32bit の組) を持つ
    public class IMFAttributes
    {
        internal Dictionary<Guid, object> Values = new Dictionary<Guid, object>();

        public int SetUINT32(Guid key, int value)
        {
            Values[key] = (long)value;
            return 0;
        }

        public int SetGUID(Guid key, Guid value)
        {
            Values[key] = value;
            return 0;
        }
    }

    public class IMFMediaType : IMFAttributes { }

    public class IMFMediaBuffer
    {
        byte[] data;
        GCHandle handle;
        internal IMFMediaBuffer(byte[] data) { this.data = data; }

        public int Lock(out IntPtr buffer, out int maxLength, out int currentLength)
        {
            handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            buffer = handle.AddrOfPinnedObject();
            maxLength = currentLength = data.Length;
            return 0;
        }

        public int Unlock()
        {
            handle.Free();
            return 0;
        }
    }

    public class IMFSample
    {
        IMFMediaBuffer buffer;
        internal IMFSample(byte[] data) { buffer = new IMFMediaBuffer(data); }

        public int ConvertToContiguousBuffer(out IMFMediaBuffer buffer)
        {
            buffer = this.buffer;
            return 0;
        }
    }

    public static class MFExtern
    {
        /// <summary>
        /// Both calls do nothing and report success here, whereas Media Foundation starts and shuts
        /// down its platform.
        /// </summary>
        public static int MFStartup(int version, MFStartup flags) { return 0; }
        public static int MFShutdown() { return 0; }

        public static int MFCreateAttributes(out IMFAttributes attributes, int size)
        {
            attributes = new IMFAttributes();
            return 0;
        }

        public static int MFCreateMediaType(out IMFMediaType type)
        {
            type = new IMFMediaType();
            return 0;
        }

        public static int MFCreateSourceReaderFromURL(string url, IMFAttributes attributes, out IMFSourceReader reader)
        {
            reader = null;
            var video = FfVideo.Probe(url);
            // A file whose first video stream has no positive width and height fails here with an
            // unsupported-type code, whereas Media Foundation also opens audio-only files.
            if (video == null) return unchecked((int)0xC00D36C4); // MF_E_UNSUPPORTED_BYTESTREAM_TYPE
            reader = new IMFSourceReader(url, video);
            return 0;
        }

        static int GetPair(IMFAttributes attributes, Guid key, out int high, out int low)
        {
            object v;
            high = low = 0;
            if (!attributes.Values.TryGetValue(key, out v) || !(v is long)) return unchecked((int)0xC00D36E6); // MF_E_ATTRIBUTENOTFOUND
            high = (int)((long)v >> 32);
            low = (int)(long)v;
            return 0;
        }

        public static int MFGetAttributeSize(IMFAttributes attributes, Guid key, out int width, out int height)
        {
            return GetPair(attributes, key, out width, out height);
        }

        public static int MFGetAttributeRatio(IMFAttributes attributes, Guid key, out int numerator, out int denominator)
        {
            return GetPair(attributes, key, out numerator, out denominator);
        }

        public static int MFGetAttributeUINT32(IMFAttributes attributes, Guid key, int defaultValue)
        {
            object v;
            return attributes.Values.TryGetValue(key, out v) && v is long ? (int)(long)v : defaultValue;
        }
    }
}

namespace MediaFoundation.Misc
{
    public static class COMBase
    {
        public static bool Succeeded(int hr) { return hr >= 0; }
    }

    public class MFRatio
    {
        public int Numerator, Denominator;
        public MFRatio(int numerator, int denominator) { Numerator = numerator; Denominator = denominator; }
    }

    public class PropVariant
    {
        internal long Value;
        public PropVariant() { }
        public PropVariant(long value) { Value = value; }
        public ulong GetULong() { return (ulong)Value; }
        public uint GetUInt() { return (uint)Value; }
    }
}

namespace MediaFoundation.ReadWrite
{
    public enum MF_SOURCE_READER { FirstVideoStream = unchecked((int)0xFFFFFFFC), MediasourceIndex = unchecked((int)0xFFFFFFFF) }
    [Flags] public enum MF_SOURCE_READER_FLAG { None = 0, EndOfStream = 2 }

    public class IMFSourceReader
    {
        string path;
        FfVideo video;
        long position;
        IMFMediaType type = new IMFMediaType();

        internal IMFSourceReader(string path, FfVideo video)
        {
            this.path = path;
            this.video = video;
            type.Values[MFAttributesClsid.MF_MT_FRAME_SIZE] = ((long)video.Width << 32) | (uint)video.Height;
            type.Values[MFAttributesClsid.MF_MT_DEFAULT_STRIDE] = (long)video.Width * 4;
        }

        /// <summary>
        /// Copies every given attribute into the current type without checking or converting,
        /// whereas Media Foundation negotiates the format and can refuse it.
        /// </summary>
        public int SetCurrentMediaType(int streamIndex, object reserved, IMFMediaType mediaType)
        {
            foreach (var kv in mediaType.Values) type.Values[kv.Key] = kv.Value;
            return 0;
        }

        public int GetCurrentMediaType(int streamIndex, out IMFMediaType mediaType)
        {
            mediaType = type;
            return 0;
        }

        public int GetPresentationAttribute(int streamIndex, Guid key, PropVariant value)
        {
            if (key == MFAttributesClsid.MF_PD_DURATION) value.Value = video.Duration;
            else if (key == MFAttributesClsid.MF_SOURCE_READER_MEDIASOURCE_CHARACTERISTICS) value.Value = 0x2 | 0x4; // CAN_SEEK | CAN_PAUSE
            else return unchecked((int)0xC00D36E6); // MF_E_ATTRIBUTENOTFOUND
            return 0;
        }

        public int SetCurrentPosition(Guid timeFormat, PropVariant position)
        {
            this.position = position.Value;
            return 0;
        }

        // 現在位置のフレーム。ファイルの終わりでは sample が null
        public int ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex, out MF_SOURCE_READER_FLAG flags, out long timestamp, out IMFSample sample)
        {
            actualStreamIndex = 0;
            // Unlike Media Foundation, the position never advances: each call decodes the frame at
            // the last position set, and the timestamp is that requested position. Any failure to
            // get a frame, not only the end of the file, gives EndOfStream with success.
            timestamp = position;
            var frame = video.Frame(path, position);
            sample = frame == null ? null : new IMFSample(frame);
            flags = frame == null ? MF_SOURCE_READER_FLAG.EndOfStream : MF_SOURCE_READER_FLAG.None;
            return 0;
        }
    }
}
