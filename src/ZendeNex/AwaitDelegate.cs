/*
 * Callback signatures that receive an Await; one returns nothing, the other an object.
 */
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex {
    public delegate void AwaitDelegate(Await aw);
    public delegate object AwaitObjectDelegate(Await awp);
}
