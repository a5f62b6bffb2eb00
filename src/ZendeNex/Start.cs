/*
 * Browser-side helpers for a Script#-compiled page: deferral and polling, id generation, event
 * cancelling, localStorage/sessionStorage wrappers, URL string handling, full-page overlays with a
 * loading spinner, and POST calls to a server transaction script. Sql runs every request as a
 * chain on a new Await: a session-key step is added first, then the AJAX call, and the chain is
 * committed into the caller's Await, whose result is set through Done. Surface uses Alnerio to
 * cancel mouse events on its overlays and to poll. Uri reads and writes the stored version id
 * through Storage. Hider and Spinner keep reference counts, so every "on" call needs a matching
 * "off" call.
 */
using System;
using System.Collections.Generic;
using jQueryApi;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;

[module: IgnoreNamespace]
namespace ZendeNex
{
    public static class Alnerio {
        [AlternateSignature]
        public static extern void Defer(Action fn);
        /// <summary>
        /// A ms of -1 runs fn at once, synchronously. The one-argument signature compiles to a call
        /// with a single argument, so Arguments.Length is 1 and the timeout falls back to 1 ms.
        /// </summary>
        public static void Defer(Action fn, int ms) {
            if (ms == -1) fn();
            else Window.SetTimeout(fn, Arguments.Length > 1 ? ms : 1);
        }
        /// <summary>
        /// Suffix counter for NewId. It runs 1, 2, … 100000 and then wraps back to 1.
        /// </summary>
        static int _idCnt = 0;

        /// <summary>
        /// Holds the most recent event passed to CancelEvent.
        /// </summary>
        public static jQueryEvent LastEvent;

        /// <summary>
        /// Joins a random number from 0 to 10000000, "q", the current time in milliseconds, "n" and
        /// the wrapping counter. Two ids made in the same millisecond still differ by their
        /// counter.
        /// </summary>
        public static string NewId {get {
            return RandomOf(10000000) + "q" + new Date().GetTime() + "n" + (_idCnt = _idCnt > 99999 ? 1 : _idCnt + 1);
        }}

        [AlternateSignature]
        public static extern void WaitOn(Action<jQueryObject> fn, string condition);
        [AlternateSignature]
        public static extern void WaitOn(Action<jQueryObject> fn, string condition, int maxWait);

        [AlternateSignature]
        public static extern void WaitOn(Action fn, Func<bool> condition);
        [AlternateSignature]
        public static extern void WaitOn(Action fn, Func<bool> condition, int maxWait);

        /// <summary>
        /// Each handler is bound under the "swallowed" namespace, so el.Unbind(".swallowed")
        /// removes all of them and leaves other handlers alone.
        /// </summary>
        public static jQueryObject SwallowAllMouseEvents(jQueryObject el) {
            return el.Bind("click.swallowed", e => CancelEvent(e))
                     .Bind("dblclick.swallowed", e => CancelEvent(e))
                     .Bind("mousedown.swallowed", e => CancelEvent(e))
                     .Bind("mouseup.swallowed", e => CancelEvent(e))
                     .Bind("mouseover.swallowed", e => CancelEvent(e))
                     .Bind("mouseenter.swallowed", e => CancelEvent(e))
                     .Bind("mouseleave.swallowed", e => CancelEvent(e));        
        }

        /// <summary>
        /// A null event is ignored. Otherwise it is recorded in LastEvent, other handlers on the
        /// element and its ancestors are stopped, and the browser default is blocked.
        /// </summary>
        public static void CancelEvent(jQueryEvent e) {
            if (e == null) return;
            LastEvent = e;
            e.StopImmediatePropagation();
            e.StopPropagation();
            e.PreventDefault();
        }
        /// <summary>
        /// Returns an integer from 0 to max inclusive. With max 3, Random()*4 is floored to 0, 1, 2
        /// or 3.
        /// </summary>
        public static int RandomOf(int max) {
            return (int)Math.Floor(Math.Random() * (max + 1));
        }

        /// <summary>
        /// Counts how many times Surface.Hider has removed a hider element. Nothing in this code
        /// reads it.
        /// </summary>
        public static int SvCnt = 0;
        /// <summary>
        /// At run time condition is either a function or a jQuery selector string, told apart by
        /// script type. A string is true once it matches at least one element, and the selection is
        /// passed to fn. A function passes null. A positive maxWait is relative milliseconds and 0
        /// means 5000. Recursive calls pass the absolute deadline as a negative number, so -(-dt)
        /// gives it back. Polling repeats every 13 ms. fn is also called when the deadline passes
        /// with the condition still false, so callers must check the result.
        /// </summary>
        public static void WaitOn(Action<object> fn, Func<bool> condition, int maxWait) {
            int dt = maxWait < 0 ? -maxWait : Date.Now.GetTime() + (maxWait == 0 ? 5000 : maxWait);
            jQueryObject o = null;
            // The cast through object is needed because the compiled signature is typed Func<bool>
            // while a selector string may arrive instead.
            bool b = Type.GetScriptType(condition) == "function" ? condition() : (o = jQuery.Select((string)(object)condition)).Length > 0;
            if (Date.Now.GetTime() > dt || b) fn(o);
            else Defer(delegate { WaitOn(fn, condition, -dt); }, 13);
        }
        /// <summary>
        /// Uses the script instanceof operator against the jQuery constructor.
        /// </summary>
        public static bool IsjQueryObject(object o) {
            return (bool)Script.Literal("{0} instanceof jQuery", o);
        }
    }

    public static class Sql
    {
        /// <summary>
        /// Default endpoint for every transaction, built once from the configured application path.
        /// </summary>
        static readonly string TransactUrl = Uri.Join(Project.Config.AppPath, "sql.transact.php");
        /// <summary>
        /// Latest cache marker returned by GetDataAw. DataChangedAw compares against it.
        /// </summary>
        static int _lastCache = 0;

        /// <summary>
        /// Requests the session key once, when Sql is first used.
        /// </summary>
        static Sql() {
            BrowserUser.GetSessionKeyAw(Await.AsyncAw);
        }

        [AlternateSignature]
        public static extern void StoreDataAw(Await awp, string partitionKey, string rowKey, object content);
        /// <summary>
        /// When rowKey is given, content must be a dictionary, and only its entry under rowKey is
        /// sent. For content {a:1, b:2} with rowKey "b", the stored content is 2. A null rowKey
        /// sends the whole object.
        /// </summary>
        public static void StoreDataAw(Await awp, string partitionKey, string rowKey, object content, string url) {
            if (rowKey != null) {
                Dictionary<string, object> d = (Dictionary<string, object>)content;
                content = d[rowKey];
            }
            StoreRecordAw(awp, partitionKey, rowKey, content, url);
        }

        /// <summary>
        /// Sends transact=insert with the content encoded as JSON and then passed through
        /// Encoder.Encode64. The step completes with true on HTTP success and false on error. The
        /// response body is not read.
        /// </summary>
        public static void StoreRecordAw(Await awp, string partitionKey, string rowKey, object content, string url) {
            new Await().AddAw(BrowserUser.GetSessionKeyAw)
                .AddDl(delegate(Await aw) {
                    jQuery.Ajax(
                        new jQueryAjaxOptions {
                            Url = url ?? TransactUrl,
                            DataType = "json",
                            Type = "POST",
                            Data = Files.Data(
                                new Dictionary("transact", "insert",
                                    "partitionKey", partitionKey,
                                    "rowKey", rowKey,
                                    "content64", Encoder.Encode64(Json.Stringify(content)))
                                ),
                            Success = delegate(object a, string b, jQueryXmlHttpRequest c) {
                                aw.Done(true);
                            },
                            Error = delegate(jQueryXmlHttpRequest a, string b, Exception c) {
                                aw.Done(false);
                            },
                        }
                    );
                }
                ).Commit(awp);
        }

        /// <summary>
        /// Same delete request as RemoveRecordAw, but always sent to TransactUrl.
        /// </summary>
        public static void RemoveDataAw(Await awp, string partitionKey, string rowKey) {
            new Await().AddAw(BrowserUser.GetSessionKeyAw)
                .AddDl(delegate(Await aw) {
                    jQuery.Ajax(
                        new jQueryAjaxOptions {
                            Url = TransactUrl,
                            DataType = "json",
                            Type = "POST",
                            Data = Files.Data(
                                new Dictionary("transact", "delete",
                                    "partitionKey", partitionKey,
                                    "rowKey", rowKey)
                                ),
                            Success = delegate {
                                aw.Done(true);
                            },
                            Error = delegate {
                                aw.Done(false);
                            },
                        }
                    );
                }
                ).Commit(awp);
        }

        /// <summary>
        /// A null url falls back to TransactUrl. Completes with true or false according to the HTTP
        /// outcome.
        /// </summary>
        public static void RemoveRecordAw(Await awp, string partitionKey, string rowKey, string url) {
            new Await().AddAw(BrowserUser.GetSessionKeyAw)
                .AddDl(delegate(Await aw) {
                    jQuery.Ajax(
                        new jQueryAjaxOptions {
                            Url = url ?? TransactUrl,
                            DataType = "json",
                            Type = "POST",
                            Data = Files.Data(
                                new Dictionary("transact", "delete",
                                    "partitionKey", partitionKey,
                                    "rowKey", rowKey)
                                ),
                            Success = delegate {
                                aw.Done(true);
                            },
                            Error = delegate {
                                aw.Done(false);
                            },
                        }
                    );
                }
                ).Commit(awp);
        }

        [AlternateSignature]
        public static extern void GetDataAw(Await awp, string partitionKey, string rowKey);
        /// <summary>
        /// A successful response is expected to be an object holding lastCache (a number) and
        /// content (a JSON string). lastCache is saved for DataChangedAw and the parsed content
        /// becomes the step result.
        /// </summary>
        public static void GetDataAw(Await awp, string partitionKey, string rowKey, string url) {
            new Await().AddAw(BrowserUser.GetSessionKeyAw)
                .AddDl(delegate(Await aw) {
                    jQuery.Ajax(
                        new jQueryAjaxOptions {
                            Url = url ?? TransactUrl,
                            Type = "POST",
                            DataType = "json",
                            Data = Files.Data(
                                new Dictionary("transact", "select",
                                    "partitionKey", partitionKey,
                                    "rowKey", rowKey)
                                ),
                            Success = delegate(object data, string textStatus, jQueryXmlHttpRequest request) {
                                // A null body, a missing field or unparsable content all end in
                                // the catch or fall through, and the step completes with null
                                // instead of throwing.
                                try {
                                    if (data != null) {
                                        Dictionary d = (Dictionary)data;
                                        _lastCache = (int)d["lastCache"];
                                        aw.Done(Json.Parse((string)d["content"]));
                                        return;
                                    }
                                }
                                catch { }
                                aw.Done(null);
                            },
                            Error = delegate(jQueryXmlHttpRequest request, string textStatus, Exception error) {
                                // On transport errors the failure is logged and the step still
                                // completes with null, so callers cannot tell "no data" from
                                // "request failed".
                                Inform.Error("Sql.GetDataAw {0}, {1}", textStatus, error.Message);
                                aw.Done(null);
                            }
                        }
                    );
                }
                ).Commit(awp);
        }
                /// <summary>
                /// Completes with true only when the server's lastCache is strictly greater than
                /// the value last seen by GetDataAw. With _lastCache 5, a reply of 7 gives true and
                /// a reply of 5 gives false. _lastCache is not updated here, so the answer stays
                /// true until GetDataAw runs again.
                /// </summary>
                public static void DataChangedAw(Await awp, string partitionKey, string rowKey) {
            new Await().AddAw(BrowserUser.GetSessionKeyAw)
                .AddDl(delegate(Await aw) {
                    jQuery.Ajax(
                        new jQueryAjaxOptions {
                            Url = TransactUrl,
                            Type = "POST",
                            DataType = "json",
                            Data = Files.Data(
                                new Dictionary("transact", "changed",
                                    "partitionKey", partitionKey,
                                    "rowKey", rowKey)
                                ),
                            Success = delegate(object data, string textStatus, jQueryXmlHttpRequest request) {
                                try {
                                    if (data != null) {
                                        Dictionary d = (Dictionary)data;
                                        var lastCache = (int)d["lastCache"];
                                        aw.Done(lastCache > _lastCache);
                                        return;
                                    }
                                }
                                catch { }
                                aw.Done(false);
                            },
                            Error = delegate(jQueryXmlHttpRequest request, string textStatus, Exception error) {
                                Inform.Error("Sql.GetDataAw {0}, {1}", textStatus, error.Message);
                                aw.Done(false);
                            }
                        }
                    );
                }
                ).Commit(awp);
        }
    }

    public static class Storage
    {
        public static void SetLocal(string n, object v) {
            DbPackage(n, v, Window.LocalStorage);
        }
        /// <summary>
        /// Writes v only when GetLocal reports no current value, so an existing setting is kept.
        /// </summary>
        public static void DefaultLocal(string n, object v) {
            if (GetLocal(n) == null)
                DbPackage(n, v, Window.LocalStorage);
        }
        public static void SetSession(string n, object v) {
            DbPackage(n, v, Window.SessionStorage);
        }

        public static object GetLocal(string n) {
            return DbUnpackage(n, Window.LocalStorage);
        }
        public static object GetSession(string n) {
            return DbUnpackage(n, Window.SessionStorage);
        }

        /// <summary>
        /// If RemoveItem throws, the entry is overwritten with an empty string instead.
        /// </summary>
        public static void RemoveLocal(string n) {
            try {
                Window.LocalStorage.RemoveItem(n);
            }
            catch(Exception) {
                Window.LocalStorage[n] = "";
            }
        }
        public static void RemoveSession(string n) {
            try {
                Window.SessionStorage.RemoveItem(n);
            }
            catch (Exception) {
                Window.SessionStorage[n] = "";
            }
        }

        public static bool CompareLocal(string n, object v) {
            return CompareObjects(DbUnpackage(n, Window.LocalStorage), v);
        }
        /// <summary>
        /// Returns false when either side is null or undefined, even when both are. Otherwise it
        /// compares JSON text, so key order matters: {a:1,b:2} and {b:2,a:1} compare unequal.
        /// </summary>
        public static bool CompareObjects(object a, object b) {
            if (Script.IsNullOrUndefined(a) || Script.IsNullOrUndefined(b)) return false;
            return Json.Stringify(a) == Json.Stringify(b);
        }

        /// <summary>
        /// Values whose script type is "object" go through Rx.FnStringify behind the marker prefix.
        /// Everything else is stored with ToString. Numbers therefore come back as strings:
        /// SetLocal("n", 5) later reads as "5".
        /// </summary>
        static void DbPackage(string n, object v, System.Html.Data.Storage store) {
            string type = Type.GetScriptType(v);
            switch (type) {
                case "object": 
                    v = "@@object@@" + Rx.FnStringify(v); 
                    break;
                default: v = v.ToString();
                break;
            }
            store.SetItem(n, v);
        }

        /// <summary>
        /// A missing key gives undefined. The marker is exactly 10 characters long, so Substr(10)
        /// leaves the serialized text. That text is wrapped in parentheses so an object literal
        /// evaluates as an expression and not as a block. A parse failure is logged at debug level
        /// and also gives undefined.
        /// </summary>
        static object DbUnpackage(string n, System.Html.Data.Storage store) {
            string v = (string)store.GetItem(n);
            try {
                if (Script.IsNull(v)) return Script.Literal("undefined");
                if (((RegularExpression)Script.Literal("/^@@object@@/")).Test(v)) {
                    return Script.Eval("(" + v.Substr(10) + ")");
                }
                return StringValue(v);
            }
            catch (Exception e) {
                Inform.Debug("Syntax error parsing stored \"" + n + "\" object: " + e);
            }
            return Script.Literal("undefined");
        }

        /// <summary>
        /// Maps only the four literal keyword strings back to their values. Any other text, numbers
        /// included, is returned as a string.
        /// </summary>
        public static object StringValue(string v) {
            switch (v) {
                case "true": return true;
                case "false": return false;
                case "null": return null;
                case "undefined": return Script.Literal("undefined");
            }
            return v;
        }
    } 

    [IgnoreNamespace]
    public static class Surface {
        /// <summary>
        /// Stacking order for the overlays: hider 2000 &lt; glass 2100 &lt; content above the hider
        /// 2200 &lt; content above the glass 2300.
        /// </summary>
        public const string AboveStyles = ".HiderZee {z-index: 2000;} .GlassZee {z-index: 2100;} .AboveHider {z-index: 2200;} .AboveGlass {z-index: 2300;}";

        /// <summary>
        /// Reference count of active Hider(true) calls. The element is created on the first call
        /// and removed only when the count falls back to zero.
        /// </summary>
        static int _hiderCount = 0;
        static jQueryObject HiderElement;

        [AlternateSignature]
        public static extern void HiderAw(Await awp, bool hiderOn);
        /// <summary>
        /// Switches the hider synchronously, then completes awp at once.
        /// </summary>
        public static void HiderAw(Await awp, bool hiderOn, double opacity) { Hider(hiderOn, opacity); awp.Done(); }
        [AlternateSignature]
        public static extern jQueryObject Hider(bool hiderOn);
        [AlternateSignature]
        public static extern jQueryObject Hider(bool hiderOn, double opacity);
        /// <summary>
        /// For example, on, on, off leaves the count at 1 and the surface in place. A second off
        /// brings it to 0 and removes it. Opacity defaults to 0.75 and the background to black. The
        /// surface covers the whole document and swallows every mouse event under the hider.
        /// </summary>
        public static jQueryObject Hider(bool hiderOn, double opacity, string background) {
            MyCss.AddStyleOnce(AboveStyles);

            opacity = Script.Value<double>(opacity, 0.75);

            if (hiderOn) {
                if (_hiderCount++ > 0) return jQuery.Select("#HiderSurface");
                HiderElement = jQuery.FromHtml("<div id='HiderSurface'/>").AppendTo(Document.Body)
                    .CSS(GlassCss(background ?? "#000"))
                    .CSS(new Dictionary("opacity", opacity))
                    .AddClass("HiderZee")
                    .Show();
                Alnerio.SwallowAllMouseEvents(HiderElement);
                return HiderElement;
            }
            else {
                if ((_hiderCount -= 1) > 0) return jQuery.Select("#HiderSurface");
                jQuery.Select(".HiderSpinner").Remove();
                var p = HiderElement;
                HiderElement = null;
                if (p != null) {
                    Alnerio.SvCnt++;
                    p.Remove();
                }
            }
            return null;
        }

        [AlternateSignature]
        public static extern jQueryObject Glass();
        /// <summary>
        /// Any existing glass is first removed with its close callback fired. The new glass is
        /// transparent and cancels every mousedown. A mousedown on the glass itself, not on its
        /// children, closes it only when clickFn was given. Without clickFn the glass stays until
        /// GlassOff is called.
        /// </summary>
        public static jQueryObject Glass(jQueryEventHandler clickFn) {
            MyCss.AddStyleOnce(AboveStyles);
            GlassOff();
            var glass = jQuery.FromHtml("<div class='VirtualGlass'/>");
            glass.AppendTo(Document.Body)
                .CSS(GlassCss("transparent"))
                .AddClass("GlassZee")
                .MouseDown(e => {
                    if (e.Target == glass[0]) {
                        if (clickFn != null) GlassOff();
                    }
                    Alnerio.CancelEvent(e);
                });
            // GlassOff reads the callback from this data slot and runs it.
            glass.Data("GlassOffFn", clickFn);
            // On window resize the glass is rebuilt at the new document size. The callback is
            // removed from the data first so that GlassOff does not fire it, and is then handed to
            // the new glass.
            jQuery.Window.Unbind("resize.Glass").Bind("resize.Glass",
                e => {
                    var g = jQuery.Select("body > .VirtualGlass");
                    var fn = (jQueryEventHandler)g.GetDataValue("GlassOffFn");
                    g.RemoveData("GlassOffFn");
                    GlassOff();
                    Glass(fn);
                }
            );
            return glass;
        }

        /// <summary>
        /// Absolute box at the document origin, sized to the full document rather than the
        /// viewport, so it also covers scrolled-off content.
        /// </summary>
        public static Dictionary GlassCss(string bkgnd) {
            return new Dictionary(
                "position", "absolute",
                "top", 0,
                "left", 0,
                "width", Metrics.DocumentWidth(),
                "height", Metrics.DocumentHeight(),
                "margin", 0,
                "padding", 0,
                "background", bkgnd);
        }

        [AlternateSignature]
        public static extern void GlassOff();
        /// <summary>
        /// Handles each glass that is a direct child of body. Its stored callback runs unless
        /// noClick is set. It is removed, together with every window handler in the "Glass"
        /// namespace, unless its GlassStay data is truthy. Calling with no argument leaves noClick
        /// undefined, which counts as false.
        /// </summary>
        public static void GlassOff(bool noClick) {
            var l = jQuery.Select("body > .VirtualGlass");
            if (l.Length > 0)
                l.Each((i, domEl) => {
                    var el = jQuery.FromElement(domEl);
                    var fn = (Action)el.GetDataValue("GlassOffFn");    
                    if (!noClick && fn != null) 
                        fn();
                    if (!(bool)el.GetDataValue("GlassStay")) {
                        jQuery.Window.Unbind(".Glass");
                        el.RemoveData("GlassOffFn");
                        el.RemoveData("GlassStay");
                        el.Remove();
                    }
                });
        }

        /// <summary>
        /// Resizes any hider and glass to the current document size, for example after content
        /// growth changes the page height.
        /// </summary>
        public static void ReSurface() {
            jQuery.Select("#HiderSurface, div.VirtualGlass")
                .CSS(new Dictionary("width", Metrics.DocumentWidth(), "height", Metrics.DocumentHeight()));
        }

        [AlternateSignature]
        public static extern void SpinWaitOn(Action fn, Func<bool> condition);
        [AlternateSignature]
        public static extern void SpinnerTg(jQueryEvent e);
        [AlternateSignature]
        public static extern void Spinner(bool on);
        /// <summary>
        /// Shows the spinner, then waits through Alnerio.WaitOn with a default limit of 60000 ms.
        /// The spinner is hidden before fn runs, whether the condition was met or the time ran out.
        /// </summary>
        public static void SpinWaitOn(Action<object> fn, Func<bool> condition, int maxWait) {
            Spinner(true);
            Alnerio.WaitOn(o => {
                Spinner(false);
                fn(o);
            }, condition, Script.Value<int>(maxWait, 60000));
        }

        [AlternateSignature]
        public static extern void SpinWaitOn(Action<jQueryObject> fn, string condition, int maxWait);

        /// <summary>
        /// Reference count of active spinner requests, handled the same way as _hiderCount.
        /// </summary>
        static int _spinnerCnt = 0;
        /// <summary>
        /// On the first "on" request this shows a hider (opacity 0.8 unless a number is given) and
        /// a loading image centered in the window. The Defer with -1 runs the positioning at once.
        /// On "off", the last matching call resets the count to 0, releases the hider and removes
        /// the spinner.
        /// </summary>
        public static void SpinnerTg(jQueryEvent e, bool on, double opacity) {
            if (on) {
                if (_spinnerCnt++ > 0) return;
                Hider(true, Type.GetScriptType(opacity) == "number" ? opacity : 0.8);
                var spnr = (jQueryApi.UI.PositionObject)jQuery.FromHtml(
                    "<div id='HiderSpinner' class='AboveHider' style='width:300px;text-align:center;'>"
                    + "<img src='" + Uri.Join(Project.Config.ImgPath2, "fbloading.gif") + "'></div>")
                    .AppendTo(Document.Body);
                Alnerio.Defer(delegate {
                    spnr.Position(new jQueryApi.UI.PositionOptions("my", "center", "at", "center", "of", Window.Self));
                }, -1);
            }
            else {
                if ((_spinnerCnt -= 1) > 0) return;
                _spinnerCnt = 0;
                Hider(false);
                jQuery.Select("#HiderSpinner").Remove();
            }
        }

        public static void Spinner(bool on, double opacity) { SpinnerTg(null, on, opacity); }

        /// <summary>
        /// Prepends a large white message inside the current spinner. It does nothing when no
        /// spinner is shown.
        /// </summary>
        public static void SpinnerMsg(string msg) {
            jQuery.Select("#HiderSpinner").Prepend(String.Format("<p style='color:white;font-size:24pt;'>{0}</p>", msg));
        }
        /// <summary>
        /// This static initializer binds the document-level "Spinner" event to SpinnerTg once, so
        /// triggering that event with on/opacity arguments toggles the spinner. The stored boolean
        /// has no other use here.
        /// </summary>
        static readonly bool SpinnerTgB = AddSpinner();
        static bool AddSpinner() {
            jQuery.Document.Bind("Spinner", SpinnerTg);
            return !SpinnerTgB;
        }
    }

    [IgnoreNamespace]
    public static class Uri {
        [AlternateSignature]
        public static extern string Join(string u1, string u2);
        [AlternateSignature]
        public static extern string Join(string u1, string u2, string u3);
        /// <summary>
        /// Returns the version id kept in localStorage. When none exists, BumpVersion creates and
        /// stores one.
        /// </summary>
        public static string MasterVersion {
            get {
                return (string)Storage.GetLocal("MasterVersionId") ?? BumpVersion();
            }
        }
        public static string Relative(string uri) {
            return uri;
        }
        public static string Host { 
            get {
                return Window.Location.Protocol + "//" + Window.Location.HostnameAndPort;
            }
        }
        public static bool IsHttp(string uri) {
            return ((RegularExpression)Script.Literal(@"/^https?:\/\//i")).Test(uri);
        }
        /// <summary>
        /// Adds or replaces the "_" query parameter with the current time in milliseconds, which
        /// gives a URL not seen before.
        /// </summary>
        public static string Uniqueify(string uri) {
            return AddPair(Relative(uri), "_", new Date().GetTime().ToString());
        }
        /// <summary>
        /// Everything before the first "?". A null uri gives "".
        /// </summary>
        public static string Path(string uri) {
            return (Relative(uri) ?? "").Split("?")[0];
        }
        /// <summary>
        /// Text between the first and second "?". When there is no "?", index 1 is undefined and ""
        /// is returned.
        /// </summary>
        public static string Query(string uri) {
            return (uri ?? "").Split("?")[1] ?? "";
        }
        /// <summary>
        /// The path without its last segment and the slash before it. For "img/x/a.png?v=1": Path
        /// is "img/x/a.png" (11 characters), End is "a.png" (5), so Substr(0, 5) gives "img/x".
        /// </summary>
        public static string Front(string uri) {
            var p = Path(uri);
            return p.Substr(0, p.Length - End(uri).Length - 1);
        }
        public static string End(string uri) {
            var a = Path(uri).Split("/"); return a[a.Length - 1];
        }
        /// <summary>
        /// Extension of the last segment, dot included: "a.tar.gz" gives ".gz" and "README" gives
        /// "".
        /// </summary>
        public static string Ext(string uri) {
            var a = End(uri).Split(".");
            return a.Length == 1 ? "" : "." + a[a.Length - 1];
        }
        /// <summary>
        /// Drops only the last dot-suffix: "a.b.txt" becomes "a.b", and a name without a dot is
        /// returned as it is.
        /// </summary>
        public static string RemoveExt(string name) {
            name = name ?? "";
            var a = name.Split(".");
            return a.Length > 1 ? name.Substr(0, name.Length - a[a.Length-1].Length - 1) : name;
        }

        public static string Join(string u1, string u2, string u3, string u4) {
            var b1 = !String.IsNullOrEmpty(u1);
            var b2 = !String.IsNullOrEmpty(u2);
            var b3 = !String.IsNullOrEmpty(u3);
            var b4 = !String.IsNullOrEmpty(u4);
            return (
                (!b1 ? "" : u1.Trim()) +
                (!b2 ? "" : (b1 ? "/" : "") + u2.Trim()) +
                (!b3 ? "" : ((b1 || b2) ? "/" : "") + u3.Trim()) +
                (!b4 ? "" : ((b1 || b2 || b3) ? "/" : "") + u4.Trim()))
                .ReplaceRegex((RegularExpression)Script.Literal(@"/\/+/g"), "/")
                .ReplaceRegex((RegularExpression)Script.Literal(@"/^(https?:)\//g"), "$1//");
        }

        /// <summary>
        /// Splits on "&amp;", then takes the key before the first "=". The value is everything
        /// after that "=", so values may themselves contain "=". Empty keys are skipped and a key
        /// without "=" maps to "". Keys and values are URI-decoded, and a repeated key keeps its
        /// last value.
        /// </summary>
        public static Dictionary Pairs(string txt) {
            Dictionary d = new Dictionary();
            if (txt.Substr(0, 1) == "?") txt = txt.Substr(1);
            string[] ps = txt.Split("&");
            if (ps.Length > 0) {
                foreach (string p in ps) {
                    var a = p.Split("=");
                    if (String.IsNullOrEmpty(a[0])) continue;
                     if (a.Length >= 2) d[a[0].DecodeUriComponent()] = p.Substr(a[0].Length + 1).DecodeUriComponent();
                     else d[a[0].DecodeUriComponent()] = "";
                }
            }
            return d;
        }
        /// <summary>
        /// The current page's query string, parsed once when Uri is first used.
        /// </summary>
        public static readonly Dictionary QueryData = Uri.Pairs(Window.Location.Search);
        /// <summary>
        /// Any exception while parsing gives null.
        /// </summary>
        public static string GetValue (string url, string nm) {
            try {
                return (string)Pairs(Query(url))[nm];
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Joins encoded key=value pairs with "&amp;". A null value is written as an empty string.
        /// </summary>
        public static string Serialize(Dictionary d) {
            string s = "";
            foreach (KeyValuePair<string, object> p in d) { 
                s = s + (s.Length > 0 ? "&" : "") + p.Key.EncodeUriComponent() + "=" + (p.Value ?? "").ToString().EncodeUriComponent();
            }
            return s;
        }
        /// <summary>
        /// For "a.js?x=1" with name "_" and value "9" this gives "a.js?x=1&amp;_=9". The "?" is
        /// always written, even when the resulting query is empty.
        /// </summary>
        public static string AddPair(string uri, string name, string value) {
            var q = Pairs(Query(uri));
            q[name] = value;
            return Path(uri) + "?" + Serialize(q);
        }
        /// <summary>
        /// Returns the address inside the first url(...), with surrounding quotes and whitespace
        /// removed.
        /// </summary>
        public static string ParseFromCss(string css) {
            return (((RegularExpression)Script.Literal("/url\\(\\s*['\"]?(.*?)['\"]?\\s*\\)/g")).Exec(css ?? "")[1] ?? "").Trim();
        }
        /// <summary>
        /// Stores the current time in milliseconds as the new version id. Every later Versionize
        /// call then produces a different query value, so the browser loads fresh copies.
        /// </summary>
        public static string BumpVersion() {
            var s = new Date().GetTime().ToString();
            Storage.SetLocal("MasterVersionId", s);
            return s;
        }
        /// <summary>
        /// URIs without a dot are left as they are. A CSS url(...) expression has its inner address
        /// versioned and is rewritten without quotes, so "url('a.png')" becomes
        /// "url(a.png?_=&lt;version&gt;)". Any other URI gets "_=&lt;version&gt;" added to its
        /// query.
        /// </summary>
        public static string Versionize(string uri) {
            uri = Relative(uri) ?? "";
            if (uri.IndexOf(".") == -1) return uri;
            RegularExpression tstCssUrl = (RegularExpression)Script.Literal("/url\\([^\\)]+\\)/");
            return tstCssUrl.Test(uri) ?
                uri.ReplaceRegex(tstCssUrl, "url(" + AddPair(ParseFromCss(uri), "_", MasterVersion) + ")") :
                AddPair(uri, "_", MasterVersion);
        }
    }
}
