/*
 * Console logging helpers. Each AlternateSignature extern is a shorter overload that maps to the
 * five-argument method of the same name, so any argument left out reaches string.Format unset.
 * Debug prints only while NsbDebug is set and Trace only while Tracing is set. Warn and RawError
 * print every time, and Error prints unless the text carries LocalExceptions.IsLoggedTxt and then
 * also saves it to the error log. Every console call sits behind a window.console check, and
 * MarkSt with Mark time intervals.
 */
namespace ZendeNex {
    using System;
    using System.Html;
    using System.Runtime.CompilerServices;
    using jQueryApi;

    /// <remarks><dependency>LocalExceptions</dependency></remarks>
    [IgnoreNamespace]
    public static class Inform {
        [AlternateSignature]
        public static extern void Debug(string msg);

        [AlternateSignature]
        public static extern void Debug(string msg, object v1);

        [AlternateSignature]
        public static extern void Debug(string msg, object v1, object v2);

        [AlternateSignature]
        public static extern void Debug(string msg, object v1, object v2, object v3);

        [AlternateSignature]
        public static extern void Trace(string msg);

        [AlternateSignature]
        public static extern void Trace(string msg, object v1);

        [AlternateSignature]
        public static extern void Trace(string msg, object v1, object v2);

        [AlternateSignature]
        public static extern void Trace(string msg, object v1, object v2, object v3);

        [AlternateSignature]
        public static extern void Warn(string msg);

        [AlternateSignature]
        public static extern void Warn(string msg, object v1);

        [AlternateSignature]
        public static extern void Warn(string msg, object v1, object v2);

        [AlternateSignature]
        public static extern void Warn(string msg, object v1, object v2, object v3);

        [AlternateSignature]
        public static extern void Error(string msg);

        [AlternateSignature]
        public static extern void Error(string msg, object v1);

        [AlternateSignature]
        public static extern void Error(string msg, object v1, object v2);

        [AlternateSignature]
        public static extern void Error(string msg, object v1, object v2, object v3);

        [AlternateSignature]
        public static extern void RawError(string msg);

        [AlternateSignature]
        public static extern void RawError(string msg, object v1);

        [AlternateSignature]
        public static extern void RawError(string msg, object v1, object v2);

        [AlternateSignature]
        public static extern void RawError(string msg, object v1, object v2, object v3);

        [AlternateSignature]
        public static extern void Dump(object item);


        [AlternateSignature]
        public static extern void Event(object args);

        public static bool Tracing;
        public static bool PassExceptions;

        public static bool LogActions;

        public static bool NsbDebug;


        /// <summary>
        /// InitialTm fixes the baseline for the millisecond offsets in Debug output; NsbDebug is
        /// read once from the local storage entry of the same name, so changing that entry takes
        /// effect on the next page load.
        /// </summary>
        static Inform() {
            InitialTm = (new Date()).GetTime();
            NsbDebug = (bool)Storage.GetLocal("NsbDebug");
        }

        /// <summary>
        /// <inf>
        ///   Console debug message
        /// </inf>
        /// </summary>
        public static void Debug(string msg, object v1, object v2, object v3, object v4) {
            // The D prefix is prepended to the format string before formatting: 1500 ms after
            // startup, Debug("x {0}", 5) prints "D1500: x 5" through console.warn.
            if (NsbDebug) {
                Script.Literal("if (window.console) console.warn({0})",
                  string.Format("D" + ((new Date()).GetTime() - InitialTm) + ": " + msg, v1, v2, v3, v4)
                  );
            }
        }

        /// <summary>
        /// Trace conditional on Inform.Tracing
        /// </summary>
        public static void Trace(string msg, object v1, object v2, object v3, object v4) {
            // Logged with console.log and a "Trace: " prefix, unlike Debug's timed console.warn.
            if (Tracing) {
                Script.Literal("if (window.console) console.log({0})",
                  string.Format("Trace: " + msg, v1, v2, v3, v4)
                  );
            }
        }

        /// <summary>
        /// <inf>
        ///   Console warning message
        /// </inf>
        /// </summary>
        // Literal Ok: Console
        public static void Warn(string msg, object v1, object v2, object v3, object v4) {
            Script.Literal("if (window.console) console.warn({0})",
              string.Format(msg, v1, v2, v3, v4)
              );
        }

        /// <summary>
        /// <inf>
        ///   Fatal error message
        /// </inf>
        /// </summary>
        public static void Error(string msg, object v1, object v2, object v3, object v4) {
            // Formatting comes first so the marker check sees the final text; a marked message is
            // neither printed nor saved again.
            msg = string.Format(msg, v1, v2, v3, v4);

            // LogException has already output this.
            if (msg.IndexOf(LocalExceptions.IsLoggedTxt) == -1) {
                Script.Literal("if (window.console) console.error({0})", msg);

                LocalExceptions.SaveLog(LocalExceptions.ErrorLogName, msg);
            }
        }




        /// <summary>
        /// Print - for use in call stack and debugging
        /// </summary>
        public static void RawError(string msg, object v1, object v2, object v3, object v4) {
            // Same output as Error but with no marker check and no saved log entry.
            msg = string.Format(msg, v1, v2, v3, v4);

            Script.Literal("if (window.console) console.error({0})", msg);
        }

        /// <summary>
        /// <inf>
        ///   Dump an object graph to <code>Debug</code>
        /// </inf>
        /// </summary>
        public static void Dump(object item, string name) {
            // The header goes through Debug and so needs NsbDebug, but the pretty-printed JSON
            // below is logged unconditionally; any exception from naming or serializing the item
            // is swallowed so a dump never interrupts the caller.
            try {
                Debug("D" + ((new Date()).GetTime() - InitialTm) + ": Dump of object \"{0}\"",
                  (name != null ? name : "Type=" + item.GetType())
                  );
                string script = Rx.PrettyJson(item);
                Script.Literal("if (window.console) console.log({0})", script);
            }
            catch (Exception warning) {
            }
        }

        /// <summary>
        /// args is a JavaScript arguments object; its callee.name gives the calling function's
        /// name, and nothing is logged when that name is empty.
        /// </summary>
        public static void LogFn(object args) {
            string name =
              (string)
              Script.Literal(
                "{0}.callee.name",
                args
              );
            if (!string.IsNullOrEmpty(name))
                Debug("Doing {0}", name);
        }

        /// <summary>
        /// A string args is used as the name directly. Event("save", "ok") logs "[save] ok", an
        /// empty message gives "[save]", and a null name shows as "anonymous".
        /// </summary>
        public static void Event(object args, string msg) {
            string f_name =
            args is string ?
            (string)args :
            (string)
            Script.Literal(
              "{0}.callee.name",
              args
            );

            msg = string.IsNullOrEmpty(msg) ?
              string.Format("[{0}]", f_name ?? "anonymous") : string.Format("[{0}] {1}", f_name ?? "anonymous", msg);

            Debug(msg);
        }

        /// <summary>
        /// Mark Start
        /// </summary>
        public static void MarkSt() {
            _mark = (new Date()).GetTime();
        }

        /// <summary>
        /// Mark time from start.
        /// </summary>
        public static void Mark() {
            // Logs the seconds since the last MarkSt or Mark and restarts the interval, e.g. 2500
            // ms later it prints "Mark 2.5".
            int now = (new Date()).GetTime();
            Debug("Mark {0}", (now - _mark) / 1000.0);
            _mark = now;
        }

        private static int _mark;

        private static readonly int InitialTm;
    }
}
