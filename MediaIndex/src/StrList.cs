/*
 * Loads a UTF-8 text file as a list of lines in file order, dropping empty lines and lines
 * starting with "//"; duplicates are kept. Load appends to the current contents, so calling it
 * twice repeats every line.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace MediaIndex {
    class StrList : List<String> {
        String path;
        
        public StrList(String path) : base() {
            this.path = path;
        }
        
        public void Load() {
            using(StreamReader sr = new StreamReader(this.path, System.Text.Encoding.GetEncoding("utf-8"))) {
                foreach(String value in sr.ReadToEnd().Split(new String[]{"\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries)) {
                    if(value.Length < 2 || !value.StartsWith("//")) {
                        this.Add(value);
                    }
                }
            }
        }
    }
}
