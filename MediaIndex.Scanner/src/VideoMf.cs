/*
 * Grabs still frames from video through a Media Foundation source reader. Open starts Media
 * Foundation, creates a reader with video processing enabled, and asks it for RGB32 on the first
 * video stream. It then records the frame size and row order in formatInfo. GetImage seeks to a
 * second, reads one sample and copies it into a Bitmap using that format, while GetLength reads
 * the duration in seconds. Open starts Media Foundation and Close shuts it down, so calls should
 * come in pairs.
 */
using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.ReadWrite;
using System;
using System.Drawing;


namespace MediaIndex
{
    /// <summary>
    /// MediaFoundationによるスキャン処理実装。
    /// </summary>
    public class VideoMf : ScannerBase
    {
        /// <summary>
        /// Frame layout read once in Open and used by GetImage to interpret raw sample memory.
        /// </summary>
        private class FormatInfo
        {
            public int Width;           // サイズ
            public int Height;
            public bool TopDown;        // 上から下向きか
            public Rectangle Aspect;    // アスペクト比反映後の画面サイズ
        }

        FormatInfo formatInfo = new FormatInfo();
       

        #region プロパティ
        public override string Name
        {
            get
            {
                return "video/mf";
            }
        }

        #endregion
        #region グラフ再生部分

      
        /// <summary>
        /// Source reader held from Open to Close.
        /// </summary>
        IMFSourceReader reader;

        /// <summary>
        /// 終了。
        /// </summary>
        public override void Close()
        {
            ReleaseComObjects(reader);
            reader = null;
            // Shutdown comes after the reader is released, matching the startup in Open.
            MediaFoundation.MFExtern.MFShutdown();
            //for memory leak
            GC.Collect();

        }

        /// <summary>
        /// 媒体を開いて準備する
        /// </summary>
        public override void Open(string path)
        {
            int hr;

            hr = MediaFoundation.MFExtern.MFStartup(0x00010070, MFStartup.Full); // MF_VERSION, MFSTARTUP_FULL
            MFError.ThrowExceptionForHR(hr);

            // ソースリーダーの準備
            IMFAttributes attributes = null;
            hr = MediaFoundation.MFExtern.MFCreateAttributes(out attributes, 1);
            MFError.ThrowExceptionForHR(hr);
            // Video processing lets the reader convert decoded frames to the RGB32 type requested
            // in SelectVideoStream.
            MFError.ThrowExceptionForHR(attributes.SetUINT32(MFAttributesClsid.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1));
            hr = MFExtern.MFCreateSourceReaderFromURL(path, attributes, out reader);
            // The attributes are released before the result is checked, so they are freed on
            // failure too.
            ReleaseComObjects(attributes);
            MFError.ThrowExceptionForHR(hr);

            //ビデオストリームを選択する
            SelectVideoStream();
            //ビデオフォーマットを得る
            GetVideoFormat();
        }


        void SelectVideoStream()
        {
            //メディア情報設定
            //（メージャータイプ: ビデオ）（サブタイプ:32bit RGB形式）（すべてのフォーマット）
            IMFMediaType pType = null;
            MFError.ThrowExceptionForHR(MFExtern.MFCreateMediaType(out pType));
            {
                MFError.ThrowExceptionForHR(pType.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video));
                MFError.ThrowExceptionForHR(pType.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.RGB32));
            }

            // Only the major type and subtype are given; if the first video stream cannot deliver
            // RGB32, the call fails and throws.
            MFError.ThrowExceptionForHR(reader.SetCurrentMediaType(unchecked((int)MF_SOURCE_READER.FirstVideoStream), null, pType));
        }

        void GetVideoFormat()
        {
            IMFMediaType type = null;
            reader.GetCurrentMediaType((int)MF_SOURCE_READER.FirstVideoStream, out type);

            int w, h;
            MFError.ThrowExceptionForHR(MFExtern.MFGetAttributeSize(type, MFAttributesClsid.MF_MT_FRAME_SIZE, out w, out h));

            // The sign of the default stride gives the row order; a missing attribute falls back
            // to 1, which counts as top-down.
            long stride = MFExtern.MFGetAttributeUINT32(type, MFAttributesClsid.MF_MT_DEFAULT_STRIDE, 1);
            formatInfo.TopDown = stride > 0;

            // アスペクト比の取得
            MFRatio pixelAspectRatio = new MFRatio(0, 0);
            // The aspect is adjusted only when the pixel ratio can be read and is not square;
            // otherwise it equals the frame size.
            if (COMBase.Succeeded(MFExtern.MFGetAttributeRatio(type, MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, out pixelAspectRatio.Numerator, out pixelAspectRatio.Denominator)) && (pixelAspectRatio.Denominator != pixelAspectRatio.Numerator))
            {
                Rectangle size = new Rectangle(0, 0, w, h);
                formatInfo.Aspect = GetAspectRatio(size, pixelAspectRatio);
            }
            else
            {
                // 無い場合は等倍
                formatInfo.Aspect = new Rectangle(0, 0, w, h);
            }

            formatInfo.Width = w;
            formatInfo.Height = h;
        }
        /// <summary>
        /// アスペクト比を反映したサイズを取得
        /// </summary>
        Rectangle GetAspectRatio(Rectangle src, MFRatio ratio)
        {
            Rectangle ret = new Rectangle(0, 0, src.Width, src.Height);

            // Only stretches, never shrinks: a 720x480 frame becomes 853x480 with pixel ratio
            // 32:27, and 720x540 with 8:9.
            if (ratio.Numerator != 1 || ratio.Denominator != 1) // 1:1は意味のない情報
            {
                // アスペクト比が１：１より大きい場合は横広になるように、１：１より小さい場合は縦長になるように計算
                if (ratio.Numerator > ratio.Denominator)
                {
                    ret.Width = MulDiv(ret.Width, ratio.Numerator, ratio.Denominator);
                }
                else if (ratio.Numerator < ratio.Denominator)
                {
                    ret.Height = MulDiv(ret.Height, ratio.Denominator, ratio.Numerator);
                }
            }

            return ret;
        }

        /// <summary>
        /// Multiplies before dividing in 64 bits so the product cannot overflow; the quotient is
        /// truncated toward zero.
        /// </summary>
        int MulDiv(int nNumber, int nNumerator, int nDenominator)
        {
            // 64bitで計算して桁あふれを防ぐ
            Int64 x = nNumber;
            x *= nNumerator;
            x /= nDenominator;
            return (Int32)x;
        }

        /// <summary>
        /// 再生時間を取得
        /// </summary>
        public override int GetLength()
        {
            PropVariant pv = new PropVariant();

            MFError.ThrowExceptionForHR(reader.GetPresentationAttribute(unchecked((int)MF_SOURCE_READER.MediasourceIndex), MFAttributesClsid.MF_PD_DURATION, pv));
            // For example, 129,000,000 units (12.9 seconds) yields 12.
            return (int)(pv.GetULong() / 10000000UL); // 100ns単位を変換
        }

        // シーク可能かどうか
        private bool CanSeek()
        {
            PropVariant pv = new PropVariant();

            MFError.ThrowExceptionForHR(reader.GetPresentationAttribute((int)MF_SOURCE_READER.MediasourceIndex, MFAttributesClsid.MF_SOURCE_READER_MEDIASOURCE_CHARACTERISTICS, pv));

            if ((pv.GetUInt() & 0x2) == 0) // MFMEDIASOURCE_CAN_SEEK
                return false;
            else
                return true;
        }

        /// <summary>
        /// サムネイルを抽出する
        /// </summary>
        public override Bitmap GetImage(int pos)
        {
            long start = (long)pos * 10000000L;


            // Non-seekable sources fail here, before any position is set.
            if (!CanSeek())
            {
                throw new Exception("シークできないメディアです。");
            }

            PropVariant pv = new PropVariant(start);
            // An empty GUID selects the time format for the position value.
            MFError.ThrowExceptionForHR(reader.SetCurrentPosition(new Guid(), pv)); // 時間の単位は 100nanosecond


            IMFSample sample = null;
            IMFMediaBuffer mb = null;
            int flag;
            MF_SOURCE_READER_FLAG readerFlags = 0;
            long timestamp;
            // Reads one sample synchronously from the first video stream, starting at the new
            // position.
            MFError.ThrowExceptionForHR(reader.ReadSample(unchecked((int)MF_SOURCE_READER.FirstVideoStream), 0, out flag, out readerFlags, out timestamp, out sample));

            // The reader can return no sample, for example at end of stream, so a position past
            // the last frame fails here.
            if (sample == null)
            {
                throw new Exception("画像を取得できません。");
            }

            MFError.ThrowExceptionForHR(sample.ConvertToContiguousBuffer(out mb));
            IntPtr buff;
            int max, len;
            MFError.ThrowExceptionForHR(mb.Lock(out buff, out max, out len));

            Bitmap newBmp;
            try
            {
                // Rows are taken as packed at four bytes per pixel. This Bitmap only wraps the
                // locked buffer, so the copy on the next line must be taken before the buffer is
                // unlocked.
                int stride = 4 * formatInfo.Width;
                Bitmap bmp = new Bitmap(formatInfo.Width, formatInfo.Height, stride, System.Drawing.Imaging.PixelFormat.Format32bppRgb, buff);
                newBmp = new Bitmap(bmp);
                bmp.Dispose();
            }
            finally
            {
                // Unlock and release run even if the copy throws, so the buffer and sample are
                // always given back.
                mb.Unlock();
                ReleaseComObjects(mb, sample);
            }

            //下から上の行順 (ストライドが負) なら上下を返す
            if (!formatInfo.TopDown)
                newBmp.RotateFlip(RotateFlipType.RotateNoneFlipY);

            return newBmp;
        }
    }
    #endregion
}
