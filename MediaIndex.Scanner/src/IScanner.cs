namespace MediaIndex
{
    /// <summary>
    /// スキャナーのインタフェース
    /// </summary>
    public interface IScanner
    {
        /// <summary>
        /// Scanner名
        /// </summary>
        string Name { get; }

        // 開く
        void Open(string path);

        //概要情報を取得
        string GetDesc();
        
        /// <summary>
        /// シーク長さを取得する。
        /// </summary>
        int GetLength();
        
        /// <summary>
        /// サムネイルを取得する
        /// </summary>
        void GetThumb(string path, int width, int height, int col, int row, int quality);

        /// <summary>
        /// 終了。
        /// </summary>
        void Close();
    }
}
