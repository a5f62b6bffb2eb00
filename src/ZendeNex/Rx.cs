/*
 * Shared regular expressions and helpers for formatting JSON and numbers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace ZendeNex
{
	[IgnoreNamespace]
	public static class Rx
	{
		public const string Placeholder = "<b>&nbsp;</b>";
		public static readonly RegularExpression HasEndSpace = new RegularExpression(@"[^\s]+\s+$");
		public static readonly RegularExpression WhiteSpace = new RegularExpression(@"\s+");
		public static readonly RegularExpression CssFilter = new RegularExpression(@"(px|pt|em)$");
		/// <summary>
		/// Case-insensitive; the top-level domain must have 2 to 4 letters.
		/// </summary>
		public static readonly RegularExpression EmailFilter = (RegularExpression)Script.Literal(@"/^[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,4}$/i");

		[AlternateSignature]
		public extern static string PrettyJson(object jo);

		public static string PrettyJson(object jo, string indent)
		{
			try
			{
				// The replacer returns each value unchanged, and the indent defaults to a tab. If
				// stringify fails, for example on a circular object, a warning is shown and an
				// empty string is returned.
				return Json.Stringify(jo, (n, o) => o, indent ?? "\t");
			}
			catch (Exception ex)
			{
				Inform.Warn(ex.Message);
			}
			return "";
		}

		public static string AddCommas(string num)
		{
			// Adds a comma after each digit that is followed by whole groups of three digits, e.g.
			// "1234567" gives "1,234,567".
			return num.ReplaceRegex((RegularExpression)Script.Literal(@"/(\d)(?=(\d\d\d)+(?!\d))/g"), "$1,");
		}

		public static object FnStringify(object item)
		{
			// Functions are written as their source text instead of being dropped.
			return Json.Stringify(item, (n, v) => Type.GetScriptType(v) == "function"? v.ToString() : v);
		}
	}
}
