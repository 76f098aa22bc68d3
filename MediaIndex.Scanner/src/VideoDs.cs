/*
 * Grabs still frames from video through a DirectShow filter graph. Open chains the source, a
 * sample grabber and a null renderer, with the grabber set to RGB32 video and one-shot buffering.
 * It then takes the graph's control, seeking, event, audio and window interfaces by casting the
 * graph object. GetImage seeks to a second, runs the graph until the grabber has buffered one
 * frame, and copies that frame into a Bitmap. GetLength and GetImage need Open first; Close stops
 * the graph and releases it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using DirectShowLib;


namespace MediaIndex
{
    /// <summary>
    /// DirectShowによるスキャン処理実装。
    /// </summary>
    public class VideoDs : ScannerBase
    {
        #region プロパティ

        public override string Name
        {
            get
            {
                return "video/ds";
            }
        }


        #endregion
        #region グラフ再生部分

        /// <summary>
        /// The graph and the interfaces cast from it; these and the filters below live from Open
        /// until Close.
        /// </summary>
        IGraphBuilder graphBuilder;
        ISampleGrabber sampleGrabber;
        IMediaEventEx mediaEvt;
        IMediaSeeking mediaSeek;
        IMediaControl mediaCtrl;
        IBasicAudio basicAudio;
        IVideoWindow videoWin;

        IBaseFilter source;
        NullRenderer nullRenderer;

        /// <summary>
        /// グラフの構成を出力する。
        /// </summary>
        public string DumpGraph()
        {
            // Filters are fetched one per call to Next, which returns 0 while a filter was
            // fetched; each filter adds a line with its name and class ID.
            IEnumFilters enumFilters;
            graphBuilder.EnumFilters(out enumFilters);

            var filters = new IBaseFilter[1];
            string ret = "";
            while (enumFilters.Next(filters.Length, filters, IntPtr.Zero) == 0)
            {
                //フィルター名を取得
                FilterInfo info;
                filters[0].QueryFilterInfo(out info);
                //クラスＩＤを取得
                Guid classId;
                filters[0].GetClassID(out classId);

                ret += info.achName + "   (" + classId + ")" + "\r\n";

                filters[0] = null;
            }
            filters = null;

            return ret;
        }

        /// <summary>
        /// 指定したフィルター同士を接続する
        /// </summary>
        private void ConnectFilter(IBaseFilter f1, IBaseFilter f2)
        {
            // Tries every output pin of f1 against every input pin of f2, in index order, and
            // returns at the first connection. DsFindPin returns null past the last pin, which
            // ends each loop.
            for (int pin1Idx = 0; ; pin1Idx++)
            {
                IPin pin1 = DsFindPin.ByDirection(f1, PinDirection.Output, pin1Idx);
                if (pin1 == null) break;

                for (int pin2Idx = 0; ; pin2Idx++)
                {
                    IPin pin2 = DsFindPin.ByDirection(f2, PinDirection.Input, pin2Idx);
                    if (pin2 == null) break;
                    int hr = graphBuilder.Connect(pin1, pin2);
                    if (Succeeded(hr))
                        return;
                    else if (hr != unchecked((int)0x80040217))
                        DsError.ThrowExceptionForHR(hr);
                }
            }

            // Reached when no pair connected, including when either filter has no pins in the
            // needed direction.
            throw new Exception("接続するピンがありません。");

        }

        /// <summary>
        /// 指定した結果が成功を示しているか判定する。
        /// </summary>
        private bool Succeeded(int hr)
        {
            // HRESULT values at or above zero count as success, including S_FALSE.
            return (hr >= 0);
        }

        /// <summary>
        /// 媒体を開いて準備する
        /// </summary>
        public override void Open(string path)
        {
            //グラフビルダを作成
            graphBuilder = (IGraphBuilder)new FilterGraph();

            //ファイル読み込みフィルタを作成してグラフに追加
            DsError.ThrowExceptionForHR(graphBuilder.AddSourceFilter(path, "source", out source));

            // サンプルグラバを作成してグラフに追加
            sampleGrabber = (ISampleGrabber)new SampleGrabber();
            DsError.ThrowExceptionForHR(graphBuilder.AddFilter((IBaseFilter)sampleGrabber, "samplegrabber"));

            // SampleGrabberの出力
            AMMediaType mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB32;
            mediaType.formatType = FormatType.VideoInfo;
            // The type is set before the connection below, so the source-to-grabber link is
            // negotiated as RGB32 video.
            sampleGrabber.SetMediaType(mediaType);
            DirectShowLib.DsUtils.FreeAMMediaType(mediaType);


            //ソースとSampleGrabberをつなぐ
            ConnectFilter(source, (IBaseFilter)sampleGrabber);


            // NullRendererを作成してグラフへ追加
            nullRenderer = new NullRenderer();
            // The null renderer ends the chain, so frames are consumed without being displayed.
            graphBuilder.AddFilter((IBaseFilter)nullRenderer, "null");

            // SampleGrabberとNullRendererを接続する
            ConnectFilter((IBaseFilter)sampleGrabber, (IBaseFilter)nullRenderer);

            //IMediaEventインタフェースを取得
            mediaEvt = (IMediaEventEx)graphBuilder;

            //シーク関係
            mediaSeek = (IMediaSeeking)graphBuilder;

            // IMediaControlインタフェースを取得する
            mediaCtrl = (IMediaControl)graphBuilder;

            // IBasicAudioインタフェースを取得する
            basicAudio = (IBasicAudio)graphBuilder;

            //ウィンドウ
            videoWin = (IVideoWindow)graphBuilder;

            //初期表示の準備。最初の音を出さないように
            basicAudio.put_Volume(-10000);

            //ウィンドウ。
            videoWin.put_AutoShow(OABool.False);

            //1サンプルを取得したら停止する
            sampleGrabber.SetOneShot(true);
            //サンプルを保存しておく
            sampleGrabber.SetBufferSamples(true);
        }

        /// <summary>
        /// 停止。グラフとフィルターを解放する
        /// </summary>
        public override void Close()
        {
            // The graph is stopped before the filters and the graph are released through their COM
            // wrappers.
            if (mediaCtrl != null)
                mediaCtrl.Stop();
            ReleaseComObjects(nullRenderer, sampleGrabber, source, graphBuilder);
            nullRenderer = null;
            sampleGrabber = null;
            source = null;
            graphBuilder = null;
            mediaCtrl = null;
        }

        /// <summary>
        /// 再生時間を秒単位で取得する。
        /// </summary>
        public override int GetLength()
        {
            //長さを取得しておく
            long streamLength = 0;
            mediaSeek.GetDuration(out streamLength);

            // The duration is in 100-ns units, so dividing by 10,000,000 gives whole seconds,
            // truncated: 957,000,000 gives 95.
            return (int)(streamLength / 10000000L);
        }

        /// <summary>
        /// サムネイルを抽出する
        /// </summary>
        public override Bitmap GetImage(int pos)
        {
            // The position in seconds becomes 100-ns units, and the stop time is 100,000,000 units
            // (ten seconds) later. Both ends snap to key frames.
            long start = (long)pos * 10000000L;
            long end = start + 100000000;


            //最初のフレームだけを再生する。
            // アクセスする位置を指定する
            DsError.ThrowExceptionForHR(mediaSeek.SetPositions(new DsLong(start), AMSeekingSeekingFlags.AbsolutePositioning | AMSeekingSeekingFlags.SeekToKeyFrame, new DsLong(end), AMSeekingSeekingFlags.AbsolutePositioning | AMSeekingSeekingFlags.SeekToKeyFrame));

            // 再生開始する
            DsError.ThrowExceptionForHR(mediaCtrl.Run());

            // 再生が終わるまで待機する
            FilterState state;
            // Waits up to 10,000 ms for the graph to reach the running state.
            mediaCtrl.GetState(10000, out state);

            // 再生が終了するまで待機
            // DirectShowは非同期で動作しているので再生終了を
            // 待機しないと静止画取得に失敗する。
            EventCode evCode;
            // One-shot mode ends the stream after the first sample, so completion means a frame is
            // buffered. Any other event, or the 60-second timeout, fails the call.
            DsError.ThrowExceptionForHR(mediaEvt.WaitForCompletion(60000, out evCode));
            if (evCode != EventCode.Complete)
                throw new Exception("シークに失敗");


            // 再生を停止する
            mediaCtrl.Stop();


            // サンプルサイズを取得するため、接続メディアタイプを取得する。
            VideoInfoHeader vih = new VideoInfoHeader();
            AMMediaType mt = new AMMediaType();
            // The connected type gives the negotiated frame size; it is freed once the width and
            // height are read.
            DsError.ThrowExceptionForHR(sampleGrabber.GetConnectedMediaType(mt));

            vih = (VideoInfoHeader)Marshal.PtrToStructure(mt.formatPtr, typeof(VideoInfoHeader));

            // ビットマップの幅
            int width = vih.BmiHeader.Width;
            // ビットマップの高さ
            int height = vih.BmiHeader.Height;

            // AMMediaTypeを解放する
            DirectShowLib.DsUtils.FreeAMMediaType(mt);


            // ビットマップの幅・高さ、ピクセルフォーマットからBitmapオブジェクトを作成する。
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);


            // RGB32 uses four bytes per pixel, so 1920x1080 needs 8,294,400 bytes. The grabber
            // copies the buffered frame straight into the locked bitmap memory.
            int length = width * height * 4;
            DsError.ThrowExceptionForHR(sampleGrabber.GetCurrentBuffer(ref length, bmpData.Scan0));
            //ビットマップをロックしていたスレッドを解放する
            bmp.UnlockBits(bmpData);


            // This equals a plain vertical flip: RGB frames from the grabber arrive bottom-up,
            // while Bitmap rows run top-down.
            bmp.RotateFlip(RotateFlipType.Rotate180FlipX);

            return bmp;
        }

    }


    #endregion
}
