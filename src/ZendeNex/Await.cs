/*
 * Drives a chain of asynchronous steps in the browser. Steps added with Que run side by side
 * first; steps added with AddDl, AddDx, AddAw or AddFn then run one at a time, and each step
 * signals completion by calling Done on the Await it receives. Commit copies the saved serial
 * list, resets counters and flags, records an optional parent Await and starts the parallel phase.
 * When no steps remain, Finish copies variables up to the parent and calls its Done, so a nested
 * chain acts as one step of its parent. Aborts and exceptions travel the same parent link, and
 * ThrowEx first looks for a handler registered under the exception's name. Helpers queue loading
 * of scripts, JSON, text and stylesheets, keeping results in static Scripts and Files tables that
 * all instances share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;

namespace ZendeNex {
    public class Await {

        #region properties

        /// <summary>
        /// Exception name passed to AjaxError for failed loads. ThrowEx keys handlers by the
        /// message text before the first colon, so HandleDl(AjaxLoadError, ...) catches these only
        /// when the message begins with this name.
        /// </summary>
        public const string AjaxLoadError = "Ajax Load Error";

        /// <summary>
        /// Timer set owned by this instance. Commit clears all of its timers, so pending timeouts
        /// and polls from an earlier run are cancelled before a new run starts.
        /// </summary>
        public readonly AwaitTimers AwaitTimer = new AwaitTimers();
        /// <summary>
        /// When true, LogDoFn writes a debug line for every step that starts.
        /// </summary>
        public static bool LogActions;
        /// <summary>
        /// When true, steps run without try/catch, so an exception escapes to the timer callback
        /// instead of going through ThrowEx. The static constructor loads it from local storage.
        /// </summary>
        public static bool PassExceptions;
        /// <summary>
        /// Shared by all instances: a url maps to false while its request is in flight and to true
        /// once loaded. A second LoadScript for the same url therefore waits on the flag instead of
        /// sending another request.
        /// </summary>
        private static readonly Dictionary<string, bool> Scripts = new Dictionary<string, bool>();
        /// <summary>
        /// Extra delay used by SimulateAsync: 600 ms when the page host is one of the two listed
        /// hosts, otherwise 0.
        /// </summary>
        private static readonly int SimulatedLatency = (new[] {"192.168.1.19", "localhost"}).Contains(Window.Location.Hostname) ? 600 : 0;
        /// <summary>
        /// Named values shared by the steps. Finish, Abort and ThrowEx copy them into the parent
        /// through ProxyVars.
        /// </summary>
        public readonly Dictionary<string, object> Vars = new Dictionary<string, object>();
        /// <summary>
        /// Marks names written through the indexer. ProxyVars will not overwrite a parent value
        /// marked here, so a parent's own assignment wins over a child's copy.
        /// </summary>
        public readonly Dictionary<string, bool> VarsModified = new Dictionary<string, bool>();
        /// <summary>
        /// Static cache keyed by name or stylesheet url. LoadJson, LoadText and LoadCss write it;
        /// Vita and FileDictionary read it.
        /// </summary>
        public static Dictionary<string, object> Files = new Dictionary<string, object>();
        private readonly List<string> _traceList = new List<string>();
        /// <summary>
        /// Longest time in ms that LoadCss polls for a newly added stylesheet.
        /// </summary>
        private int _maxWaitStyleSheet = 20000;
        public Dictionary<string, jQueryEventHandler> Events;
        /// <summary>
        /// Set by Abort and cleared by Commit. While it is set, Done and Next go to DoAbort instead
        /// of running more steps.
        /// </summary>
        private bool _abort;
        /// <summary>
        /// Set by Always. It runs on a 1 ms delay just before completion, abort or rethrow is
        /// passed on to the parent.
        /// </summary>
        private AwaitDelegate _alwaysAction;
        private Await _awp;
        /// <summary>
        /// Outstanding steps, parallel plus serial. When Done brings it to 0 or below, Next calls
        /// Finish.
        /// </summary>
        private int _count;
        private Dictionary<string, AwaitDelegate> _exceptionHandlers;
        /// <summary>
        /// Set once the chain has finished, aborted or rethrown, and cleared by Commit. While it is
        /// set, Done and Next return at once, so late Done calls from stray steps have no effect.
        /// </summary>
        private bool _ignore;
        /// <summary>
        /// Filled by Que and never consumed, so every Commit starts all of these steps again.
        /// </summary>
        private List<AwaitDelegate> _parallelActions;
        /// <summary>
        /// Parallel steps still running; serial steps start only once this is 0 or below. Done also
        /// decrements it in the serial phase, which has no effect because only "&lt;= 0" is tested.
        /// </summary>
        private int _queCount;
        /// <summary>
        /// Working copy of _serialSaved that Next consumes from the front. Commit refills it, so a
        /// chain can be committed again.
        /// </summary>
        private List<AwaitDelegate> _serialActions;
        private List<AwaitDelegate> _serialSaved;
        /// <summary>
        /// Exception that reached a local handler through ThrowEx, kept so RethrowAw can pass it on
        /// to the parent.
        /// </summary>
        private Exception _thrown;

        /// <summary>
        /// Registers false as the stored default before reading, so a browser with no stored value
        /// gets false.
        /// </summary>
        static Await() {
            Storage.DefaultLocal("@PassExceptions", false);
            PassExceptions = (bool) Storage.GetLocal("@PassExceptions");
        }

        [IndexerName("Indexer")]
        public object this[string n] {
            // A leading "@" is stripped, so this["@x"] and this["x"] both read Vars["x"].
            get { return Vars[n.Substr(0, 1) == "@" ? n.Substr(1) : n]; }
            // Setting a value also marks the name in VarsModified, which stops ProxyVars from
            // overwriting it when a child chain finishes.
            set {
                n = n.Substr(0, 1) == "@" ? n.Substr(1) : n;
                Vars[n] = value;
                VarsModified[n] = true;
            }
        }

        /// <summary>
        /// Shorthand for the "result" variable. Done with a non-null argument writes it, and so
        /// does ThrowAjax.
        /// </summary>
        public object Result {
            get { return this["result"]; }
            set { this["result"] = value; }
        }

        public Await Awp {
            get { return _awp; }
        }

        /// <summary>
        /// Returns a fresh instance on every read.
        /// </summary>
        public static Await AsyncAw {
            get { return new Await(); }
        }

        #endregion

        [AlternateSignature]
        public static extern void RequireResultAw(Await awp, AwaitBoolDelegateObject fn);

        [AlternateSignature]
        public static extern void RequireResultAw(Await awp, bool required);

        /// <summary>
        /// Step for use with AddAw. When required is a function, it is called with the current
        /// Result: true continues the chain and false aborts it. Otherwise the chain aborts unless
        /// Result matches required. In every case this call completes the current step.
        /// </summary>
        public static void RequireResultAw(Await awp, object required)
        {
            if (jQuery.IsFunction(required))
            {
                var fn = (AwaitBoolDelegateObject)required;
                if (!fn(awp.Result)) awp.Abort();
                else awp.Done();
            }
            else if (awp.Result != required) awp.Abort();
            else awp.Done();
        }

        /// <summary>
        /// Raises a jQuery event named nm on the document, passing arg as the single extra handler
        /// argument.
        /// </summary>
        public static void Trigger(string nm, object arg) {
            jQuery.Document.Trigger(nm, new[] {arg});
        }

        /// <summary>
        /// Reads one record from a dictionary cached in Files; for example, Vita("users", "42")
        /// returns Files["users"]["42"] cast to Dictionary.
        /// </summary>
        public static Dictionary Vita(string key, string record) {
            return (Dictionary) ((Dictionary) Files[key])[record];
        }

        /// <summary>
        /// With no Always action, fn runs at once. Otherwise it waits 1 ms, runs the Always action
        /// and then fn, so the Always action sees the chain's final state before anything reaches
        /// the parent.
        /// </summary>
        private void DoAlways(Action<Await> fn) {
            if (this._alwaysAction == null) {
                fn(this);
            }
            else AwaitTimer.SetTimeout(() => {
                _alwaysAction(this);
                fn(this);
            }, 1);
        }

        public void ThrowEx(Exception ex) {
            // The handler key is the message text before the first colon, trimmed: "Ajax Load
            // Error: /a.js" gives "Ajax Load Error", and a message with no value gives "none".
            string exName = (Script.IsValue(ex.Message) ? ex.Message : "none").Split(":")[0].Trim();
            // A matching handler takes over the chain, which continues only if the handler calls
            // Done, Abort or RethrowAw; HandleDx calls Done for it.
            if (this._exceptionHandlers != null && this._exceptionHandlers.ContainsKey(exName)) {
                Inform.Trace(string.Format("Handling await exception: {0}", ex));
                var handler = this._exceptionHandlers[exName];
                _thrown = ex;
                handler(this);
            }
            else if (_awp != null) {
                this.ProxyVars();
                _awp.ThrowEx(ex);
            }
            else {
                LogException(ex, string.Format("Aborting await chain with exception: \"{0}\"", exName));
                this.Abort();
                throw ex;
            }
        }

        public void ThrowAjax(string exType, string msg, jQueryXmlHttpRequest request, string verboseMsg, object fnArgs) {
            var  ex = AjaxError(exType, msg, request, verboseMsg, fnArgs);
            // Stores the message as Result before throwing, so a handler can read it from Result.
            this.Result = ex.Message;
            this.ThrowEx(ex);
        }

        public static void AbortAw(Await aw) {
            aw.Abort();
        }

        /// <summary>
        /// Continues the chain by completing the current step, so it can serve as a HandleDl
        /// handler that swallows an exception.
        /// </summary>
        public static void IgnoreAw(Await aw) {
            aw.Done();
        }

        public static void FinishAw(Await aw) {
            aw.Finish();
        }

        /// <summary>
        /// Handler that forwards the stored exception to the parent. It sets _ignore so this chain
        /// runs no further steps, and does nothing more when there is no parent or nothing was
        /// stored.
        /// </summary>
        public static void RethrowAw(Await aw) {
            aw._ignore = true;
            aw.DoAlways(a => {
                if (aw.Awp != null && aw._thrown != null) {
                    aw.ProxyVars();
                    aw.Awp.ThrowEx(aw._thrown);
                }
            });
        }

        /// <summary>
        /// Shared by Abort and by Done and Next when _abort is set. Setting _ignore stops further
        /// steps; after the Always action, the abort spreads to the parent, ending each enclosing
        /// chain in turn.
        /// </summary>
        private Await DoAbort() {
            this._ignore = true;
            this.DoAlways(a => {
                if (this._awp != null) {
                    this.ProxyVars();
                    this._awp.Abort();
                }
            });
            return this;
        }

        private void ActionClosure(AwaitDelegate f) {
            // Every parallel step starts on a 1 ms timeout, so none begins before DoActions has
            // returned.
            AwaitTimer.SetTimeout(() => f(this), 1);
        }

        [AlternateSignature]
        private extern void LogDoFn(object fn);

        [AlternateSignature]
        private extern void LogDoFn(object fn, object arg1);

        [AlternateSignature]
        private extern void LogDoFn(object fn, object arg1, object arg2);

        /// <summary>
        /// Logs only when LogActions is set. The name comes from the delegate's _targets array: if
        /// the second entry has a name, that name is printed; otherwise the first entry's type name
        /// is printed as an anonymous delegate. Arguments appear as "(a,b,c)" only when arg1 has a
        /// value.
        /// </summary>
        private void LogDoFn(object fn, object arg1, object arg2, object arg3) {
            if (LogActions == false) return;
            object[] stgs;
            stgs = (object[]) Script.Literal("{0}._targets", fn);
            if (Script.IsValue(stgs)) {
                string nm = "()";
                string filename;
                if (Script.IsValue(arg1)) nm = string.Format("({0},{1},{2})", arg1, arg2, arg3);
                if (stgs.Length > 1 && Script.IsValue(stgs[1])) {
                    filename = (string) Script.Literal("{0}._targets[1].name", fn);
                    if (Script.IsValue(filename) && string.IsNullOrEmpty(filename) == false) {
                        Inform.Debug(string.Format("Await doing {0}{1}", filename, nm));
                    }
                    else {
                        filename = Script.Literal("{0}._targets[0]", fn).GetType().Name;
                        Inform.Debug(string.Format("Await doing (anonymous delegate){0}{1}", filename, nm));
                    }
                }
            }
        }

        public static Dictionary FileDictionary(string key) {
            return (Dictionary) Files[key];
        }

        /// <summary>
        /// Copies every variable of this chain into the parent, except names the parent has set
        /// itself through the indexer. Values the parent holds under unmarked names are
        /// overwritten.
        /// </summary>
        private void ProxyVars() {
            if (this._awp != null) {
                foreach (var kvp in this.Vars) {
                    if (!_awp.VarsModified[kvp.Key]) _awp.Vars[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Polls every 13 ms while the url is still flagged false, showing the delayed spinner.
        /// Once the flag is no longer false, it stops the spinner and calls Done only if the flag
        /// is true; the error callback removes the entry and throws instead.
        /// </summary>
        private void LoadScriptWait(string url) {
            if (Scripts[url] == false) {
                AwaitTimer.StartDelayedSpinner();
                AwaitTimer.SetTimeout(() => LoadScriptWait(url), 13);
            }
            else {
                AwaitTimer.StopDelayedSpinner();
                if (Scripts[url]) this.Done();
            }
        }

        /// <summary>
        /// Adds a parallel step. All such steps start together on Commit, and serial steps wait
        /// until each of them has called Done. Exceptions from fn go to ThrowEx unless
        /// PassExceptions is set.
        /// </summary>
        public Await Que(AwaitDelegate fn) {
            (_parallelActions = _parallelActions ?? new List<AwaitDelegate>()).Add(aw => {
                this.LogDoFn(fn);
                if (PassExceptions) {
                    fn(aw);
                }
                else {
                    try {
                        fn(aw);
                    }
                    catch (Exception ex) {
                        this.ThrowEx(ex);
                    }
                }
            });
            this._count++;
            this._queCount++;
            return this;
        }

        /// <summary>
        /// Adds a serial step that must call Done or Abort itself. Commit recomputes the counters
        /// incremented here.
        /// </summary>
        public Await AddDl(AwaitDelegate fn) {
            (_serialSaved = _serialSaved ?? new List<AwaitDelegate>()).Add(aw => {
                this.LogDoFn(fn);
                if (PassExceptions) {
                    fn(aw);
                }
                else {
                    try {
                        fn(aw);
                    }
                    catch (Exception ex) {
                        this.ThrowEx(ex);
                    }
                }
            });
            this._count++;
            return this;
        }

        /// <summary>
        /// Like AddDl, but calls Done as soon as fn returns, for synchronous work. An exception
        /// skips the Done and goes to ThrowEx.
        /// </summary>
        public Await AddDx(AwaitDelegate fn) {
            (_serialSaved = _serialSaved ?? new List<AwaitDelegate>()).Add(aw => {
                this.LogDoFn(fn);
                if (PassExceptions) {
                    fn(aw);
                    aw.Done();
                }
                else {
                    try {
                        fn(aw);
                        aw.Done();
                    }
                    catch (Exception ex) {
                        this.ThrowEx(ex);
                    }
                }
            });
            this._count++;
            return this;
        }

        /// <summary>
        /// Implementation behind the AddAw alternate signatures. fn receives the Await plus up to
        /// four captured arguments, with any the caller omits left unset. Like AddDl, fn must call
        /// Done itself.
        /// </summary>
        public virtual Await AddAw(Action<Await, object, object, object, object> fn, object arg1, object arg2, object arg3, object arg4) {
            (_serialSaved = _serialSaved ?? new List<AwaitDelegate>()).Add(aw => {
                this.LogDoFn(fn, arg1, arg2, arg3);
                if (PassExceptions) {
                    fn(aw, arg1, arg2, arg3, arg4);
                }
                else {
                    try {
                        fn(aw, arg1, arg2, arg3, arg4);
                    }
                    catch (Exception ex) {
                        this.ThrowEx(ex);
                    }
                }
            });
            this._count++;
            return this;
        }

        /// <summary>
        /// Parallel counterpart of AddFn: fn runs among the Que steps, and Done is called when it
        /// returns.
        /// </summary>
        public Await QueFn(Action fn){
            this.Que(aw => {
                this.LogDoFn(fn);
                if (PassExceptions) {
                    fn();
                    aw.Done();
                }
                else {
                    try {
                        fn();
                        aw.Done();
                    }
                    catch (Exception ex) {
                        this.ThrowEx(ex);
                    }
                }
            });
            return this;
        }

        /// <summary>
        /// Serial step that calls fn with the two captured arguments and then Done, so fn never
        /// needs the Await.
        /// </summary>
        public Await AddFn(Action<object, object> fn, object arg1, object arg2) {
            (_serialSaved = _serialSaved ?? new List<AwaitDelegate>()).Add(aw => {
                this.LogDoFn(fn, arg1, arg2);
                if (PassExceptions) {
                    fn(arg1, arg2);
                    aw.Done();
                }
                else {
                    try {
                        fn(arg1, arg2);
                        aw.Done();
                    }
                    catch (Exception ex) {
                        this.ThrowEx(ex);
                    }
                }
            });
            this._count++;
            return this;
        }

        public Await AddEv(string name, jQueryEventHandler fn) {
            if (Events == null) Events = new Dictionary<string, jQueryEventHandler>();
            // A later handler with the same name replaces the earlier one.
            this.Events[name] = fn;
            return this;
        }

        public void DoneWith(string n, object v) {
            // Writes Vars directly instead of through the indexer, so the name is not marked in
            // VarsModified and a child's ProxyVars may later overwrite it.
            this.Vars[n] = v;
            this.Done();
        }

        public Await Done(object result) {
            // A null result leaves Result unchanged, so Done() keeps the previous step's value.
            if (result != null) {
                this.Result = result;
            }
            if (_ignore) return this;
            if (_abort) return DoAbort();
            if (_traceList.Count > 0) {
                string m = _traceList[_traceList.Count - 1];
                _traceList.RemoveAt(_traceList.Count - 1);
                Inform.Trace("Done: " + m);
            }

            // Each Done accounts for one step. With two Que steps and three serial steps,
            // _queCount is 2 and _count is 5. The first Done leaves 1 and 4 and starts nothing;
            // the second leaves 0 and 3 and starts the first serial step. The third serial Done
            // brings _count to 0, and Next calls Finish.
            this._count--;
            this._queCount--;
            return this.Next();
        }

        /// <summary>
        /// fn may be a function of the Await or a plain value, as in the bool overload. The chain
        /// aborts when that value equals the current Result and continues otherwise.
        /// </summary>
        public Await AbortWhen(Func<Await, object> fn){
            return AddDl(a => {
                object fnv;
                if ((bool) Script.Literal("typeof({0}) === 'function'", fn)) fnv = fn(this);
                else fnv = fn;
                if (fnv == this.Result) this.Abort();
                else this.Done();
            });
        }

        /// <summary>
        /// Puts fn at the front of the running serial list, so it runs next. It expects Commit to
        /// have already created that list, and does nothing once the chain is aborted.
        /// </summary>
        public Await InsertDl(AwaitDelegate fn) {
            if (_abort == false) {
                Debug.Assert(fn != null, "InsertDl fn != null");
                _serialActions.Insert(0, fn);
                _count++;
            }
            return this;
        }

        public Await Always(AwaitDelegate fn) {
            // Only one Always action is kept; a second call replaces the first.
            this._alwaysAction = fn;
            return this;
        }

        /// <summary>
        /// Registers a handler under the key ThrowEx extracts from exception messages. A later
        /// registration under the same name replaces the earlier one.
        /// </summary>
        public Await HandleDl(string exceptionName, AwaitDelegate fn) {
            if (this._exceptionHandlers == null) this._exceptionHandlers = new Dictionary<string, AwaitDelegate>();
            this._exceptionHandlers[exceptionName] = fn;
            return this;
        }

        /// <summary>
        /// As HandleDl, but completes the current step after fn, so the chain carries on after the
        /// handler.
        /// </summary>
        public Await HandleDx(string exceptionName, AwaitDelegate fn) {
            return this.HandleDl(exceptionName, aw => {
                fn(this);
                this.Done();
            });
        }

        public Await Abort() {
            _abort = true;
            return DoAbort();
        }

        /// <summary>
        /// Serial step that completes after ms milliseconds on this instance's timer set, so
        /// Commit's ClearAll cancels it.
        /// </summary>
        public Await Sleep(int ms) {
            return this.AddDl(a => {
                AwaitTimer.SetTimeout(() => {
                    this.Done();
                }, ms);
            });
        }

        [AlternateSignature]
        public extern Await WaitDx(AwaitBoolDelegate fn);

        /// <summary>
        /// Get a continue/abort signal from client code with a timeout
        /// </summary>
        /// <param name="fn">Boolean evaluator</param>
        /// <param name="maxWaitMs">maximum amount of time to spend waiting (ms)<br /><b>negative</b> will throw an exception if wait fails</param>
        /// <returns>This Await instance</returns>
        public Await WaitDx(AwaitBoolDelegate fn, int maxWaitMs) {
            // maxWait < 0 implies abort on fail
            var target = new WaitTarget();
            target.Fn = fn;
            // A negative limit means abort on timeout: WaitDx(fn, -5000) waits up to 5000 ms and
            // aborts the chain if fn is still false.
            if (maxWaitMs < 0) {
                maxWaitMs = -maxWaitMs;
                target.AbortOnFail = true;
            }
            // The deadline is an absolute time. With no limit given, as in the one-argument
            // overload, it falls back to 10000 ms.
            target.TargetMs = Date.Now.GetTime() + Script.Value(maxWaitMs, 10000);
            return this.AddAw(WaitAw, target);
        }

        public Await SimulateAsync() {
            // Serial step that waits SimulatedLatency ms. Outside the listed hosts that is 0, so
            // it completes on the next timer tick.
            return this.AddDl(a => {AwaitTimer.SetTimeout(() => { this.Done(); }, SimulatedLatency);});
        }

        /// <summary>
        /// Checks fn at once and then every 13 ms. A true result completes the step; reaching the
        /// deadline aborts the chain when AbortOnFail is set and otherwise completes the step
        /// anyway.
        /// </summary>
        private void WaitAw(Await awp, object waitTarget) {
            var t = (WaitTarget) waitTarget;
            t.TargetMs = Script.Value(t.TargetMs, Date.Now.GetTime() + 10000);
            if (t.Fn()) {
                awp.Done();
            }
            else if (Date.Now.GetTime() >= t.TargetMs) {
                Inform.Trace(string.Format("WaitAw waited {0} for {1}", t.TargetMs, t.Fn));
                if (t.AbortOnFail) {
                    Inform.Error("Wait aborted");
                    awp.Abort();
                }
                else awp.Done();
            }
            else AwaitTimer.SetTimeout(() => this.WaitAw(awp, t), 13);
        }

        [AlternateSignature]
        public virtual extern Await Commit();

        /// <summary>
        /// Timers from an earlier run are cleared, flags are reset and the serial list is copied
        /// afresh, so the same Await can be committed more than once. Passing a parent makes this
        /// chain one step of it: Finish calls the parent's Done, and an abort calls its Abort.
        /// </summary>
        public virtual Await Commit(Await awp) {
            AwaitTimer.ClearAll();
            this._ignore = _abort = false;
            this._awp = Script.IsValue(awp) ? awp : null;
            if (this._serialSaved != null) this._serialActions = this._serialSaved.Clone();
            // Both counters are recomputed here from the saved lists, replacing the increments
            // made while steps were added.
            this._queCount = this._parallelActions == null ? 0 : _parallelActions.Count;
            this._count = (this._serialActions == null ? 0 : _serialActions.Count) + this._queCount;
            return this.DoActions();
        }

        /// <summary>
        /// Schedules every parallel step in one pass, stopping early if the chain is aborted. With
        /// no parallel steps, Next starts the serial phase directly.
        /// </summary>
        private Await DoActions() {
            if (_queCount > 0) {
                foreach (AwaitDelegate f in this._parallelActions) {
                    if (_abort) return DoAbort();
                    this.ActionClosure(f);
                }
            }
            else this.Next();
            return this;
        }

        /// <summary>
        /// Starts at most one serial step, and only after every parallel step is done. The step
        /// runs on a 1 ms timeout, so the Done that got here returns before the next step begins.
        /// </summary>
        private Await Next() {
            if (_ignore) return this;
            if (_abort) return DoAbort();
            if (this._queCount <= 0 && _count > 0) {
                var f = this._serialActions[0];
                this._serialActions.RemoveAt(0);
                AwaitTimer.SetTimeout(() => f(this), 1);
                return this;
            }
            // With no step left, including a chain committed with no steps at all, the chain
            // finishes.
            if (this._count <= 0) this.Finish();
            return this;
        }

        /// <summary>
        /// Sets _ignore so later Done calls do nothing. After the Always action, it copies
        /// variables to the parent and completes the parent's current step.
        /// </summary>
        public void Finish() {
            this._ignore = true;
            DoAlways(a => {
                if (Script.IsValue(this._awp)) {
                    this.ProxyVars();
                    this._awp.Done();
                }
            });
        }

        [AlternateSignature]
        public extern Await LoadAndDo(string url, string className);

        [AlternateSignature]
        public extern Await LoadAndDo(string url, string className, Dictionary opts);

        /// <summary>
        /// className is split on ".", and only the first two parts are used: "App.Start" calls
        /// window["App"]["Start"](e, opts). Errors from the lookup or the call are logged, not
        /// thrown, and AddDx completes the step either way.
        /// </summary>
        public Await LoadAndDo(string url, string className, Dictionary opts, jQueryEvent e) {
            opts = opts ?? new Dictionary();
            this.LoadScript(url);
            return this.AddDx(a => {
                try {
                    var parts = className.Split(".");
                    Action<jQueryEvent, Dictionary> fn = (Action<jQueryEvent, Dictionary>) Script.Literal("window[{0}][{1}]", parts[0], parts[1]);
                    fn(e, opts);
                }
                catch (Exception ex) {
                    LogException(ex, string.Format("LoadAndDo({0}, {1})", url, className));
                }
            });
        }

        [AlternateSignature]
        public extern Await LoadScript(string url);

        /// <summary>
        /// A null url adds no step. The url is trimmed before it is used as the Scripts key, so "
        /// a.js" and "a.js" share one entry.
        /// </summary>
        public Await LoadScript(string url, bool cache) {
            object fnArgs = "Await.LoadScript";
            if (url == null) return this;
            url = url.Trim();
            return this.AddDl(a => {
                if (Scripts.ContainsKey(url) == false) {
                    var options = new jQueryAjaxOptions();
                    options.Url = url;
                    options.DataType = "script";
                    options.Cache = cache;
                    options.Success = (o, s, arg3) => {
                        // LoadScriptWait polls this flag and completes the step once it turns
                        // true.
                        Scripts[url] = true;
                    };
                    options.Error = (request, textStatus, error) => {
                        // Removing the entry lets a later LoadScript for the same url request it
                        // again.
                        Scripts.Remove(url);
                        this.ThrowEx(AjaxError(AjaxLoadError, url, request, textStatus, fnArgs));
                    };
                    jQuery.Ajax(options);
                    // The flag is set to false right after the request starts, so other chains
                    // asking for this url wait on it.
                    Scripts[url] = false;
                    this.LoadScriptWait(url);
                }
                else if (Scripts[url] == false) this.LoadScriptWait(url);
                else this.Done();
            });
        }

        /// <summary>
        /// Stores the parsed JSON in Files under name and completes the step. On failure, the entry
        /// is set to null before the exception goes to ThrowEx, and a null name loads without
        /// storing. Caching is off, so each call sends a fresh request.
        /// </summary>
        public Await LoadJson(string name, string url) {
            object fnArgs = "Await.LoadJson";
            return this.AddDl(a => {
                jQuery.Ajax(new jQueryAjaxOptions {
                    Url = url,
                    DataType = "json",
                    Type = "GET",
                    Cache = false,
                    Success = (data, textStatus, request1) => {
                        if (name != null) Files[name] = data;
                        this.Done();
                    },
                    Error = (request, textStatus, error) => {
                        if (name != null) Files[name] = null;
                        this.ThrowEx(AjaxError(AjaxLoadError, url, request, textStatus, fnArgs));
                    }
                });
            });
        }

        /// <summary>
        /// Same flow as LoadJson for raw text, except the error path leaves Files untouched.
        /// </summary>
        public Await LoadText(string name, string url) {
            object fnArgs = "Await.LoadText";
            return this.AddDl(a => {
                jQuery.Ajax(new jQueryAjaxOptions {
                    Url = url,
                    DataType = "html",
                    Type = "GET",
                    Cache = false,
                    Success = (data, textStatus, request1) => {
                        Files[name] = data;
                        this.Done();
                    },
                    Error = (request, textStatus, error) => {
                        this.ThrowEx(AjaxError(AjaxLoadError, url, request, textStatus, fnArgs));
                    }
                });
            });
        }

        /// <summary>
        /// The url itself is the cache key. A key already in Files completes at once, even when an
        /// earlier wait timed out and stored null.
        /// </summary>
        public Await LoadCss(string url) {
            var urlKey = Pathize(url);
            return this.AddDl(aw => {
                DynamicStyleSheet sheet;
                if (Files.ContainsKey(urlKey)) {
                    this.Done();
                    return;
                }
                // A stylesheet already in the document is cached and not loaded again.
                sheet = this.HasStyleSheet(urlKey);
                if (sheet != null) {
                    Files[urlKey] = sheet;
                    this.Done();
                    return;
                }
                var ssElement = jQuery.FromHtml("<link/>").Attribute(new Dictionary("rel", "stylesheet", "type", "text/css", "href", url));
                ssElement.AppendTo("head");

                // Where document.styleSheets exists, polls every 5 ms until the new sheet appears
                // or _maxWaitStyleSheet ms pass. On timeout it stores null and still continues the
                // chain.
                if (Type.HasField(Window.Document, "styleSheets")) {
                    var mark = new Date().GetTime() + this._maxWaitStyleSheet;
                    var tmr = 0;
                    tmr = this.AwaitTimer.SetInterval(() => {
                        sheet = this.HasStyleSheet(urlKey);
                        if (sheet != null || new Date().GetTime() > mark) {
                            this.AwaitTimer.ClearTimer(tmr);
                            Files[urlKey] = sheet;
                            this.Done();
                        }
                    }, 5);
                }
                else {
                    // Without styleSheets the load cannot be observed, so the step just waits 250
                    // ms.
                    this.AwaitTimer.SetTimeout(() => { this.Done(); }, 250);
                }
            });
        }

        /// <summary>
        /// Matches by substring of href, so "a.css" matches "/css/a.css" and also "/css/data.css".
        /// The first match in document order wins.
        /// </summary>
        private DynamicStyleSheet HasStyleSheet(string url) {
            var sheets = (DynamicStyleSheet[]) Type.GetField(Window.Document, "styleSheets");
            foreach (var sheet in sheets) {
                if (string.IsNullOrEmpty(sheet.href) == false && sheet.href.IndexOf(url) >= 0) return sheet;
            }
            return null;
        }

        private static void LogException(Exception ex, string msg) {
            LocalExceptions.LogException(ex, msg);
        }

        /// <summary>
        /// Hands error construction to LocalExceptions. ThrowEx later keys handlers on the message
        /// text before its first colon.
        /// </summary>
        public static Exception AjaxError(string exname, string msg, jQueryXmlHttpRequest request, string verboseMsg, object fnArgs) {
            return LocalExceptions.AjaxError(exname, msg, request, verboseMsg, fnArgs);
        }

        private static string Pathize(string url) {
            // Returns url unchanged, so cache keys are the urls exactly as passed.
            return url;
        }

#region Refactorings

        /// <summary>
        /// The alternate signatures below are typed views of the AddAw, AddFn, Done and AbortWhen
        /// implementations above; arguments they leave out reach those implementations unset.
        /// </summary>
        [AlternateSignature]
        public extern Await AddAw(Action<Await, AwaitBoolDelegateObject> fn, AwaitBoolDelegateObject arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await> fn);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, int> fn, int arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, Dictionary> fn, Dictionary arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, bool> fn, bool arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string> fn, string arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, object> fn, object arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, Action<object>> fn, Action<object> arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, Await> fn, Await arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, jQueryObject> fn, jQueryObject arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, jQueryObject, int> fn, jQueryObject arg1, int arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, object, object> fn, object arg1, object arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, object, Dictionary> fn, object arg1, Dictionary arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, Dictionary, string> fn, Dictionary arg1, string arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, Dictionary, jQueryObject> fn, Dictionary arg1, jQueryObject arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, object> fn, string arg1, object arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, int> fn, string arg1, int arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, int, int> fn, string arg1, int arg2, int arg3);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, bool> fn, string arg1, bool arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, jQueryObject> fn, string arg1, jQueryObject arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, jQueryObject, Action<object>> fn, string arg1, jQueryObject arg2, Action<object> arg3);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, string> fn, string arg1, string arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, string, string> fn, string arg1, string arg2, string arg3);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, string, string, string> fn, string arg1, string arg2, string arg3, string arg4);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, string, object> fn, string arg1, string arg2, object arg3);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, string, Dictionary> fn, string arg1, string arg2, Dictionary arg3);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, string, Action<object>> fn, string arg1, string arg2, Action<object> arg3);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, string, string, Action<object, object[]>> fn, string arg1, string arg2, Action<object, object[]> arg3);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, List<object>> fn, List<object> arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, List<object>, string> fn, List<object> arg1, string arg2);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, List<object>, string, object> fn, List<object> arg1, string arg2, object arg3);

        [AlternateSignature]
        public extern Await AddFn(Action fn);

        [AlternateSignature]
        public extern Await AddFn(Action<int> fn, int arg1);

        [AlternateSignature]
        public extern Await AddFn(Action<bool> fn, bool arg1);

        [AlternateSignature]
        public extern Await AddFn(Action<string> fn, string arg1);

        [AlternateSignature]
        public extern Await AddFn(Action<Action> fn, Action arg1);

        [AlternateSignature]
        public extern Await AddFn(Action<string, string> fn, string arg1, string arg2);

        [AlternateSignature]
        public extern Await AddFn(Action<bool, double> fn, bool arg1, double arg2);

        [AlternateSignature]
        public extern Await AddFn(Action<object> fn, object arg1);

        [AlternateSignature]
        public extern Await AddFn(Action<jQueryObject> fn, jQueryObject arg1);

        [AlternateSignature]
        public extern Await Done();

        [AlternateSignature]
        public extern Await AbortWhen(bool ic);

#region PopSupport

        [AlternateSignature]
        public extern Await AddAw(Action<Await, PopOptions> fn, PopOptions arg1);

        [AlternateSignature]
        public extern Await AddAw(Action<Await, Action<PopOptions>> fn, Action<PopOptions> arg1);
#endregion

#endregion
    }
}
