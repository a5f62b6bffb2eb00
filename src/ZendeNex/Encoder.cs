using System;

namespace ZendeNex
{
    public static class Encoder {
        // base64 of the text's UTF-8 bytes
        public static string Encode64(string s) {
            // btoa alone throws on characters above 0xFF; encodeURIComponent then unescape give it
            // one character per UTF-8 byte, so "é" encodes as two bytes.
            return (string)Script.Literal("btoa(unescape(encodeURIComponent({0})))", s);
        }
    }
}
