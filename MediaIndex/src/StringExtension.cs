/*
 * String helpers used across the program. Formatex is String.Format called on the format string,
 * and CompareNC is a case-insensitive equality test. The To methods use Parse, so invalid or null
 * input throws rather than giving a default.
 */
using System;

namespace MediaIndex {
    static class StringExtension {
        public static String Formatex(this String format, params Object[] values) {
            return String.Format(format, values);
        }

        public static Boolean CompareNC(this String str1, String str2) {
            return String.Compare(str1, str2, true) == 0;
        }
        
        public static Int32 ToInt(this String s) {
            return Int32.Parse(s);
        }
        
        public static Int64 ToLong(this String s) {
            return Int64.Parse(s);
        }

        public static DateTime ToDateTime(this String s) {
            return DateTime.Parse(s);
        }
    }
}
