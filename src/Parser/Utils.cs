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
		public static int ParseInt(string str)
		{
			int result;
			if (str != null && int.TryParse(str, out result))
			{
				return result;
			}
			return 0;
		}

		/// <summary>
		/// Extracts a URL passed as a query value, such as "?u=https%3a%2f%2fx", and returns it
		/// decoded. If no such value is found, or it is the embedly root, the input is returned
		/// unchanged.
		/// </summary>
		public static string GetDecodeUrl(string url)
		{
			if (url == null)
			{
				return "";
			}
			string text = url.ToLower();
			int num = text.IndexOf("=http%3a%2f%2f");
			if (num == -1)
			{
				num = text.IndexOf("=https%3a%2f%2f");
			}
			if (num == -1)
			{
				num = text.IndexOf("=http://");
			}
			if (num == -1)
			{
				num = text.IndexOf("=https://");
			}
			if (num == -1)
			{
				num = text.IndexOf("=intent://");
				if (num > 0)
				{
					url = url.Replace("=intent://", "=https://");
				}
			}
			if (num > 0)
			{
				int num2 = url.IndexOf('&', num);
				if (num2 == -1)
				{
					num2 = url.Length;
				}
				string text2 = HttpUtility.UrlDecode(url.Substring(num + 1, num2 - 1 - num));
				if (text2 != "https://cdn.embedly.com/")
				{
					return text2;
				}
			}
			return url;
		}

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
			string text = stringBuilder.ToString();
			// Names are capped at 100 characters, and trailing spaces and dots are trimmed because
			// Windows does not allow them at the end of file names.
			return text.Substring(0, Math.Min(100, text.Length)).TrimEnd(new char[]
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
			string[] array = str.Split(new string[]
			{
				"\\u"
			}, StringSplitOptions.RemoveEmptyEntries);
			string text = "";
			int num = 0;
			if (!str.StartsWith("\\u"))
			{
				text = array[0];
				num = 1;
			}
			for (int i = num; i < array.Length; i++)
			{
				if (array[i].Length >= 4)
				{
					try
					{
						char value = (char)Convert.ToInt32(array[i].Substring(0, 4), 16);
						text = string.Concat(new object[]
						{
							text,
							value,
							array[i].Substring(4)
						});
						continue;
					}
					catch
					{
						text += "\\u" + array[i];
						continue;
					}
				}
				text += "\\u" + array[i];
			}
			return text.Replace("\\n", " - ");
		}

		public static string RemoveAllButNumbers(string str)
		{
			Regex regex = new Regex("[^\\d]");
			return regex.Replace(str, "");
		}

		public static string SpeedtoString(double speedKBS)
		{
			string result;
			// The input is in KB per second; values above 1024 are shown in MB, e.g. 2048 shows as
			// "2.00 MBps".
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
		/// Formats as m:ss, or h:mm:ss when there is at least one hour. For example, 3725 gives
		/// "1:02:05" and 65 gives "1:05".
		/// </summary>
		public static string SecondsToString(int seconds)
		{
			string text = "";
			if (seconds / 3600 > 0)
			{
				text = (seconds / 3600).ToString();
				seconds %= 3600;
			}
			string text2 = (seconds / 60).ToString();
			seconds %= 60;
			string text3 = "";
			if (text != "")
			{
				text3 = text + ":";
			}
			if (text2.Length == 1 && text != "")
			{
				text3 += "0";
			}
			text3 = text3 + text2 + ":";
			if (seconds < 10)
			{
				text3 += "0";
			}
			return text3 + seconds.ToString();
		}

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
