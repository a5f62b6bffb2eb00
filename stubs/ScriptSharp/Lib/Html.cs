// Script# library stand-in: the browser surface (System.Html) that src/ binds to. Declarations only.
namespace System.Html
{
    [ScriptName("window")]
    public static class Window
    {
        /// <summary>
        /// Gives null in this stub, while in the browser window.self is the window itself, the
        /// object TinyMce reads its tinymce global from.
        /// </summary>
        public static WindowInstance Self { get { return null; } }
        public static object Document { get { return null; } }
        public static Location Location { get { return null; } }
        public static Navigator Navigator { get { return null; } }
        public static Data.Storage LocalStorage { get { return null; } }
        public static Data.Storage SessionStorage { get { return null; } }
        /// <summary>
        /// Never runs fn and always returns 0 here; the browser's setTimeout schedules fn and
        /// returns a nonzero timer id.
        /// </summary>
        public static int SetTimeout(Action fn, int ms) { return 0; }
        public static int SetInterval(Action fn, int ms) { return 0; }
        public static void ClearTimeout(int id) { }
        public static void ClearInterval(int id) { }
    }

    public sealed class WindowInstance
    {
        public int InnerWidth { get { return 0; } }
        public int InnerHeight { get { return 0; } }
    }

    [ScriptName("document")]
    public static class Document
    {
        public static Element Body { get { return null; } }
        public static Element DocumentElement { get { return null; } }
        public static object Doctype { get { return null; } }
    }

    public class Element
    {
        public string TagName { get { return null; } }
        public int OffsetWidth { get { return 0; } }
        public int ClientWidth { get { return 0; } }
        public int ClientHeight { get { return 0; } }
    }

    public sealed class Location
    {
        public string Href { get { return null; } set { } }
        public string Protocol { get { return null; } }
        [ScriptName("host")] public string HostnameAndPort { get { return null; } }
        public string Hostname { get { return null; } }
        public string Pathname { get { return null; } }
        public string Search { get { return null; } }
    }

    public sealed class Navigator
    {
        public string UserAgent { get { return null; } }
    }
}

namespace System.Html.Data
{
    public sealed class Storage
    {
        public string this[string key] { get { return null; } set { } }
        public object GetItem(string key) { return null; }
        public void SetItem(string key, object value) { }
        public void RemoveItem(string key) { }
    }
}
