using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using Parser.Parsers.YouTubeParser;
using System;
using System.Text.RegularExpressions;
using System.Web;

class JavaScriptSignatureDecryptor
{
	/// <summary>
	/// Finds the call that picks a function from an array by index, then looks up that array's
	/// declaration and returns the element at that index.
	/// </summary>
	private static string FindDecryptFunctionName(string script)
	{
		string text = "null\\)(&&\\()?[a-zA-Z_$]+=(?'nfunc'[a-zA-Z_0-9$]+)\\[(?'idx'\\d+)\\]\\([a-zA-Z_$]+\\)";
		foreach (object obj in Regex.Matches(script, text))
		{
			Match match = (Match)obj;
			string value = match.Groups["nfunc"].Value;
			int num = int.Parse(match.Groups["idx"].Value);
			// A dollar sign in the name is escaped because it is a regex anchor.
			Match match2 = Regex.Match(script, "var " + value.Replace("$", "\\$") + "\\s*=\\s*\\[(?<arr>.+?)\\]\\s*[,;]");
			if (match2.Success)
			{
				return match2.Groups["arr"].Value.Split(new char[]
				{
					','
				})[num];
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the text from the first "function(" at or after start up to the last closing brace
	/// before the next "=function". Returns empty on bad input or when either marker is missing.
	/// </summary>
	internal static string ExtractFunctionAt(string script, int start)
	{
		if (!string.IsNullOrEmpty(script) && start >= 0 && start < script.Length)
		{
			int num = script.IndexOf("function(", start);
			if (num == -1)
			{
				return "";
			}
			int num2 = script.IndexOf("=function", num);
			if (num2 == -1)
			{
				return "";
			}
			int num3 = script.LastIndexOf('}', num2);
			if (num3 == -1)
			{
				return "";
			}
			return script.Substring(num, num3 - num + 1);
		}
		return "";
	}

	internal static string DecryptSignature(string signature, string source, Parser.Parsers.Base.ParserBase parser)
	{
		// One shared V8 engine is used, so calls are serialized under this lock.
		lock (Parser.Parsers.YouTubeParser.VevoDecryptionUtils.syncRoot)
		{
			try
			{
				string text = Parser.Parsers.YouTubeParser.VevoDecryptionUtils.DownloadPlayerScript(Parser.Parsers.YouTubeParser.VevoDecryptionUtils.GetPlayerUrl(source), parser);
				string text2 = FindDecryptFunctionName(text);
				if (text2 != null)
				{
					string text3 = "";
					Match match = Regex.Match(text, "'use strict';var (?<specialVar>[a-zA-Z_$0-9]+)=(?<val>('|\")[^\n]*),\n");
					if (!match.Success)
					{
						match = Regex.Match(text, "'use strict';var (?<specialVar>[a-zA-Z_$0-9]+)=(?<val>\\[.*?\"\\])\\,", RegexOptions.Singleline);
					}
					string text4 = "\n" + Regex.Escape(text2) + "\\s*=\\s*function\\s*\\([a-zA-Z\\,]+\\)\\s*\\{";
					Match match2 = Regex.Match(text, text4, RegexOptions.Multiline);
					if (match2.Success)
					{
						string text5 = JavaScriptSignatureDecryptor.ExtractFunctionAt(text, match2.Index);
						if (text5 == "")
						{
							return signature;
						}
						// The variable declared after 'use strict' is injected at the top of the
						// function body, so the function still finds it when evaluated alone.
						if (match.Success)
						{
							int num = text5.IndexOf('{');
							if (num != -1)
							{
								string str = match.Groups["specialVar"].Value + "=" + match.Groups["val"].Value + ";";
								text5 = text5.Substring(0, num + 1) + str + text5.Substring(num + 1);
							}
						}
						string expression = "(" + text5 + ")(" + text3 + HttpUtility.JavaScriptStringEncode(signature, true) + ")";
						// Removes early-return typeof guards so the function runs through to its
						// transform.
						expression = Regex.Replace(expression, "if\\s*\\(typeof\\s+[a-zA-Z_$][a-zA-Z0-9_$]*===[^\\\\)]*\\)return\\s+\\w+;", "");
						return engine.Evaluate(expression).ToString();
					}
					return signature;
				}
				return signature;
			}
			catch
			{
				return signature;
			}
		}
	}

	private static V8ScriptEngine engine = new V8ScriptEngine();
}
