// Script# library stand-in: the core types (its own corlib) that src/ binds to. Declarations only, nothing is emitted for them.
// [ScriptName] gives a member's JavaScript name, [ScriptTemplate] its inline JavaScript ({this}, {0}.., {*} all arguments, {pairs} an object literal).
public sealed class ScriptNameAttribute : System.Attribute { public ScriptNameAttribute(string name) { } }
public sealed class ScriptTemplateAttribute : System.Attribute { public ScriptTemplateAttribute(string template) { } }
// Script#'s own attributes, seen by every file of src/.
public sealed class AlternateSignatureAttribute : System.Attribute { }
public sealed class IgnoreNamespaceAttribute : System.Attribute { }
public sealed class PreserveCaseAttribute : System.Attribute { }
public sealed class PreserveNameAttribute : System.Attribute { }
public sealed class ImportedAttribute : System.Attribute { }

public static class Script
{
    public static object Literal(string script, params object[] args) { return null; }
    [ScriptTemplate("eval({0})")] public static object Eval(string s) { return null; }
    /// <summary>
    /// Returns a in this stub, while the emitted (a || b) gives b whenever a is falsy in
    /// JavaScript, so 0, false and an empty string are replaced as well as null and undefined.
    /// </summary>
    [ScriptTemplate("({0} || {1})")] public static T Value<T>(T a, T b) { return a; }
    /// <summary>
    /// Always false here; the template is true for anything but null and undefined, while IsNull's
    /// === is false for undefined and IsNullOrUndefined's == is true for it.
    /// </summary>
    [ScriptTemplate("({0} != null)")] public static bool IsValue(object o) { return false; }
    [ScriptTemplate("({0} === null)")] public static bool IsNull(object o) { return false; }
    [ScriptTemplate("({0} == null)")] public static bool IsNullOrUndefined(object o) { return false; }
}

public class Dictionary : System.Collections.IEnumerable
{
    [ScriptTemplate("{pairs}")] public Dictionary(params object[] nameValuePairs) { }
    public object this[string key] { get { return null; } set { } }
    [ScriptTemplate("({0} in {this})")] public bool ContainsKey(string key) { return false; }
    [ScriptTemplate("delete {this}[{0}]")] public void Remove(string key) { }
    public int Count { [ScriptTemplate("$count({this})")] get { return 0; } }
    public void Add(string key, object value) { }
    public System.Collections.Generic.DictionaryEnumerator<string, object> GetEnumerator() { return null; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return null; }
}

namespace System
{
    public class Object
    {
        public Object() { }
        [ScriptName("toString")] public virtual string ToString() { return null; }
        [ScriptTemplate("{this}.constructor")] public Type GetType() { return null; }
    }
    public abstract class ValueType { }
    public abstract class Enum : ValueType { }
    public struct Void { }
    public struct Boolean { }
    public struct Char { }
    public struct Byte { }
    public struct SByte { }
    public struct Int16 { }
    public struct UInt16 { }
    public struct Int32 { }
    public struct UInt32 { }
    public struct Int64 { }
    public struct UInt64 { }
    public struct Single { }
    public struct Double { }
    public struct Decimal { }
    public struct IntPtr { }
    public struct UIntPtr { }
    public struct Nullable<T> where T : struct { }
    public interface IDisposable { void Dispose(); }
    public abstract class Attribute { }
    public sealed class ParamArrayAttribute : Attribute { }
    public enum AttributeTargets { All = 32767 }
    public sealed class AttributeUsageAttribute : Attribute { public AttributeUsageAttribute(AttributeTargets on) { } public bool AllowMultiple { get; set; } }
    public abstract class Delegate { }
    public abstract class MulticastDelegate : Delegate { }
    public delegate void Action();
    public delegate void Action<T1>(T1 a1);
    public delegate void Action<T1, T2>(T1 a1, T2 a2);
    public delegate void Action<T1, T2, T3>(T1 a1, T2 a2, T3 a3);
    public delegate void Action<T1, T2, T3, T4>(T1 a1, T2 a2, T3 a3, T4 a4);
    public delegate void Action<T1, T2, T3, T4, T5>(T1 a1, T2 a2, T3 a3, T4 a4, T5 a5);
    public delegate TResult Func<TResult>();
    public delegate TResult Func<T1, TResult>(T1 a1);
    public delegate TResult Func<T1, T2, TResult>(T1 a1, T2 a2);

    public sealed class String
    {
        public int Length { get { return 0; } }
        [ScriptTemplate("$format({*})")] public static string Format(string format, params object[] args) { return null; }
        [ScriptTemplate("$isEmpty({0})")] public static bool IsNullOrEmpty(string s) { return false; }
        public string Substr(int start) { return null; }
        public string Substr(int start, int length) { return null; }
        public string[] Split(string separator) { return null; }
        public string Trim() { return null; }
        public int IndexOf(string s) { return 0; }
        public int CharCodeAt(int i) { return 0; }
        public string ToLowerCase() { return null; }
        [ScriptName("replaceAll")] public string Replace(string oldText, string newText) { return null; }
        [ScriptName("replace")] public string ReplaceRegex(RegularExpression re, string replacement) { return null; }
        [ScriptTemplate("encodeURIComponent({this})")] public string EncodeUriComponent() { return null; }
        [ScriptTemplate("decodeURIComponent({this})")] public string DecodeUriComponent() { return null; }
    }

    public abstract class Array : Collections.IEnumerable
    {
        public int Length { get { return 0; } }
        [ScriptName("includes")] public bool Contains(object item) { return false; }
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() { return null; }
    }

    [ScriptName("Error")]
    public class Exception
    {
        public Exception(string message) { }
        /// <summary>
        /// Gives null here, while a JavaScript Error made with a message returns that message.
        /// </summary>
        public string Message { get { return null; } }
    }

    public sealed class Type
    {
        public string Name { get { return null; } }
        public string FullName { get { return null; } }
        /// <summary>
        /// Gives null here, while typeof always yields a string such as "string" or "object", which
        /// TinyMce.CursorToEnd compares against.
        /// </summary>
        [ScriptTemplate("typeof({0})")] public static string GetScriptType(object o) { return null; }
        [ScriptTemplate("{0}[{1}]")] public static object GetField(object o, string name) { return null; }
        [ScriptTemplate("{0}[{1}] = {2}")] public static void SetField(object o, string name, object value) { }
        [ScriptTemplate("({1} in {0})")] public static bool HasField(object o, string name) { return false; }
        [ScriptTemplate("(typeof({0}[{1}]) === \"function\")")] public static bool HasMethod(object o, string name) { return false; }
    }

    public static class Arguments
    {
        public static int Length { [ScriptTemplate("arguments.length")] get { return 0; } }
    }

    public static class Math
    {
        public static double Floor(double d) { return 0; }
        public static double Abs(double d) { return 0; }
        /// <summary>
        /// Always 0 here; JavaScript's Math.random gives a value from 0 up to but not including 1.
        /// </summary>
        public static double Random() { return 0; }
    }

    public static class Number
    {
        [ScriptTemplate("parseInt({0})")] public static int ParseInt(double d) { return 0; }
    }

    public sealed class Date
    {
        public Date() { }
        public static Date Now { [ScriptTemplate("new Date()")] get { return null; } }
        /// <summary>
        /// Gives 0 here; JavaScript's getTime gives milliseconds since the Unix epoch.
        /// </summary>
        public int GetTime() { return 0; }
        public string ToDateString() { return null; }
        public string ToTimeString() { return null; }
    }

    [ScriptName("RegExp")]
    public sealed class RegularExpression
    {
        public RegularExpression(string pattern) { }
        public RegularExpression(string pattern, string flags) { }
        public bool Test(string s) { return false; }
        public string[] Exec(string s) { return null; }
    }
}

namespace System.Collections
{
    public interface IEnumerable { IEnumerator GetEnumerator(); }
    public interface IEnumerator { object Current { get; } bool MoveNext(); }
}

namespace System.Collections.Generic
{
    public sealed class KeyValuePair<TKey, TValue>
    {
        public TKey Key { get { return default(TKey); } }
        public TValue Value { get { return default(TValue); } }
    }

    public sealed class DictionaryEnumerator<TKey, TValue>
    {
        public KeyValuePair<TKey, TValue> Current { get { return null; } }
        public bool MoveNext() { return false; }
    }

    public sealed class ListEnumerator<T>
    {
        public T Current { get { return default(T); } }
        public bool MoveNext() { return false; }
    }

    public sealed class Dictionary<TKey, TValue> : IEnumerable
    {
        [ScriptTemplate("{pairs}")] public Dictionary() { }
        public TValue this[TKey key] { get { return default(TValue); } set { } }
        [ScriptTemplate("({0} in {this})")] public bool ContainsKey(TKey key) { return false; }
        [ScriptTemplate("delete {this}[{0}]")] public void Remove(TKey key) { }
        public int Count { [ScriptTemplate("$count({this})")] get { return 0; } }
        [ScriptTemplate("$clear({this})")] public void Clear() { }
        public void Add(TKey key, TValue value) { }
        public DictionaryEnumerator<TKey, TValue> GetEnumerator() { return null; }
        IEnumerator IEnumerable.GetEnumerator() { return null; }
        public static explicit operator Dictionary<TKey, TValue>(Dictionary d) { return null; }
    }

    public sealed class List<T> : IEnumerable
    {
        [ScriptTemplate("[]")] public List() { }
        public T this[int index] { get { return default(T); } set { } }
        [ScriptName("length")] public int Count { get { return 0; } }
        [ScriptName("push")] public void Add(T item) { }
        [ScriptTemplate("$remove({this}, {0})")] public bool Remove(T item) { return false; }
        [ScriptTemplate("{this}.splice({0}, 1)")] public void RemoveAt(int index) { }
        [ScriptTemplate("{this}.splice({0}, 0, {1})")] public void Insert(int index, T item) { }
        [ScriptName("includes")] public bool Contains(T item) { return false; }
        [ScriptName("slice")] public List<T> Clone() { return null; }
        public ListEnumerator<T> GetEnumerator() { return null; }
        IEnumerator IEnumerable.GetEnumerator() { return null; }
    }
}

namespace System.Diagnostics
{
    public static class Debug
    {
        /// <summary>
        /// Does nothing here; console.assert logs the message when the condition is false.
        /// </summary>
        [ScriptTemplate("console.assert({0}, {1})")] public static void Assert(bool condition, string message) { }
    }
}

namespace System.Runtime.CompilerServices
{
    public sealed class IndexerNameAttribute : Attribute { public IndexerNameAttribute(string name) { } }
}

namespace System.Reflection
{
    public sealed class DefaultMemberAttribute : Attribute { public DefaultMemberAttribute(string name) { } }
}

namespace System.Serialization
{
    [ScriptName("JSON")]
    public static class Json
    {
        /// <summary>
        /// Gives null here, while JSON.stringify returns the JSON text; Parse below likewise gives
        /// null instead of the parsed value.
        /// </summary>
        public static string Stringify(object o) { return null; }
        public static string Stringify(object o, Func<string, object, object> replacer) { return null; }
        public static string Stringify(object o, Func<string, object, object> replacer, string indent) { return null; }
        public static object Parse(string s) { return null; }
    }
}
