/*
 * Builds error exceptions and messages, reports them through Inform, and appends a JSON record for
 * each one to a local-storage log. Error and LogException both stop in the debugger when the local
 * "DevStopOnError" flag is set. A logged error is marked twice: with a "mylogged" field and with
 * the IsLoggedTxt suffix in its message. Because of that mark, an exception built by Error and
 * later passed to LogException is not reported again.
 */
using System;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;

namespace ZendeNex
{
	[IgnoreNamespace]
	public static class LocalExceptions
	{
		public const string IsLoggedTxt = " (LOGGED=true)";
		public const string NullReference = "Null Reference";
		public const string NotImplementedExceptionString = "Not Implimented";
		public const string ErrorLogName = "Error";
		public const string RecordNotExists = "Record doesn't exist";
		public const string AjaxLoadError = "Ajax Load Error";
		public const string SendMailError = "Send Mail Error";

		/// <summary>
		/// Reading this property throws at once; it never yields a value.
		/// </summary>
		public static object NullReferenceException
		{
			get
			{
				throw new Exception(NullReference);
			}
		}

		public static Exception NotImplementedException()
		{
			return new Exception(NotImplementedExceptionString);
		}

		public static string Format(string ex, string msg)
		{
			return ex + " : " + msg;
		}

		public static string Fn(object args)
		{
			// Reads the caller's function name from a JavaScript arguments object, and falls back
			// to "unknown" when the name is null.
			return (string)Script.Literal("{0}.callee.name", args) ?? "unknown";
		}

		public static Exception Error(string exType, string msg, object fnArgs)
		{
			if ((bool)Storage.GetLocal("DevStopOnError")) Script.Literal("debugger");
			string header = "";
			// A string fnArgs is used as the function name. An object is treated as an arguments
			// object and its callee name is used. Any other type leaves the header empty.
			if (Type.GetScriptType(fnArgs) == "string")
				header = (fnArgs ?? "anonymous") + "() ";
			else if (Type.GetScriptType(fnArgs) == "object")
				header = fnArgs != null? ((string)Script.Literal("{0}.callee.name", fnArgs) ?? "anonymous") + "() " : "";
			// The suffix goes inside the exception message itself, so LogException still
			// recognises the error if the field is lost. The header goes only into the shown and
			// saved text.
			var ex = new Exception(exType + ": " + msg + IsLoggedTxt);
			msg = header + ex;
			Type.SetField(ex, "mylogged", true);
			Inform.RawError(msg);
			SaveLog(ErrorLogName, msg);
			return ex;
		}

		public static Exception AjaxError(string exname, string msg, jQueryXmlHttpRequest request, string verboseMsg, object fnArgs)
		{
			// The verbose text gets its own line only when it adds something. Example: status 404,
			// StatusText "Not Found" and verboseMsg "Not Found" give just "msg: (404) Not Found".
			if (verboseMsg != "error" && verboseMsg != request.StatusText)
				return Error(exname, String.Format("{0}: ({1}) {2}\n{3}",
					msg, request.Status, request.StatusText, verboseMsg), fnArgs);

			return Error(exname, String.Format("{0}: ({1}) {2}",
				msg, request.Status, request.StatusText), fnArgs);
		}

		public static void LogException(Exception ex, string msg)
		{
			if ((bool)Storage.GetLocal("DevStopOnError")) Script.Literal("debugger");
			if (!(bool)Type.GetField(ex, "mylogged") && ex.Message.IndexOf(IsLoggedTxt) == -1)
			{
				try
				{
					// Appends the exception text only when the caller's message does not already
					// contain it.
					if (msg.IndexOf(ex.ToString()) == -1) msg += " : " + ex;
					Inform.Error(msg);
					Type.SetField(ex, "mylogged", true);
					msg += IsLoggedTxt;
					SaveLog(ErrorLogName, msg);
					// Rewrites the message so later handlers see the suffix. The empty catch keeps
					// logging from ever throwing.
					Type.SetField(ex, "message", msg);
				}
				catch { } // ignore errors
			}
		}

	[PreserveCase, PreserveName]
		public static void SaveLog(string log, string msg)
		{
			var date = new Date();
			// Each record holds the time in milliseconds (t), a readable date (d), the page URL
			// (u), the message (m) and the user agent (b); i and e are always the string "null".
			msg = Json.Stringify(new Dictionary(
				"t", date.GetTime(),
				"d", date.ToDateString() + " " + date.ToTimeString(),
				"i", "null",
				"e", "null",
				"u", Window.Location.Href,
				"m", msg,
				"b", Window.Navigator.UserAgent
			));
			var item = log + "-Log";
			// Appends the record to the key log + "-Log" (e.g. "Error-Log"), separated from
			// earlier records by CRLF.
			Storage.SetLocal(item, Storage.GetLocal(item) + "\r\n" + msg);
		}
	}
}
