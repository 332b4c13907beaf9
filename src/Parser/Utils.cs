using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Parser
{
	public class Utils
	{
		/// <summary>
		/// Returns 0 for null or for text that int.TryParse rejects, so callers cannot tell a real
		/// "0" from bad input.
		/// </summary>
		public static int ParseInt(string str)
		{
			int result;
			if (str != null && int.TryParse(str, out result))
			{
				return result;
			}
			return 0;
		}

		public static string GetDecodeUrl(string url)
		{
			if (url == null)
			{
				return "";
			}
			string lowerUrl = url.ToLower();
			// Looks for a URL embedded as a query value: an '=' followed by an http or https
			// scheme, either percent-encoded or plain. The value after that '=' is URL-decoded up
			// to the next '&' or the end of the string.
			int valueStart = lowerUrl.IndexOf("=http%3a%2f%2f");
			if (valueStart == -1)
			{
				valueStart = lowerUrl.IndexOf("=https%3a%2f%2f");
			}
			if (valueStart == -1)
			{
				valueStart = lowerUrl.IndexOf("=http://");
			}
			if (valueStart == -1)
			{
				valueStart = lowerUrl.IndexOf("=https://");
			}
			if (valueStart == -1)
			{
				valueStart = lowerUrl.IndexOf("=intent://");
				if (valueStart > 0)
				{
					url = url.Replace("=intent://", "=https://");
				}
			}
			// Only a match after the first character is used. When the decoded value equals one
			// specific excluded URL, the original URL is returned instead.
			if (valueStart > 0)
			{
				int valueEnd = url.IndexOf('&', valueStart);
				if (valueEnd == -1)
				{
					valueEnd = url.Length;
				}
				string decodedUrl = HttpUtility.UrlDecode(url.Substring(valueStart + 1, valueEnd - 1 - valueStart));
				if (decodedUrl != "https://cdn.embedly.com/")
				{
					return decodedUrl;
				}
			}
			return url;
		}

		/// <summary>
		/// Drops characters the file system forbids, keeps at most 100 characters and trims
		/// trailing spaces and dots; null gets a fixed default name.
		/// </summary>
		public static string MakeValidFileName(string name)
		{
			if (name == null)
			{
				return "TalmeZoDownloader";
			}
			StringBuilder stringBuilder = new StringBuilder();
			char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
			foreach (char item in name)
			{
				if (!invalidFileNameChars.Contains(item))
				{
					stringBuilder.Append(item);
				}
			}
			string validName = stringBuilder.ToString();
			return validName.Substring(0, Math.Min(100, validName.Length)).TrimEnd(new char[]
			{
				' ',
				'.'
			});
		}

		public static string RemoveEverythingButSymbols(string str)
		{
			return Regex.Replace(str, "[^\\w\\._\\-\\s\\$#%\\^@!&\\*;=~\\[\\]\\{\\}<>/\\\\\\?:\\+|\\,\"'’]", "");
		}

		public static string ParseJsonString(string str)
		{
			string[] parts = str.Split(new string[]
			{
				"\\u"
			}, StringSplitOptions.RemoveEmptyEntries);
			string result = "";
			int first = 0;
			if (!str.StartsWith("\\u"))
			{
				result = parts[0];
				first = 1;
			}
			for (int i = first; i < parts.Length; i++)
			{
				if (parts[i].Length >= 4)
				{
					try
					{
						char value = (char)Convert.ToInt32(parts[i].Substring(0, 4), 16);
						result = result + value + parts[i].Substring(4);
						continue;
					}
					catch
					{
						result += "\\u" + parts[i];
						continue;
					}
				}
				result += "\\u" + parts[i];
			}
			return result.Replace("\\n", " - ");
		}

		public static string RemoveAllButNumbers(string str)
		{
			Regex regex = new Regex("[^\\d]");
			return regex.Replace(str, "");
		}

		public static string SpeedtoString(double speedKBS)
		{
			string result;
			// Input is in KB/s and is shown in MB above 1024, so 2048 gives "2.00 MBps" and 512
			// gives "512.00 KBps".
			if (speedKBS > 1024.0)
			{
				result = $"{(speedKBS / 1024.0).ToString("0.00")} MBps";
			}
			else
			{
				result = $"{speedKBS.ToString("0.00")} KBps";
			}
			return result;
		}

		/// <summary>
		/// Hours appear only when nonzero, and minutes are zero-padded only when hours are shown:
		/// 3725 gives "1:02:05" and 65 gives "1:05".
		/// </summary>
		public static string SecondsToString(int seconds)
		{
			string hours = "";
			if (seconds / 3600 > 0)
			{
				hours = (seconds / 3600).ToString();
				seconds %= 3600;
			}
			string minutes = (seconds / 60).ToString();
			seconds %= 60;
			string result = "";
			if (hours != "")
			{
				result = hours + ":";
			}
			if (minutes.Length == 1 && hours != "")
			{
				result += "0";
			}
			result = result + minutes + ":";
			if (seconds < 10)
			{
				result += "0";
			}
			return result + seconds.ToString();
		}

		/// <summary>
		/// Compares the dot-separated parts as integers, counting missing or non-numeric parts as
		/// 0. "1.10" is newer than "1.2" because 10 &gt; 2, and equal versions return false.
		/// </summary>
		public static bool IsNewerVersion(string oldVersion, string newerVersion)
		{
			string[] older = oldVersion.Split('.');
			string[] newer = newerVersion.Split('.');
			for (int i = 0; i < Math.Max(older.Length, newer.Length); i++)
			{
				int a = i < older.Length ? ParseInt(older[i]) : 0;
				int b = i < newer.Length ? ParseInt(newer[i]) : 0;
				if (a != b)
				{
					return b > a;
				}
			}
			return false;
		}
	}
}
