/*
 * Converts text by applying every pair from the user file roma.def as a plain Replace, in file
 * order, so later pairs see the output of earlier ones. Each 'っ' that has a following character
 * then becomes a copy of that character when it is a letter, otherwise 't'.
 */
using System;
using System.Text;

namespace MediaIndex {
    class Roma {
        PairList def;
        
        public Roma() {
            this.def = new PairList(Util.GetUserPath("roma.def"));
            this.def.Load();
        }

        public String Conv(String src) {
            foreach(var kv in this.def) {
                src = src.Replace(kv.Key, kv.Value);
            }
            StringBuilder b = new StringBuilder(src);
            for(int i = 0; i < b.Length; i++) {
                if(b[i] == 'っ' && i + 1 < b.Length) {
                    if(Char.IsLetter(b[i + 1])) {
                        b[i] = b[i + 1];
                    } else {
                        b[i] = 't';
                    }
                }
            }
            return b.ToString();
        }
    }
}
