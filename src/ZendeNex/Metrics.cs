/*
 * Measures the page, the viewport and rendered text. Document sizes come from jQuery, while each
 * window dimension gathers three browser readings and FFilterResults keeps the smallest non-zero
 * one. ScrollBarWidth and TextMetrics render a temporary element into the body, measure it and
 * remove it. The Owner helpers reach the window, document or body that owns a jQuery object's
 * first element.
 */
namespace ZendeNex {
    using System.Html;
    using jQueryApi;

    public static class Metrics {
        public static int DocumentWidth() {
            return jQuery.FromObject(jQuery.Document).GetWidth();
        }

        public static int DocumentHeight() {
            return jQuery.FromObject(jQuery.Document).GetHeight();
        }

        public static int WindowWidth() {
            return FFilterResults(
              Script.IsValue(Window.Self.InnerWidth) ? Window.Self.InnerWidth : 0,
              Script.IsValue(Document.DocumentElement) ? Document.DocumentElement.ClientWidth : 0,
              Script.IsValue(Document.Body) ? Document.Body.ClientWidth : 0);
        }

        public static int WindowHeight() {
            return FFilterResults(
              Script.IsValue(Window.Self.InnerHeight) ? Window.Self.InnerHeight : 0,
              Script.IsValue(Document.DocumentElement) ? Document.DocumentElement.ClientHeight : 0,
              Script.IsValue(Document.Body) ? Document.Body.ClientHeight : 0);
        }

        /// <summary>
        /// A reading of 0 counts as missing. With nWin 1024, nDocel 1007 and nBody 0, n_result
        /// starts at 1024, drops to 1007 because that is smaller, and the zero body value is
        /// skipped, giving 1007.
        /// </summary>
        private static int FFilterResults(int nWin, int nDocel, int nBody) {
            Script.Literal("var n_result = {0} ? {0} : 0; if ({1} && (!n_result || (n_result > {1}))) n_result = {1};", nWin, nDocel);
            return (int)Script.Literal("{0} && (!n_result || (n_result > {0})) ? {0} : n_result;", nBody);
        }

        /// <summary>
        /// The child fills the 50px box before scrolling is forced; once a vertical scrollbar
        /// appears the box's client width shrinks by the bar, so e.g. 50 minus 33 gives 17.
        /// </summary>
        private static int ScrollBarWidth() {
            jQueryObject inner = jQuery.FromHtml("<div style='width:50px;height:50px;overflow:hidden;position:absolute;top:200px;left:200px;'><div style='height:100px;'></div></div>").AppendTo(Document.Body);
            jQueryObject child = inner.Find("div");
            int w1 = child[0].OffsetWidth;
            inner.CSS("overflow-y", "scroll");
            int w2 = inner[0].ClientWidth;
            inner.Remove();
            return w1 - w2;
        }

        /// <summary>
        /// Copies the host's font family, size and line height onto an inline-block so its box
        /// wraps the content, which is inserted as HTML; returns width then height.
        /// </summary>
        public static int[] TextMetrics(jQueryObject host, string text) {
            // Embed an inline block to get the width/height
            var tw = jQuery.FromHtml("<div style='display:inline-block'/>").
              AppendTo(Document.Body).
              CSS(
                new Dictionary(
                  "font-family", host.GetCSS("font-family"),
                  "font-size", host.GetCSS("font-size"),
                  "line-height", host.GetCSS("line-height")
                )
              ).
              Html(text);

            int[] rv = new[] { tw.GetInnerWidth(), tw.GetInnerHeight() };
            tw.Remove();
            // MSIE got a glyph cut out of it if it computed the exact same
            // metrics.  I don't really know why, but this should be a fine fix.
            if (jQuery.Browser.MSIE) rv[0]++;
            return rv;
        }

        public static jQueryObject OwnerWindow(jQueryObject el) {
            // Uses defaultView, falling back to parentWindow, and looks only at the first element.
            return jQuery.FromObject(Script.Literal("{0}[0].ownerDocument.defaultView || {0}[0].ownerDocument.parentWindow", el));
        }

        public static jQueryObject OwnerDocument(jQueryObject el) {
            return jQuery.FromObject(Script.Literal("{0}[0].ownerDocument", el));
        }

        public static jQueryObject OwnerBody(jQueryObject el) {
            return jQuery.FromObject(Script.Literal("{0}[0].ownerDocument.body", el));
        }
    }
}
