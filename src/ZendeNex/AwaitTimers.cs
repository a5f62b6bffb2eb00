/*
 * Wraps the browser's setTimeout and setInterval so each timer started through an instance is
 * recorded, keyed by its id, together with the global function that clears it. ClearTimer looks
 * the id up, calls that function and drops the entry, and ClearAll runs ClearTimer for every
 * recorded id.
 */
namespace ZendeNex {
    using System;
    using System.Collections.Generic;
    using System.Html;
    using System.Runtime.CompilerServices;
    using jQueryApi;

    /// <summary>
    /// Enhance Global*Interval to allow clearing.
    /// </summary>
    [IgnoreNamespace]
    public class AwaitTimers {
        /// <summary>
        /// Maps each timer id from Window to the matching clear function, so one ClearTimer serves
        /// both timeouts and intervals.
        /// </summary>
        private readonly Dictionary<int, TimerClearDelegate> _timers = new Dictionary<int, TimerClearDelegate>();

        public int SetTimeout(Action fn, int ms) {
            int timer = Window.SetTimeout(fn, ms);

            // Literal Ok: Delegate
            _timers[timer] = (TimerClearDelegate)Script.Literal("clearTimeout");
            return timer;
        }

        public int SetInterval(Action fn, int ms) {
            int timer = Window.SetInterval(fn, ms);

            // Literal Ok: Delegate
            _timers[timer] = (TimerClearDelegate)Script.Literal("clearInterval");
            return timer;
        }

        /// <summary>
        /// Stop timer and return 0 to store in holder.
        /// </summary>
        public int ClearTimer(int timer) {
            // A lookup that yields null means no clear function is recorded for this id; then
            // nothing is cleared and 0 is returned.
            TimerClearDelegate del = _timers[timer];
            if (del != null) {
                int rv = del(timer);
                _timers.Remove(timer);
                return rv;
            }
            return 0;
        }

        public void ClearAll() {
            foreach (KeyValuePair<int, TimerClearDelegate> pair in _timers) {
                this.ClearTimer(pair.Key);
            }
        }

        private static int _delayedSpinner;

        public void StartDelayedSpinner() {
        }

        public void StopDelayedSpinner() {
        }
    }
}
