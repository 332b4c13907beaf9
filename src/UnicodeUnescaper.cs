using System;
using System.Globalization;
using System.Text.RegularExpressions;

class UnicodeUnescaper
{
	internal static string UnescapeJsonString(string text)
	{
		return DecodeUnicodeEscapes(text.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\"", "\"").Replace("\\/", "/"));
	}

	public static string DecodeUnicodeEscapes(string text)
	{
		return unicodeEscapeRegex.Replace(text, match => ((char)int.Parse(match.Groups["Value"].Value, NumberStyles.HexNumber)).ToString());
	}

	private static Regex unicodeEscapeRegex = new Regex("\\\\u(?<Value>[0-9a-fA-F]{4})", RegexOptions.Compiled);
}
