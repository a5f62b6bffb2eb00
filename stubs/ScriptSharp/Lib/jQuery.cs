// jQuery's C# face (jQueryApi, jQueryApi.UI) for the real jQuery 1.8.3 and jQuery UI: the members src/ calls. Declarations only.
using System;
using System.Collections.Generic;
using System.Html;

namespace jQueryApi
{
    public delegate void jQueryEventHandler(jQueryEvent e);
    public delegate void AjaxCallback<T>(T data);
    public delegate void AjaxRequestCallback(object data, string textStatus, jQueryXmlHttpRequest request);
    public delegate void AjaxErrorCallback(jQueryXmlHttpRequest request, string textStatus, Exception error);

    public static class jQuery
    {
        /// <summary>
        /// Gives null here, while jQuery(selector) returns a jQuery object even when nothing
        /// matches, with length 0.
        /// </summary>
        [ScriptTemplate("jQuery({*})")] public static jQueryObject Select(string selector) { return null; }
        [ScriptTemplate("jQuery({*})")] public static jQueryObject Select(string selector, jQueryObject context) { return null; }
        [ScriptTemplate("jQuery({0})")] public static jQueryObject FromHtml(string html) { return null; }
        [ScriptTemplate("jQuery({0})")] public static jQueryObject FromElement(Element e) { return null; }
        [ScriptTemplate("jQuery({0})")] public static jQueryObject FromObject(object o) { return null; }
        [ScriptTemplate("jQuery({0})")] public static void OnDocumentReady(Action fn) { }
        public static jQueryObject Document { [ScriptTemplate("jQuery(document)")] get { return null; } }
        public static jQueryObject Window { [ScriptTemplate("jQuery(window)")] get { return null; } }
        public static jQueryBrowser Browser { get { return null; } }
        /// <summary>
        /// Sends nothing here; jQuery.ajax issues the HTTP request and later calls the success or
        /// error callback.
        /// </summary>
        public static void Ajax(jQueryAjaxOptions options) { }
        [ScriptName("getJSON")] public static jQueryXmlHttpRequest GetJson(string url, AjaxCallback<object> callback) { return null; }
        public static void Post(string url, object data, AjaxCallback<object> callback, string dataType) { }
        public static void Get(string url, AjaxCallback<object> callback) { }
        public static void GetScript(string url) { }
        [ScriptName("parseXML")] public static object ParseXml(string xml) { return null; }
        public static bool IsFunction(object o) { return false; }
        /// <summary>
        /// Gives null here, while jQuery.extend copies each later object's properties onto the
        /// first, later ones winning, and returns that first object, which TinyMce.InitAw passes on
        /// as the editor options.
        /// </summary>
        public static object Extend(params object[] objects) { return null; }
    }

    public sealed class jQueryBrowser
    {
        [ScriptName("msie")] public bool MSIE { get { return false; } }
        [ScriptName("webkit")] public bool WebKit { get { return false; } }
    }

    public class jQueryObject
    {
        /// <summary>
        /// Always 0 here; jQuery's length is the number of matched elements.
        /// </summary>
        public int Length { get { return 0; } }
        public Element this[int index] { get { return null; } }
        public ListEnumerator<Element> GetEnumerator() { return null; }
        public jQueryObject Bind(string events, jQueryEventHandler handler) { return this; }
        public jQueryObject Unbind(string events) { return this; }
        public jQueryObject Trigger(string events, object[] args) { return this; }
        [ScriptName("css")] public jQueryObject CSS(Dictionary css) { return this; }
        [ScriptName("css")] public jQueryObject CSS(string name, string value) { return this; }
        [ScriptName("css")] public string GetCSS(string name) { return null; }
        public jQueryObject AddClass(string names) { return this; }
        public jQueryObject RemoveClass(string names) { return this; }
        public jQueryObject Show() { return this; }
        public jQueryObject Hide() { return this; }
        public jQueryObject FadeIn(int ms) { return this; }
        public jQueryObject AppendTo(string target) { return this; }
        public jQueryObject AppendTo(jQueryObject target) { return this; }
        public jQueryObject AppendTo(Element target) { return this; }
        public jQueryObject PrependTo(string target) { return this; }
        public jQueryObject PrependTo(jQueryObject target) { return this; }
        public jQueryObject InsertBefore(jQueryObject target) { return this; }
        public jQueryObject Append(string content) { return this; }
        public jQueryObject Append(jQueryObject content) { return this; }
        public jQueryObject Prepend(string content) { return this; }
        public jQueryObject Remove() { return this; }
        public jQueryObject Empty() { return this; }
        public jQueryObject Detach() { return this; }
        public jQueryObject Data(string key, object value) { return this; }
        [ScriptName("data")] public object GetDataValue(string key) { return null; }
        public jQueryObject RemoveData(string key) { return this; }
        public jQueryObject Each(Action<int, Element> callback) { return this; }
        [ScriptName("mousedown")] public jQueryObject MouseDown(jQueryEventHandler handler) { return this; }
        [ScriptName("mouseenter")] public jQueryObject MouseEnter(jQueryEventHandler handler) { return this; }
        [ScriptName("mouseleave")] public jQueryObject MouseLeave(jQueryEventHandler handler) { return this; }
        public jQueryObject Click() { return this; }
        public jQueryObject Click(jQueryEventHandler handler) { return this; }
        public jQueryObject Focus() { return this; }
        public jQueryObject Html(string html) { return this; }
        public jQueryObject Html(jQueryObject content) { return this; }
        /// <summary>
        /// Gives null here; jQuery's html() returns the inner HTML of the first matched element.
        /// </summary>
        [ScriptName("html")] public string GetHtml() { return null; }
        [ScriptName("text")] public string GetText() { return null; }
        public jQueryObject Text(string text) { return this; }
        [ScriptName("attr")] public jQueryObject Attribute(string name, string value) { return this; }
        [ScriptName("attr")] public jQueryObject Attribute(Dictionary attributes) { return this; }
        [ScriptName("attr")] public string GetAttribute(string name) { return null; }
        /// <summary>
        /// Returns the same object in this stub, as do First, Parent, Closest and Slice below,
        /// while jQuery builds a new set for each, here the matching descendants of every element.
        /// </summary>
        public jQueryObject Find(string selector) { return this; }
        public jQueryObject First() { return this; }
        public jQueryObject Parent() { return this; }
        public jQueryObject Closest(string selector) { return this; }
        public jQueryObject Slice(int start) { return this; }
        public jQueryObject ReplaceWith(string content) { return this; }
        [ScriptName("val")] public jQueryObject Value(string value) { return this; }
        [ScriptName("val")] public string GetValue() { return null; }
        public jQueryObject Width(int w) { return this; }
        [ScriptName("width")] public int GetWidth() { return 0; }
        public jQueryObject Height(int h) { return this; }
        [ScriptName("height")] public int GetHeight() { return 0; }
        [ScriptName("innerWidth")] public int GetInnerWidth() { return 0; }
        [ScriptName("innerHeight")] public int GetInnerHeight() { return 0; }
        [ScriptName("offset")] public jQueryPosition GetOffset() { return null; }
        [ScriptName("scrollTop")] public int GetScrollTop() { return 0; }
    }

    public sealed class jQueryPosition
    {
        public int Top { get { return 0; } }
        public int Left { get { return 0; } }
    }

    public sealed class jQueryEvent
    {
        public Element Target { get { return null; } }
        public bool ShiftKey { get { return false; } }
        public int Which { get { return 0; } }
        public int PageX { get { return 0; } }
        public void StopImmediatePropagation() { }
        public void StopPropagation() { }
        public void PreventDefault() { }
    }

    public sealed class jQueryXmlHttpRequest
    {
        public int Status { get { return 0; } }
        public string StatusText { get { return null; } }
        public jQueryXmlHttpRequest Fail(Action callback) { return this; }
    }

    public sealed class jQueryAjaxOptions
    {
        [ScriptTemplate("{pairs}")] public jQueryAjaxOptions() { }
        public string Url { get; set; }
        public string DataType { get; set; }
        public string Type { get; set; }
        public object Data { get; set; }
        public bool Cache { get; set; }
        public AjaxRequestCallback Success { get; set; }
        public AjaxErrorCallback Error { get; set; }
    }
}

namespace jQueryApi.UI
{
    public sealed class PositionObject : jQueryObject
    {
        public jQueryObject Position(PositionOptions options) { return this; }
    }

    public sealed class PositionOptions
    {
        [ScriptTemplate("{pairs}")] public PositionOptions(params object[] nameValuePairs) { }
    }
}
