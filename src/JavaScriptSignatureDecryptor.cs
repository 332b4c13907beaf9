/*
 * Turns a scrambled stream signature into its usable form by running the player's own JavaScript.
 * FindDecryptFunctionName finds the name of the decoding function in the downloaded player script.
 * ExtractFunctionAt cuts that function's source out of the script. DecryptSignature builds a call
 * expression from it and evaluates that in one shared V8 engine, returning the input signature
 * unchanged on every failure path.
 */
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using Parser.Parsers.YouTubeParser;
using System;
using System.Text.RegularExpressions;
using System.Web;

class JavaScriptSignatureDecryptor
{
	private static string FindDecryptFunctionName(string script)
	{
		// Matches a call such as null)&&(b=Xy[0](c), where the function is taken from an array by
		// index; nfunc captures the array name and idx captures the index.
		string pattern = "null\\)(&&\\()?[a-zA-Z_$]+=(?'nfunc'[a-zA-Z_0-9$]+)\\[(?'idx'\\d+)\\]\\([a-zA-Z_$]+\\)";
		foreach (Match match in Regex.Matches(script, pattern))
		{
			string arrayName = match.Groups["nfunc"].Value;
			int index = int.Parse(match.Groups["idx"].Value);
			// '$' is legal in JavaScript names but is a regex anchor, so it is escaped first.
			// Given var Xy=[abc,def]; and idx 0, the result is "abc", since elements are split on
			// plain commas. The first match with a found declaration wins, and the method returns
			// null if none has one.
			Match declaration = Regex.Match(script, "var " + arrayName.Replace("$", "\\$") + "\\s*=\\s*\\[(?<arr>.+?)\\]\\s*[,;]");
			if (declaration.Success)
			{
				return declaration.Groups["arr"].Value.Split(new char[]
				{
					','
				})[index];
			}
		}
		return null;
	}

	internal static string ExtractFunctionAt(string script, int start)
	{
		if (!string.IsNullOrEmpty(script) && start >= 0 && start < script.Length)
		{
			// Returns the text from the first "function(" at or after start up to the last '}'
			// before the next "=function" assignment, which is taken as this function's end. It
			// returns an empty string when start is out of range or any marker is missing.
			int functionStart = script.IndexOf("function(", start);
			if (functionStart == -1)
			{
				return "";
			}
			int nextFunction = script.IndexOf("=function", functionStart);
			if (nextFunction == -1)
			{
				return "";
			}
			int functionEnd = script.LastIndexOf('}', nextFunction);
			if (functionEnd == -1)
			{
				return "";
			}
			return script.Substring(functionStart, functionEnd - functionStart + 1);
		}
		return "";
	}

	internal static string DecryptSignature(string signature, string source, Parser.Parsers.Base.ParserBase parser)
	{
		// Locking the shared syncRoot serializes these calls, including every use of the single
		// static engine below.
		lock (VevoDecryptionUtils.syncRoot)
		{
			try
			{
				string script = VevoDecryptionUtils.DownloadPlayerScript(VevoDecryptionUtils.GetPlayerUrl(source), parser);
				string functionName = FindDecryptFunctionName(script);
				if (functionName != null)
				{
					// A variable declared right after 'use strict' is copied into the function
					// body so the function still sees it when evaluated alone. A quoted value on
					// one line is tried first, then an array literal that may span lines.
					Match strictVariable = Regex.Match(script, "'use strict';var (?<specialVar>[a-zA-Z_$0-9]+)=(?<val>('|\")[^\n]*),\n");
					if (!strictVariable.Success)
					{
						strictVariable = Regex.Match(script, "'use strict';var (?<specialVar>[a-zA-Z_$0-9]+)=(?<val>\\[.*?\"\\])\\,", RegexOptions.Singleline);
					}
					string functionPattern = "\n" + Regex.Escape(functionName) + "\\s*=\\s*function\\s*\\([a-zA-Z\\,]+\\)\\s*\\{";
					Match functionMatch = Regex.Match(script, functionPattern, RegexOptions.Multiline);
					if (functionMatch.Success)
					{
						string function = ExtractFunctionAt(script, functionMatch.Index);
						if (function == "")
						{
							return signature;
						}
						if (strictVariable.Success)
						{
							int bodyStart = function.IndexOf('{');
							if (bodyStart != -1)
							{
								string declaration = strictVariable.Groups["specialVar"].Value + "=" + strictVariable.Groups["val"].Value + ";";
								function = function.Substring(0, bodyStart + 1) + declaration + function.Substring(bodyStart + 1);
							}
						}
						// The signature is JSON-encoded with surrounding double quotes, so it
						// becomes a JavaScript string literal argument. The Replace then strips
						// guards of the form if(typeof x===...)return y; from the expression
						// before it runs.
						string expression = "(" + function + ")(" + HttpUtility.JavaScriptStringEncode(signature, true) + ")";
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

	/// <summary>
	/// One engine is shared by all calls and is used only inside the lock above.
	/// </summary>
	private static V8ScriptEngine engine = new V8ScriptEngine();
}
