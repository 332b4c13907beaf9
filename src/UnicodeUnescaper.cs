using System;
using System.Globalization;
using System.Text.RegularExpressions;

class UnicodeUnescaper
{
	internal static string UnescapeJsonString(string text)
	{
		return UnicodeUnescaper.DecodeUnicodeEscapes(text.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\"", "\"").Replace("\\/", "/"));
	}

	public static string DecodeUnicodeEscapes(string text)
	{
		return UnicodeUnescaper.unicodeEscapeRegex.Replace(text, UnicodeUnescaper.UnicodeEscapeEvaluator.cachedEvaluator ?? (UnicodeUnescaper.UnicodeEscapeEvaluator.cachedEvaluator = new MatchEvaluator(UnicodeUnescaper.UnicodeEscapeEvaluator.instance.ReplaceMatch)));
	}

	private static Regex unicodeEscapeRegex = new Regex("\\\\u(?<Value>[0-9a-fA-F]{4})", RegexOptions.Compiled);

	[Serializable]
	private sealed class UnicodeEscapeEvaluator
	{
		internal string ReplaceMatch(Match match)
		{
			return ((char)int.Parse(match.Groups["Value"].Value, NumberStyles.HexNumber)).ToString();
		}

		public static readonly UnicodeUnescaper.UnicodeEscapeEvaluator instance = new UnicodeUnescaper.UnicodeEscapeEvaluator();

		public static MatchEvaluator cachedEvaluator;
	}
}
