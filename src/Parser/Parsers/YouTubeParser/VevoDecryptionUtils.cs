/*
 * Derives a list of signature transform steps from the YouTube player script and replays them on a
 * signature string. getDecryptInstructionsForPage finds the player URL in a page and gets the
 * script through DownloadPlayerScript, which caches it and inlines string-array lookups. It then
 * locates the function that builds the signature through a cascade of regexes and splits its body
 * into statements. resolveFunctionCalls rewrites helper calls in those statements into "reverse"
 * or "slice(n)". decryptVevo applies the resulting list to the signature's characters in order.
 * Downloaded scripts and instruction lists are held in static dictionaries keyed by script URL;
 * the instruction cache is read and written under syncRoot, and last_ keeps the most recent
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Text.RegularExpressions;
using Configuration;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    public class VevoDecryptionUtils
    {
        /// <summary>
        /// Lock held by getDecryptInstructionsForPage around the whole download-parse-cache
        /// sequence, so two pages with the same script do not both parse it or both add it.
        /// </summary>
        public static object syncRoot = new object();
        /// <summary>
        /// Keyed by absolute player URL; values are the trimmed statements after
        /// resolveFunctionCalls has rewritten them in place.
        /// </summary>
        static Dictionary<string, string[]> vevoDecryptInstructionsByJsFile = new Dictionary<string, string[]>();
        /// <summary>
        /// Holds the script text after array-lookup inlining, not the raw download. Failed
        /// downloads are not stored.
        /// </summary>
        static Dictionary<string, string> downloadedJsFiles = new Dictionary<string, string>();
        /// <summary>
        /// Set by every call to getDecryptInstructionsForPage, to null when no list exists for that
        /// URL.
        /// </summary>
        static string[] last_;

        internal static string GetPlayerUrl(string pageContent)
        {
            Match match = Regex.Match(pageContent, @"""jsUrl"":""(?<url>[^""]+)""|<script[^>]*\ssrc=""(?<url>[^""]*/base\.js)""");
            if (match.Success)
            {
                return new Uri(new Uri("https://www.youtube.com"), match.Groups["url"].Value.Replace("\\/", "/")).AbsoluteUri;
            }
            // Used when the page has neither pattern, so a page without a player reference still
            // gets a URL to fetch.
            return "https://www.youtube.com/s/player/0004de42/player_ias.vflset/en_US/base.js";
        }

        static string[] getDecryptInstructionsForPage(string pageContent, ParserBase parser)
        {
            String decryptJsFile = GetPlayerUrl(pageContent);

            // The cache check, the download and the Add all happen inside the lock, so the
            // ContainsKey test stays valid when Add runs.
            lock (VevoDecryptionUtils.syncRoot)
            {
                // Parsing happens only for uncached URLs and only when Utils.IsNewerVersion
                // returns false for the current version against the global Fallback value.
                // Otherwise the method falls through and returns whatever is already cached,
                // possibly null.
                if (!VevoDecryptionUtils.vevoDecryptInstructionsByJsFile.ContainsKey(decryptJsFile) && !Utils.IsNewerVersion(ConfigurationManager.Instance.Version, GlobalConfiguration.Instance.Fallback))
                {
                    string jsFileContents = DownloadPlayerScript(decryptJsFile, parser);
                    if (jsFileContents == null)
                    {
                        // Returns without caching, so a later call retries the download.
                        return null;
                    }

                    // Captures a two-character name of letters, '|' or '$'. The code takes the
                    // last group, which here is the name. A failed match gives an empty Value,
                    // which triggers the next pattern.
                    Match match = Regex.Match(jsFileContents, @"\.set\(""signature"",([a-zA-Z|$]{2})\(");
                    string functionName = match.Groups[match.Groups.Count - 1].Value;
                    if (functionName == "")
                    {
                        match = Regex.Match(jsFileContents, @"signature=([a-zA-Z|$]{2})[^\[]");
                        functionName = match.Groups[match.Groups.Count - 1].Value;
                    }

                    if (functionName == "")
                    {
                        // The third pattern also accepts digits and dots, so a dotted name such as
                        // "a.b" can be returned.
                        var searchExpression = @"""signature"",(?<funcName>[a-zA-Z0-9$\.]{2})\(";
                        match = Regex.Match(jsFileContents, searchExpression);
                        if (match.Success)
                        {
                            functionName = match.Groups[match.Groups.Count - 1].Value;
                        }
                    }

                    // Fallback pattern for a function of one single-letter parameter whose body
                    // has no '}' and ends with return param.join(...). The join argument is
                    // captured as emptyStringAlias.
                    var newMethodToDeobfuscateRegEx = @"[^a-zA-Z0-9](?<funcName>[_a-zA-Z0-9\$]+)=function\((?<param>[a-zA-Z])\){(?<functionBody>[^\}]*return \k<param>\.join\((?<emptyStringAlias>[^\)]*)\))}";

                    string emptyStringAlias = "";
                    //Search for Characteristic new method
                    if (functionName == "")
                    {
                        // The first candidate whose body has no "push" and contains a digit is
                        // taken. Bodies without numbers are skipped because they cannot carry
                        // index arguments.
                        foreach (Match m in Regex.Matches(jsFileContents, newMethodToDeobfuscateRegEx))
                        {
                            if (!m.Groups["functionBody"].Value.Contains("push") && Regex.Match(m.Groups["functionBody"].Value, @".*\d.*").Success)
                            {
                                functionName = m.Groups["funcName"].Value;
                                emptyStringAlias = m.Groups["emptyStringAlias"].Value;
                                break;
                            }
                        }
                    }

                    // Splitting on "function name(" yields a single piece when the name is never
                    // declared in that form. In that case the function is looked up as an
                    // assignment "name=function(...){...}" instead.
                    String[] tmpRes = jsFileContents.Split(new string[] { "function " + functionName + "(" }, StringSplitOptions.RemoveEmptyEntries);
                    String decryptFunctionSet = null;
                    if (tmpRes.Length == 1)
                    {
                        // '$' is a regex metacharacter, so it is escaped before the name is
                        // embedded in the pattern.
                        functionName = functionName.Replace("$", "\\$");
                        var newDecryptRegex = @"[^A-Za-z]" + functionName + @"=function\([^\{]*\{(?<lines>[^\}]*\.join[^\}]*)\}";
                        match = Regex.Match(jsFileContents, newDecryptRegex);
                        decryptFunctionSet = match.Success ? match.Groups["lines"].Value : null;
                    }
                    else
                    {
                        // For the declaration form, the body is the text between the first '{' and
                        // the next '}' after the name. A body containing nested braces is
                        // therefore cut at the first '}'.
                        tmpRes = tmpRes[1].Split(new char[] { '{' });
                        if (tmpRes.Length > 1)
                        {
                            decryptFunctionSet = tmpRes[1].Split(new char[] { '}' })[0];
                        }
                    }
                    if (decryptFunctionSet != null)
                    {
                        if (emptyStringAlias != "")
                        {
                            // Turns the join argument back into a literal "" so the join statement
                            // reads like the plain form.
                            decryptFunctionSet = decryptFunctionSet.Replace(emptyStringAlias, "\"\"");
                        }
                        // For example, a=a.split("");XY.ab(a,3);return a.join("") becomes three
                        // trimmed statements.
                        var result = decryptFunctionSet.Split(new char[] { ';' });
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = result[i].Trim();
                        }
                        // The array is stored before it is resolved. resolveFunctionCalls edits
                        // the same array, so the cached entry ends up holding the rewritten
                        // statements.
                        vevoDecryptInstructionsByJsFile.Add(decryptJsFile, result);
                        resolveFunctionCalls(vevoDecryptInstructionsByJsFile[decryptJsFile], jsFileContents);
                    }
                }
                // Leaves last_ null when nothing was parsed, and that null is returned to the
                // caller.
                vevoDecryptInstructionsByJsFile.TryGetValue(decryptJsFile, out last_);
                return last_;
            }
        }

        /// <summary>
        /// Rewrites statements in place. Statements containing split or join are kept as they are,
        /// and so is any statement with no '(' after its last '='. For each remaining call it finds
        /// the helper's definition, written either as name:function or as function name(. It then
        /// replaces the statement with the normalized form chosen by combineDecFunc, or leaves it
        /// unchanged.
        /// </summary>
        static void resolveFunctionCalls(string[] instructions, string js)
        {
            for (int i = 0; i < instructions.Length; i++)
            {
                if (instructions[i].Contains("split") || instructions[i].Contains("join"))
                {
                    continue;
                }
                var parts = instructions[i].Split(new char[] { '=' });
                String call = parts[parts.Length - 1];
                var callParts = call.Split(new char[] { '(' });
                if (callParts.Length <= 1)
                {
                    continue;
                }
                String callee = callParts[0];
                String funcName = "";
                // A bracketed callee such as XY["ab"] yields "ab" with its quotes, while XY.ab
                // yields ab. The quoted form then matches an object key written as "ab":function.
                Match match = Regex.Match(callee, @"\[(?<funcName>""[^""]*"")\]");
                if (match.Success)
                {
                    funcName = match.Groups["funcName"].Value;
                }
                else
                {
                    funcName = callee.Split(new char[] { '.' }).Last<string>();
                }
                String[] funcSet = js.Split(new string[] { funcName + ":function" }, StringSplitOptions.RemoveEmptyEntries);
                if (funcSet.Length <= 1)
                {
                    // Falls back to the declaration form only when no name:function occurrence
                    // exists.
                    funcSet = js.Split(new string[] { "function " + funcName + "(" }, StringSplitOptions.RemoveEmptyEntries);
                }
                if (funcSet.Length <= 1)
                {
                    continue;
                }
                List<String> functionLines = new List<String>();
                for (int j = 1; j < funcSet.Length; j++)
                {
                    // An occurrence counts only when the text before it does not end in a letter.
                    // This stops "ab" from matching inside a longer name such as "xab:function".
                    if (funcSet[j - 1].Length > 0 && !Char.IsLetter(funcSet[j - 1].Last<char>()))
                    {
                        functionLines.Add(findBetween(funcSet[j], "{", "}"));
                    }
                }
                String best = findBestFunction(functionLines);
                // callParts[1] is the argument text after the first '(', for example "a,3)" for
                // XY.ab(a,3).
                instructions[i] = combineDecFunc(best, callParts[1], instructions[i]);
            }
        }

        /// <summary>
        /// Picks the first body that contains neither a nested function nor any casing of "error".
        /// If none qualifies, it falls back to the first body. The caller has already ensured at
        /// least one definition was found, though the filter at the definition can leave the list
        /// empty.
        /// </summary>
        static String findBestFunction(List<String> lines)
        {
            foreach (String l in lines)
            {
                if (!l.Contains("function") && !l.ToLower().Contains("error"))
                {
                    return l;
                }
            }
            return lines[0];
        }

        /// <summary>
        /// With func containing "reverse" and middle "a,3)", the result is "reverse". With func
        /// containing splice or slice, findBetween(middle, ",", ")") gives "3" and the result is
        /// "slice(3)". Any other helper, such as a swap, keeps the original statement for
        /// decryptVevo's last branch.
        /// </summary>
        static String combineDecFunc(String func, String middle, String orig)
        {
            if (func.Contains("reverse"))
            {
                return "reverse";
            }
            else if (func.Contains("slice") || func.Contains("splice"))
            {
                String numb = findBetween(middle, ",", ")");
                return "slice(" + numb + ")";
            }
            return orig;
        }

        /// <summary>
        /// Returns the text after the first delimiter up to sec, for example "a,3)" with "," and
        /// ")" gives "3". Empty pieces are removed before indexing, so a part that starts with the
        /// delimiter skips to the piece after the second delimiter. Returns null when the split
        /// gives fewer than two pieces.
        /// </summary>
        static String findBetween(String part, String first, String sec)
        {
            String[] sp = part.Split(new string[] { first }, StringSplitOptions.RemoveEmptyEntries);
            if (sp.Length > 1)
            {
                return sp[1].Split(new string[] { sec }, StringSplitOptions.None)[0];
            }
            return null;
        }

        /// <summary>
        /// Exposes the list from the most recent lookup. It is null when that lookup found nothing.
        /// </summary>
        public static string[] last()
        {
            return last_;
        }

        internal static String DownloadPlayerScript(String decryptJsFile, ParserBase parser)
        {
            // A cache hit returns the already-inlined script without any request.
            if (VevoDecryptionUtils.downloadedJsFiles.ContainsKey(decryptJsFile))
            {
                return VevoDecryptionUtils.downloadedJsFiles[decryptJsFile];
            }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(decryptJsFile);
                string decryptjs = parser.GetResponse(req);
                string decryptContainerName;
                List<string> decryptKeys;
                // Tries a literal array first and falls back to the "string".split(c) form only
                // when that yields no values.
                ExtractJsArray(decryptjs, out decryptContainerName, out decryptKeys);
                if (decryptKeys.Count == 0)
                {
                    ExtractJsSplitArray(decryptjs, out decryptContainerName, out decryptKeys);
                }
                for (int i = 0; i < decryptKeys.Count; i++)
                {
                    // Replaces indexed lookups with literal names so the later regexes see plain
                    // code. With container Q and keys [split, join], a[Q[0]](Q[1]) becomes
                    // a.split("join").
                    decryptjs = decryptjs.Replace("[" + decryptContainerName + "[" + i + "]]", "." + decryptKeys[i]);
                    decryptjs = decryptjs.Replace("(" + decryptContainerName + "[" + i + "])", "(\"" + decryptKeys[i] + "\")");
                }
                VevoDecryptionUtils.downloadedJsFiles.Add(decryptJsFile, decryptjs);

                return decryptjs;
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts the values of a string variable that is split into an array
        /// </summary>
        /// <param name="content">Content to process</param>
        /// <param name="variableName">Out variable containing variable name of the extracted array</param>
        /// <param name="arrayValues">Values of the array</param>
        public static void ExtractJsSplitArray(string content, out string variableName, out List<string> arrayValues)
        {
            variableName = string.Empty;
            arrayValues = new List<string>();

            // Only text from the first 'use strict'; onward is searched. Without that marker, both
            // outputs stay empty.
            var start = content.IndexOf("'use strict';", StringComparison.Ordinal);
            if (start == -1) return;

            content = content.Substring(start);

            // Group 3 holds double-quoted content and group 4 holds single-quoted content. The
            // split separator must be a single character.
            var regex = new Regex(@"var\s+(\w+)\s*=\s*(""((?:\\.|[^""\\])*)""|'((?:\\.|[^'\\])*)')\.split\(\s*[""']\s*(?<splittingChar>.)\s*[""']\s*\)", RegexOptions.Compiled);

            var match = regex.Match(content);

            if (!match.Success)
            {
                return;
            }

            variableName = match.Groups[1].Value;
            var stringValue = Regex.Unescape(match.Groups[3].Success
                ? match.Groups[3].Value
                : match.Groups[4].Value);

            // For example, var Q="a;b;c".split(";") yields name Q and values a, b, c.
            arrayValues = new List<string>(stringValue.Split(match.Groups["splittingChar"].Value.ToCharArray()));
        }

        /// <summary>
        /// Extracts the string values of the first array variable
        /// </summary>
        /// <param name="content">Content to process</param>
        /// <param name="variableName">Out variable containing variable name of the extracted array</param>
        /// <param name="arrayValues">Values of the array</param>
        public static void ExtractJsArray(string content, out string variableName, out List<string> arrayValues)
        {
            variableName = string.Empty;
            arrayValues = new List<string>();

            // Same 'use strict'; rule as in ExtractJsSplitArray; only the first var x=[ after it
            // is examined.
            var start = content.IndexOf("'use strict';", StringComparison.Ordinal);
            if (start == -1) return;

            content = content.Substring(start);

            var regex = new Regex(@"var\s+(\w+)\s*=\s*\[", RegexOptions.Compiled);

            var match = regex.Match(content);

            if (!match.Success)
            {
                return;
            }

            variableName = match.Groups[1].Value;
            // Scanning starts just after the opening '[' with depth 1.
            var iter = match.Index + match.Length;
            var end = iter;
            var depth = 1;
            var inString = false;
            char stringStarter = '\0';

            var escaped = false;
            for (; end < content.Length; end++)
            {
                // Depth is checked before reading, so when the loop stops, end is one past the
                // closing ']'. The Substring below subtracts 1 to exclude that bracket.
                if (depth <= 0) break;

                var c = content[end];

                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                // Backslash escapes are honoured outside strings too, so an escaped bracket does
                // not change depth.
                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (inString)
                {
                    if (c == stringStarter)
                    {
                        inString = false;
                    }

                    continue;
                }

                switch (c)
                {
                    case '\'':
                    case '"':
                        inString = true;
                        stringStarter = c;
                        break;
                    case '[':
                        depth++;
                        break;
                    case ']':
                        depth--;
                        break;
                }
            }

            // An unbalanced array clears both outputs rather than returning partial data.
            if (depth != 0)
            {
                variableName = string.Empty;
                arrayValues = new List<string>();
                return;
            }

            var arrayContents = content.Substring(iter, end - iter - 1);

            var parameterRegex = new Regex("\"((?:\\\\.|[^\"\\\\])*)\"|'((?:\\\\.|[^'\\\\])*)'", RegexOptions.Compiled);

            // Only quoted elements are collected; numbers or identifiers inside the array are
            // skipped. For example, ["a",1,'b'] gives a and b.
            foreach (Match value in parameterRegex.Matches(arrayContents))
            {
                var stringValue = value.Groups[1].Success ? value.Groups[1].Value : value.Groups[2].Value;
                arrayValues.Add(Regex.Unescape(stringValue));
            }
        }

        /// <summary>
        /// Applies the statements in order to the signature's characters, so the order of reverse,
        /// slice and swap steps matters. Returns null when no instruction list is available.
        /// </summary>
        public static String decryptVevo(String signature, String pageContent, ParserBase parser)
        {
            char[] sig = signature.ToCharArray();
            String[] decryptInstructions = getDecryptInstructionsForPage(pageContent, parser);
            if (decryptInstructions == null)
            {
                return null;
            }
            Dictionary<char, char> charTable = new Dictionary<char, char>();
            foreach (String instruction in decryptInstructions)
            {
                // These statements mark the start and end of the original function and do not
                // change the signature.
                if (instruction.Contains("split") || instruction.Contains("return") || instruction.Contains(".join("))
                {
                    continue;
                }
                if (instruction.Contains("reverse"))
                {
                    Array.Reverse(sig);
                }
                else if (instruction.Contains("slice"))
                {
                    // Reads the first argument inside the parentheses. slice(2) turns "abcdef"
                    // into "cdef".
                    int numb = Int32.Parse(instruction.Split(new char[] { '(' })[1].Split(new char[] { ')' })[0].Split(new char[] { ',' })[0]);
                    char[] cut = new char[sig.Length - numb];
                    Array.Copy(sig, numb, cut, 0, sig.Length - numb);
                    sig = cut;
                }
                else if (instruction.StartsWith("var "))
                {
                    // The variable name is the single character right after "var ". The value is
                    // the character at the index inside the brackets.
                    char varName = instruction[4];
                    String rest = instruction.Split(new char[] { '=' })[1];
                    String numberOnChar = rest.Split(new char[] { '[' })[1].Split(new char[] { ']' })[0];
                    charTable.Add(varName, sig[Int32.Parse(numberOnChar)]);
                }
                else if (Regex.IsMatch(instruction, @"^[a-z]\["))
                {
                    int bIndex = Int32.Parse(instruction.Split(new char[] { '[' })[1].Split(new char[] { ']' })[0]);
                    String empty = instruction.Split(new char[] { '=' })[1];
                    // a[i]=a[j%a.length] copies from index j modulo the length; a[i]=c copies the
                    // character saved earlier for variable c.
                    if (empty.Contains('['))
                    {
                        empty = empty.Split(new char[] { '[' })[1].Split(new char[] { ']' })[0];
                        int aIndex = Int32.Parse(empty.Split(new char[] { '%' })[0]);
                        sig[bIndex] = sig[aIndex % sig.Length];
                    }
                    else
                    {
                        sig[bIndex] = charTable[empty[0]];
                    }
                }
                else
                {
                    // Any other statement is treated as a swap of position 0 with the number after
                    // the first comma, taken modulo the length. For example, "abcdef" with 8 swaps
                    // index 0 and 2, giving "cbadef".
                    int aIndex = Int32.Parse(instruction.Split(new char[] { ',' })[1].Split(new char[] { ')' })[0]);
                    char tmp = sig[0];
                    sig[0] = sig[aIndex % sig.Length];
                    sig[aIndex % sig.Length] = tmp;
                }
            }

            return new String(sig);
        }

    }
}
