/*
 * Pulls video entries from a YouTube search results page in either of two layouts. A page with an
 * item-section list is cut to that list and split into li items by a depth-counting tag scanner.
 * Each item is then read with HTML regexes for link, title, length, image and uploader. Any other
 * page is split at each "videoRenderer" JSON key, and the id, title and thumbnail are read from
 * each piece. Entries that yield no video id are skipped.
 */
using Parser;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

static class YouTubeResultsScraper
{
	internal static List<PlaylistVideo> ParseVideos(string html)
	{
		Match match = Regex.Match(html, "(?<allData><ol\\s+id=\"item-section-\\d+\"\\s+class=\"item-section\">(.|\n)*)</html>");
		if (match.Success)
		{
			string allData = match.Groups["allData"].Value;
			// The list text is cut just before its matching closing </ol, so content after the
			// list is not read.
			return ParseItems(SplitListItems(allData.Substring(0, FindClosingTagIndex(allData, 0, "ol"))));
		}
		return ParseVideoRenderers(html);
	}

	private static List<PlaylistVideo> ParseVideoRenderers(string html)
	{
		List<PlaylistVideo> videos = new List<PlaylistVideo>();
		string[] renderers = html.Split(new string[]
		{
			"\"videoRenderer\""
		}, StringSplitOptions.RemoveEmptyEntries);
		// A single piece means the key was not found as plain text. The data may then sit escaped
		// inside a JSON.parse("...") string, which is unescaped and split again.
		if (renderers.Length == 1)
		{
			renderers = Regex.Unescape(Regex.Match(html, "JSON\\.parse\\((?<relevant>\".*[^\\\\]\")").Groups["relevant"].ToString()).Split(new string[]
			{
				"\"videoRenderer\""
			}, StringSplitOptions.RemoveEmptyEntries);
		}
		// Starts at 1 because piece 0 is the text before the first renderer.
		for (int i = 1; i < renderers.Length; i++)
		{
			Match match = Regex.Match(renderers[i], "\"videoId\"\\s*:\\s*\"(?<id>[^\"]+)\"");
			if (match.Success)
			{
				string url = "https://www.youtube.com/watch?v=" + match.Groups["id"].Value;
				string image = ExtractThumbnail(renderers[i]);
				PlaylistVideo item = new PlaylistVideo(ExtractTitle(renderers[i]), url, "", image, "");
				videos.Add(item);
			}
		}
		return videos;
	}

	private static string ExtractTitle(string renderer)
	{
		int titleIndex = renderer.IndexOf("\"title\"");
		if (titleIndex == -1)
		{
			return "";
		}
		// The search is cut off before "publishedTimeText" so that a text field from a later part
		// of the renderer is not taken as the title.
		int publishedIndex = renderer.IndexOf("\"publishedTimeText\"", titleIndex);
		if (publishedIndex != -1)
		{
			renderer = renderer.Substring(0, publishedIndex);
		}
		// IndexOf returning -1 plus 14 gives 13, which means there is no simpleText, so the plain
		// "text" field is tried next.
		int textStart = renderer.IndexOf("\"simpleText\":\"", titleIndex) + 14;
		if (textStart == 13)
		{
			textStart = renderer.IndexOf("\"text\":\"", titleIndex) + 8;
		}
		// -1 plus 8 is 7: there is no "text" field either, so no title.
		if (textStart == 7)
		{
			return "";
		}
		int textEnd = textStart;
		// The regex finds the first quote not preceded by a backslash. Its match starts at the
		// character before that quote, hence the +1, so an escaped \" inside the title does not
		// end it. If nothing matches, the title is empty.
		Match match = Regex.Match(renderer.Substring(textStart), "[^\\\\]\"");
		if (match.Success)
		{
			textEnd = match.Index + textStart + 1;
		}
		return Regex.Unescape(renderer.Substring(textStart, textEnd - textStart));
	}

	private static string ExtractThumbnail(string renderer)
	{
		string[] parts = renderer.Split(new string[]
		{
			"\"thumbnails\""
		}, StringSplitOptions.None);
		if (parts.Length > 1)
		{
			Match match = Regex.Match(parts[1], "\"url\"\\s*:\\s*\"(?<image>[^\"]*\\.ytimg\\.com[^\"]*)\"");
			if (match.Success)
			{
				string image = Utils.ParseJsonString(match.Groups["image"].Value);
				if (image.StartsWith("//"))
				{
					image = "https:" + image;
				}
				return image;
			}
			return "";
		}
		return "";
	}

	private static List<PlaylistVideo> ParseItems(List<string> items)
	{
		List<PlaylistVideo> videos = new List<PlaylistVideo>();
		foreach (string item in items)
		{
			PlaylistVideo playlistVideo = ParseItem(item);
			if (playlistVideo != null)
			{
				videos.Add(playlistVideo);
			}
		}
		return videos;
	}

	private static PlaylistVideo ParseItem(string item)
	{
		// The anchor with the yt-uix-tile-link class supplies the id and the title. The id is
		// HTML-decoded and cut at the first '&' to drop extra query parameters.
		Match match = Regex.Match(item, "<a[^>]+href=\"/watch\\?v=(?<id>[^\"]*)\"\\s+class=\"[^\"]*yt-uix-tile-link[^\"]*\"[^>]*>(?<name>[^<]*)</a>");
		if (match.Success)
		{
			string videoId = HttpUtility.HtmlDecode(match.Groups["id"].Value).Split(new char[]
			{
				'&'
			})[0];
			return new PlaylistVideo(HttpUtility.HtmlDecode(match.Groups["name"].Value), "https://www.youtube.com/watch?v=" + videoId, ExtractLength(item), ExtractImage(item, videoId), ExtractUploader(item));
		}
		return null;
	}

	private static string ExtractUploader(string item)
	{
		// Takes the text between the '>' and the next "</" after the first user link, so <a
		// href="/user/abc">Name</a> gives "Name".
		string[] parts = item.Split(new string[]
		{
			"<a href=\"/user/"
		}, StringSplitOptions.None);
		if (parts.Length > 1)
		{
			parts = parts[1].Split(new string[]
			{
				"</"
			}, StringSplitOptions.None);
			if (parts.Length > 1)
			{
				parts = parts[0].Split(new string[]
				{
					">"
				}, StringSplitOptions.None);
				if (parts.Length > 1)
				{
					return parts[1];
				}
			}
		}
		return "";
	}

	private static string ExtractImage(string item, string videoId)
	{
		Match match = Regex.Match(item, "<img[^>]*src=\"(https?:)?//(?<image>[^\"]*)\"");
		string image = null;
		if (match.Success)
		{
			image = "https://" + HttpUtility.HtmlDecode(match.Groups["image"].Value);
		}
		else
		{
			string[] parts = item.Split(new string[]
			{
				"data-thumb=\"//"
			}, StringSplitOptions.None);
			if (parts.Length > 1)
			{
				image = "https://" + parts[1].Split(new char[]
				{
					'"'
				})[0];
			}
		}
		if (image == null || image.Contains("pixel"))
		{
			image = "https://img.youtube.com/vi/" + videoId + "/1.jpg";
		}
		return image;
	}

	private static string ExtractLength(string item)
	{
		// Tries a video-time span first, then any span whose class contains "length" and whose
		// text is digits and colons ending in a digit.
		Match match = Regex.Match(item, "<span[^>]*class=\"video-time\"[^>]*>(?<length>[^<]*)</span>");
		if (match.Success)
		{
			return match.Groups["length"].Value;
		}
		match = Regex.Match(item, "<span[^>]*class=\"[^\"]*length[^\"]*\">\\s*(?<length>(\\d|:)*\\d)\\s*</span>");
		if (match.Success)
		{
			return match.Groups["length"].Value;
		}
		return "";
	}

	private static List<string> SplitListItems(string html)
	{
		List<string> items = new List<string>();
		int start = 0;
		// Each item runs from start to its closing "</li". start then skips those four characters,
		// which leaves the '>' at the head of the next item. A return of 0 from the scanner ends
		// the loop.
		int end = FindClosingTagIndex(html, 0, "li");
		while (end != 0)
		{
			items.Add(html.Substring(start, end - start));
			start = end + 4;
			end = FindClosingTagIndex(html, start, "li");
		}
		return items;
	}

	/// <summary>
	/// Returns the index of the "&lt;/tag" that brings depth back to zero after at least one
	/// opening tag, or 0 otherwise. The opening check compares three characters, so it matches only
	/// two-letter tags such as "ol" and "li". The loop stops four characters before the end, which
	/// keeps the four-character read in range.
	/// </summary>
	private static int FindClosingTagIndex(string html, int start, string tag)
	{
		bool opened = false;
		int depth = 0;
		int i;
		for (i = start; i < html.Length - 4; i++)
		{
			if (html.Substring(i, 3) == "<" + tag)
			{
				depth++;
				opened = true;
			}
			else if (html.Substring(i, 4) == "</" + tag)
			{
				depth--;
			}
			if (depth == 0 && opened)
			{
				break;
			}
		}
		if (depth != 0 || !opened)
		{
			return 0;
		}
		return i;
	}
}
