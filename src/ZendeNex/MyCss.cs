/*
 * Injects CSS into the page head as style elements and keeps each in _styles under a name, so a
 * name is added only once. RemoveStyles detaches every recorded element and RestoreStyles appends
 * them back to head. AddStyleTag instead links an external sheet through a versionized url.
 */
namespace ZendeNex {
    using System;
    using System.Collections.Generic;
    using System.Html;
    using System.Runtime.CompilerServices;
    using jQueryApi;

    [IgnoreNamespace]
    public static class MyCss {
        private static Dictionary<string, jQueryObject> _styles;

        [AlternateSignature]
        public static extern void AddStyleOnce(string style);

        private static jQueryObject AddStyle(string style, string name) {
            var jq = jQuery.FromHtml("<style type='text/css'/>").
              Append(style).
              AppendTo("head");

            if (name!=null) jq.Attribute("name", name);

            return jq;
        }

        /// <inspection>
        /// skin to apply to closures.
        /// </inspection>
        public static void AddStyleOnce(string name, string style) {
            if (_styles == null) _styles = new Dictionary<string, jQueryObject>();

            // Arguments.Length is the real argument count. Called with one argument, that argument
            // is both key and CSS text and the element gets a fresh id as its name attribute; with
            // two, name labels it unless it contains a brace.
            style = ((Arguments.Length > 1 ? style : name) ?? "").Trim();
            // Blank CSS adds nothing and an already registered name is never replaced.
            if (!string.IsNullOrEmpty(style) && _styles[name] == null) {
                _styles[name] = AddStyle(style, !(Arguments.Length<=1 || name.IndexOf("{")!=-1) ? name : Alnerio.NewId);
            }
        }

        public static void AddStyleTag(string url) {
            jQuery.FromHtml(
              "<link rel='stylesheet' type='text/css' href='" + Uri.Versionize(url) + "'>").
              AppendTo("head");
        }

        public static void RemoveStyles() {
            if (_styles == null) return;

            foreach(KeyValuePair<string, jQueryObject> it in _styles) {
                it.Value.Detach();
            }
        }

        public static void RestoreStyles() {
            if (_styles == null) return;

            jQueryObject hd = jQuery.Select("head");

            foreach (KeyValuePair<string, jQueryObject> it in _styles) {
                it.Value.AppendTo(hd);
            }
        }
    }
}
