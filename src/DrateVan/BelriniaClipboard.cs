/*
 * Keeps a per-user key/value clipboard in memory, loads it once from the server and saves it both
 * to local storage and to a server record. RetrieveClipboardAw has to run before Get and Set,
 * which break into the debugger otherwise. Both server paths first wait for the session lock and
 * read the user key.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Serialization;
using jQueryApi;
using ZendeNex;

namespace DrateVan
{
    // The storage of the clipboard state
    // 
    public sealed class BelriniaClipboardData 
    {
        public string id;
        public double utc_modified;
        public string json;
    }

    // Provides clipboard API for the project
    // 
    public static class BelriniaClipboard 
    {
        public const string ClipListId = "ClipBoard";

        private static readonly string ClipboardUrl = Uri.Join(Project.Config.AppPath, "sql.clipboard.php");

        private static bool _isLoaded;
        public static bool IsLoaded { get {  return _isLoaded; } }
        private static bool _isLoading;

        private static Dictionary<string, object> _clipboard = new Dictionary<string, object>();

        public static object Get(string key)
        {
            if (!IsLoaded) {
                Script.Literal("debugger");
            }
            return _clipboard[key];
        }

        public static void Set(string key, object v)
        {
            if (!IsLoaded) {
                Script.Literal("debugger");
            }

            // Keys whose first four characters are "Temp" are never kept: setting one deletes any
            // existing entry, so Set("TempList", x) removes "TempList".
            if (key.Substr(0, 4) != "Temp") 
                _clipboard[key] = v;
            else 
                _clipboard.Remove(key);
        }

        public static void Remove(string key)
        {
            _clipboard.Remove(key);
        }

        public static void StoreClipboardAw(Await awp)
        {
            string key = null;
            // key and data are shared by the chained steps: the first fills them, and the second
            // picks store or remove depending on whether data was built.
            BelriniaClipboardData data = null;
            new Await()
                .AddAw(BrowserUser.WaitSessionLockAw)
                .AddDx(delegate(Await a) {
                    key = BrowserUser.UserKey("");
                    // An empty clipboard deletes both the local copy and the server record instead
                    // of saving an empty one.
                    if (_clipboard.Count > 0) {
                        data = new BelriniaClipboardData();
                        data.id = key;
                        data.utc_modified = Date.Now.GetTime();
                        data.json = Json.Stringify(_clipboard);
                        Storage.SetLocal(key, _clipboard);            
                    }
                    else {
                        Storage.RemoveLocal(key);
                    }
                })
                .AddDl(delegate(Await aw) {
                    if (data != null) {
                        Sql.StoreRecordAw(aw, "none", key, data, ClipboardUrl);
                    }
                    else {
                        Sql.RemoveRecordAw(aw, "none", key, ClipboardUrl);
                    }
                })
                .Commit(awp);
        }

        public static void RetrieveClipboardAw(Await awp)
        {
            string key = null;

            if (_isLoaded) {
                awp.Done();
            }
            else if (_isLoading) {
                // While another load is running, this call retries itself through Alnerio.Defer
                // instead of starting a second load, and completes awp once the first load has set
                // _isLoaded.
                Alnerio.Defer(delegate() {
                    RetrieveClipboardAw(awp);
                }, 13);
            }
            else {
                _isLoading = true;
                new Await()
                    .AddAw(BrowserUser.WaitSessionLockAw)
                    .AddDx(delegate(Await a) {
                        key = BrowserUser.UserKey("");
                    })
                    .AddDl(delegate(Await aw) {
                        Sql.GetDataAw(aw, "none", key, ClipboardUrl);
                    })
                    .AddDx(delegate(Await aw) {
                        BelriniaClipboardData data = (BelriniaClipboardData) aw.Result;
                        if (data != null && data.json != null) {
                            object a = Json.Parse(data.json);
                            // Only a parsed object is merged; jQuery.Extend copies its properties
                            // over the current dictionary, so stored values replace same-named
                            // keys already set.
                            if (Type.GetScriptType(a) == "object") 
                                _clipboard = (Dictionary<string, object>)jQuery.Extend(_clipboard, a);
                        }
                        // Set even when nothing came back, keeping the dictionary as it was.
                        _isLoaded = true;
                    })
                    .Commit(awp);
            }
        }
    }
}
