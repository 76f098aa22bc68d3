/*
 * Holds process-wide settings in static fields, filled from per-user definition files, plus the
 * reading converter that other code calls through Yomi. Load reads main.def and thumb.def once,
 * builds one ThumbInfo per thumb entry, and then calls Reload. Reload can also be called on its
 * own to re-read the player, media type and folder lists.
 */
using System.Collections.Generic;

namespace MediaIndex
{
    class AppState
    {
        public static List<ThumbInfo> ThumbInfoList = new List<ThumbInfo>();
        public static IYomi Yomi;

        public static PairList Main;
        public static StrList Folder;
        public static PairList Player;
        public static PairList MediaType;
        public static PairList Thumb;

        public static void Load()
        {
            Main = new PairList(Util.GetUserPath("main.def"));
            Main.Load();
            Thumb = new PairList(Util.GetUserPath("thumb.def"));
            Thumb.Load();
            foreach( KeyValuePair<string,string> thumb in Thumb )
            {
                // Only the values from thumb.def are used here; the keys are not passed to
                // ThumbInfo.
                ThumbInfoList.Add( new ThumbInfo(thumb.Value));
            }

            Reload();
        }


        public static void Reload()
        {
            Player = new PairList(Util.GetUserPath("player.def"));
            Player.Load();
            MediaType = new PairList(Util.GetUserPath("mediatype.def"));
            MediaType.Load();

            Folder = new StrList(Util.GetUserPath("folder.def"));
            Folder.Load();
            for(int i=0; i<Folder.Count; i++)
            {
                var dir = Folder[i];
                // Removes one trailing backslash, so "D:\Video\" becomes "D:\Video". Indexer
                // queues these values as root folders.
                Folder[i] = dir[dir.Length-1] == '\\' ? dir.Substring(0,dir.Length-1) : dir;
            }
        }
    }
}
