namespace ZendeNex {
    using System.Html;
    using System.Runtime.CompilerServices;
    using jQueryApi;

    /// <summary>
    /// An object to interface with underling csslib representation.
    /// </summary>
    [ImportedAttribute]
    public sealed class DynamicStyleSheet {
        /// <summary>
        /// Standard browsers list rules here. MSIE uses rules below.
        /// </summary>
        public Element[] cssRules;
        public string href;
        public int length;

        // MSIE
        public Element[] rules;
        public string title;
    }
}
