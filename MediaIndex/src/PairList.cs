/*
 * Keeps an ordered list of string key/value pairs that is read from and written to a UTF-8 text
 * file of key=value lines. Load reads the file at the path given to the constructor and stores
 * each line through the string indexer. As a result, a repeated key keeps the position of its
 * first line but takes the value of its last line. Save rewrites the whole file in list order, and
 * lookups scan the list from the front.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace MediaIndex {
    class PairList : List<KeyValuePair<String, String>> {
        String path;
        
        public PairList(String path) : base() {
            this.path = path;
        }

        /// <summary>
        /// Reading returns null when the key is absent. Writing replaces the first pair with that
        /// key in place, keeping its position, or appends a new pair at the end.
        /// </summary>
        public String this[String key] {
            get {
                foreach(KeyValuePair<String, String> value in this) {
                    if(value.Key == key) {
                        return value.Value;
                    }
                }
                return null;
            }
            set {
                for(int i = 0; i < this.Count; i++) {
                    if(this[i].Key == key) {
                        this[i] = new KeyValuePair<String, String>(key, value);
                        return;
                    }
                }
                this.Add(new KeyValuePair<String, String>(key, value));
            }
        }

        public void Save() {
            using(StreamWriter sw = new StreamWriter(this.path, false, System.Text.Encoding.GetEncoding("utf-8"))) {
                foreach(KeyValuePair<String, String> kv in this) {
                    sw.WriteLine(kv.Key + "=" + kv.Value);
                }
            }
        }
        
        public void Load() {
            // Load adds to whatever the list already holds, and the file must exist, since the
            // reader is opened without any check.
            using(StreamReader sr = new StreamReader(this.path, System.Text.Encoding.GetEncoding("utf-8"))) {
                foreach(String value in sr.ReadToEnd().Split(new String[]{"\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries)) {
                    // Empty lines were already dropped by the split, and lines starting with "//"
                    // are treated as comments and skipped.
                    if(value.Length < 2 || !value.StartsWith("//")) {
                        // The line is split at the first '=', so "a=b=c" gives key "a" and value
                        // "b=c", and "a=" gives an empty value rather than null.
                        int i = value.IndexOf('=');
                        if(i == -1) {
                            Log.Alert("'=' がありません。この行は無視されます。ファイル: {0} - 設定: {1}".Formatex(this.path, value));
                            continue;
                        }
                        String key = value.Substring(0, i);
                        String v = "";
                        if(i + 1 < value.Length) {
                             v = value.Substring(i + 1);
                        }
                        this[key] = v;
                    }
                }
            }
        }
    }
}
