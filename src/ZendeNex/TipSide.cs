/*
 * Lists the four sides on which a tip can be placed.
 */
using System.Html;
using jQueryApi;

namespace ZendeNex {
    public enum TipSide {
        Left,
        Right,
        Top,
        Bottom
    }
}
