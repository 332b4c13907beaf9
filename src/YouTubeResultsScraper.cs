using Parser;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

static class YouTubeResultsScraper
{
	/// <summary>
	/// Two page layouts are handled: older HTML with an item-section list, and newer pages whose
	/// results sit in "videoRenderer" JSON blocks.
	/// </summary>
	internal static List<PlaylistVideo> ParseVideos(string html)
	{
		Match match = Regex.Match(html, "(?<allData><ol\\s+id=\"item-section-\\d+\"\\s+class=\"item-section\">(.|\n)*)</html>");
		if (match.Success)
		{
			string value = match.Groups["allData"].Value;
			// Only the text up to the matching closing ol tag is split into li items; if no
			// balanced close is found the index is 0 and the substring is empty, giving an empty
			// list.
			return ParseItems(SplitListItems(value.Substring(0, FindClosingTagIndex(value, 0, "ol"))));
		}
		return ParseVideoRenderers(html);
	}

	private static List<PlaylistVideo> ParseVideoRenderers(string html)
	{
		List<PlaylistVideo> list = new List<PlaylistVideo>();
		string[] array = html.Split(new string[]
		{
			"\"videoRenderer\""
		}, StringSplitOptions.RemoveEmptyEntries);
		// A single piece means no raw "videoRenderer" key was found, so the results are taken from
		// the escaped string passed to JSON.parse and unescaped first.
		if (array.Length == 1)
		{
			array = Regex.Unescape(Regex.Match(html, "JSON\\.parse\\((?<relevant>\".*[^\\\\]\")").Groups["relevant"].ToString()).Split(new string[]
			{
				"\"videoRenderer\""
			}, StringSplitOptions.RemoveEmptyEntries);
		}
		// Index 0 is the text before the first renderer key, so it is skipped.
		for (int i = 1; i < array.Length; i++)
		{
			Match match = Regex.Match(array[i], "\"videoId\"\\s*:\\s*\"(?<id>[^\"]+)\"");
			if (match.Success)
			{
				string url = "https://www.youtube.com/watch?v=" + match.Groups["id"].Value;
				string image = ExtractThumbnail(array[i]);
				PlaylistVideo item = new PlaylistVideo(ExtractTitle(array[i]), url, "", image, "");
				list.Add(item);
			}
		}
		return list;
	}

	/// <summary>
	/// The title text is cut off at "publishedTimeText" so a later simpleText field is not picked
	/// up by mistake.
	/// </summary>
	private static string ExtractTitle(string renderer)
	{
		int num = renderer.IndexOf("\"title\"");
		if (num == -1)
		{
			return "";
		}
		int num2 = renderer.IndexOf("\"publishedTimeText\"", num);
		if (num2 != -1)
		{
			renderer = renderer.Substring(0, num2);
		}
		int num3 = renderer.IndexOf("\"simpleText\":\"", num) + 14;
		// IndexOf returned -1, and -1 plus 14 is 13, so no simpleText was found; fall back to the
		// "text" field.
		if (num3 == 13)
		{
			num3 = renderer.IndexOf("\"text\":\"", num) + 8;
		}
		// -1 plus 8 is 7: there is no "text" field either, so no title.
		if (num3 == 7)
		{
			return "";
		}
		int num4 = num3;
		// The closing quote is the first quote not preceded by a backslash; the match index points
		// at the preceding character, hence the +1.
		Match match = Regex.Match(renderer.Substring(num3), "[^\\\\]\"");
		if (match.Success)
		{
			num4 = match.Index + num3 + 1;
		}
		return Regex.Unescape(renderer.Substring(num3, num4 - num3));
	}

	/// <summary>
	/// Returns an empty string when there is no thumbnails key or no ytimg URL after it.
	/// </summary>
	private static string ExtractThumbnail(string renderer)
	{
		string[] array = renderer.Split(new string[]
		{
			"\"thumbnails\""
		}, StringSplitOptions.None);
		if (array.Length > 1)
		{
			Match match = Regex.Match(array[1], "\"url\"\\s*:\\s*\"(?<image>[^\"]*\\.ytimg\\.com[^\"]*)\"");
			if (match.Success)
			{
				string text = Utils.ParseJsonString(match.Groups["image"].Value);
				// Protocol-relative URLs are given an https scheme.
				if (text.StartsWith("//"))
				{
					text = "https:" + text;
				}
				return text;
			}
			return "";
		}
		return "";
	}

	private static List<PlaylistVideo> ParseItems(List<string> items)
	{
		List<PlaylistVideo> list = new List<PlaylistVideo>();
		foreach (string text in items)
		{
			PlaylistVideo playlistVideo = ParseItem(text);
			if (playlistVideo != null)
			{
				list.Add(playlistVideo);
			}
		}
		return list;
	}

	private static PlaylistVideo ParseItem(string item)
	{
		Match match = Regex.Match(item, "<a[^>]+href=\"/watch\\?v=(?<id>[^\"]*)\"\\s+class=\"[^\"]*yt-uix-tile-link[^\"]*\"[^>]*>(?<name>[^<]*)</a>");
		if (match.Success)
		{
			// Only the video id is kept; any extra query parameters after an ampersand are
			// dropped.
			string text = HttpUtility.HtmlDecode(match.Groups["id"].Value).Split(new char[]
			{
				'&'
			})[0];
			return new PlaylistVideo(HttpUtility.HtmlDecode(match.Groups["name"].Value), "https://www.youtube.com/watch?v=" + text, ExtractLength(item), ExtractImage(item, text), ExtractUploader(item));
		}
		return null;
	}

	private static string ExtractUploader(string item)
	{
		string[] array = item.Split(new string[]
		{
			"<a href=\"/user/"
		}, StringSplitOptions.None);
		if (array.Length > 1)
		{
			array = array[1].Split(new string[]
			{
				"</"
			}, StringSplitOptions.None);
			if (array.Length > 1)
			{
				array = array[0].Split(new string[]
				{
					">"
				}, StringSplitOptions.None);
				if (array.Length > 1)
				{
					return array[1];
				}
			}
		}
		return "";
	}

	private static string ExtractImage(string item, string videoId)
	{
		Match match = Regex.Match(item, "<img[^>]*src=\"(https?:)?//(?<image>[^\"]*)\"");
		string text = null;
		if (match.Success)
		{
			text = "https://" + HttpUtility.HtmlDecode(match.Groups["image"].Value);
		}
		else
		{
			string[] array = item.Split(new string[]
			{
				"data-thumb=\"//"
			}, StringSplitOptions.None);
			if (array.Length > 1)
			{
				text = "https://" + array[1].Split(new char[]
				{
					'"'
				})[0];
			}
		}
		// A missing image or a placeholder "pixel" image is replaced by the thumbnail URL built
		// from the video id.
		if (text == null || text.Contains("pixel"))
		{
			text = "https://img.youtube.com/vi/" + videoId + "/1.jpg";
		}
		return text;
	}

	private static string ExtractLength(string item)
	{
		Match match = Regex.Match(item, "<span[^>]*class=\"video-time\"[^>]*>(?<length>[^<]*)</span>");
		if (match.Success)
		{
			return match.Groups["length"].Value;
		}
		// Second pattern for markup where the length span has a class containing "length"; only
		// digits and colons ending in a digit are accepted.
		match = Regex.Match(item, "<span[^>]*class=\"[^\"]*length[^\"]*\">\\s*(?<length>(\\d|:)*\\d)\\s*</span>");
		if (match.Success)
		{
			return match.Groups["length"].Value;
		}
		return "";
	}

	private static List<string> SplitListItems(string html)
	{
		List<string> list = new List<string>();
		int num = 0;
		int num2 = FindClosingTagIndex(html, 0, "li");
		// FindClosingTagIndex returns 0 when no balanced li is left, which ends the loop.
		while (num2 != 0)
		{
			list.Add(html.Substring(num, num2 - num));
			// Skips the four characters of "</li" so the next search starts past this item.
			num = num2 + 4;
			num2 = FindClosingTagIndex(html, num, "li");
		}
		return list;
	}

	/// <summary>
	/// Counts opening and closing tags from start and returns the index of the closing tag that
	/// brings depth back to 0. Returns 0 when no opening tag is seen or depth never balances. The
	/// prefix test also counts tags such as "&lt;link" for "li".
	/// </summary>
	private static int FindClosingTagIndex(string html, int start, string tag)
	{
		bool flag = false;
		int num = 0;
		int i;
		// Stopping four characters short keeps the four-character Substring inside the string.
		for (i = start; i < html.Length - 4; i++)
		{
			if (html.Substring(i, 3) == "<" + tag)
			{
				num++;
				flag = true;
			}
			else if (html.Substring(i, 4) == "</" + tag)
			{
				num--;
			}
			if (num == 0 && flag)
			{
				break;
			}
		}
		if (num != 0 || !flag)
		{
			return 0;
		}
		return i;
	}
}
