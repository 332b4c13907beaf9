/*
 * Keeps one ordered list of site parsers and picks a parser for a URL by walking that list. The
 * constructor wires parsers that share instances, such as the YouTube parser, the authenticators
 * and the SoundCloud and VK parsers. It includes or leaves out some parsers depending on the
 * OnlineMode argument and on the static ParserBase.Online flag. GetParserForUrl normalizes the URL
 * with FixUrl and returns the first parser in list order whose playlist flag and support check
 * both match, so list order is priority order. Getters hand out the parsers kept in fields for
 * direct use.
 */
using AuthenticationManager;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeParser;
using Parser.Parsers.YouTubeSearch;
using Parser.Tasks;
using System;
using System.Collections.Generic;

namespace Parser
{
	public class ParserManager
	{
		/// <summary>
		/// Order matters: lookup returns the first match, so more specific parsers come before
		/// general ones and defaultParser is added last.
		/// </summary>
		private List<ParserBase> parsers;

		private HistoryParser historyParser;

		private ConversionParser conversionParser;

		private DownloadByNameParser downloadByNameParser;

		private YouTubeSearchResultParser youTubeSearchResultParser;

		private YouTubeParser youTubeParser;

		private InstagramParser instagramParser;

		private InstagramAudioParser instagramAudioParser;

		private InstagramUserParser instagramUserParser;

		private InstagramStoryParser instagramStoryParser;

		public ParserManager(AuthenticatorBase youtubeAuthenticator, AuthenticatorBase facebookAuthenticator, AuthenticatorBase instagramAuthenticator, AuthenticatorBase niconicoAuthenticator, AuthenticatorBase vkAuthenticator, AuthenticatorBase tiktokAuthenticator, AuthenticatorBase ixiguaAuthenticator, bool OnlineMode = false)
		{
			// Makes TagLib save ID3v2 tags as version 2.3 even for files that carried another
			// version.
			TagLib.Id3v2.Tag.DefaultVersion = 3;
			TagLib.Id3v2.Tag.ForceDefaultVersion = true;
			this.historyParser = new HistoryParser();
			this.conversionParser = new ConversionParser();
			VineParser vineParser = new VineParser(null);
			TwitterWimgParser twitterWimgParser = new TwitterWimgParser(null);
			this.youTubeParser = new YouTubeParser(youtubeAuthenticator);
			TwitterParser twitterParser = new TwitterParser(twitterWimgParser, this, new CookieAdder());
			VimeoParser vimeoParser = new VimeoParser(new VimeoAuthenticator());
			TumblrParser tumblrParser = new TumblrParser(null);
			this.instagramParser = new InstagramParser(instagramAuthenticator);
			this.instagramAudioParser = new InstagramAudioParser(instagramAuthenticator);
			new XVideoParser(null);
			new FC2Parser(new CookieAdder());
			ZapkolikParser zapkolikParser = new ZapkolikParser(null);
			SoundCloudParser soundCloudParser = new SoundCloudParser(null);
			DefaultParser defaultParser = new DefaultParser(this, zapkolikParser);
			FacebookParser facebookParser = new FacebookParser(facebookAuthenticator);
			YoutubePlaylistParser youtubePlaylistParser = new YoutubePlaylistParser(youtubeAuthenticator, this.youTubeParser);
			this.downloadByNameParser = new DownloadByNameParser(youtubeAuthenticator, this.youTubeParser);
			this.youTubeSearchResultParser = new YouTubeSearchResultParser(youtubeAuthenticator, this.youTubeParser, youtubePlaylistParser);
			this.parsers = new List<ParserBase>();
			this.parsers.Add(youtubePlaylistParser);
			this.parsers.Add(new YouTubeLinkParser(youtubeAuthenticator, this.youTubeParser));
			this.parsers.Add(this.youTubeParser);
			this.parsers.Add(new YouTubeShare(youtubeAuthenticator, this.youTubeParser));
			// OnlineMode is the constructor argument and is distinct from the static
			// ParserBase.Online checked below; each gates different parsers. Here OnlineMode adds
			// FC2OnlineParser, while the plain FC2Parser is added further down only without it.
			if (OnlineMode)
			{
				this.parsers.Add(new FC2OnlineParser());
			}
			this.parsers.Add(new YouTubeUserParser(youtubeAuthenticator));
			this.parsers.Add(new DailyMotionParser(new CookieAdder()));
			this.parsers.Add(new DailyMotionSearchParser(null));
			this.parsers.Add(vimeoParser);
			if (!ParserBase.Online)
			{
				this.parsers.Add(facebookParser);
				this.parsers.Add(new FacebookPagesParser(facebookParser, facebookAuthenticator));
			}
			this.parsers.Add(new LiveLeakParser(null));
			this.parsers.Add(new NiconicoParser(niconicoAuthenticator));
			this.parsers.Add(new FlickrParser(null));
			this.parsers.Add(this.instagramParser);
			this.parsers.Add(this.instagramAudioParser);
			this.instagramUserParser = new InstagramUserParser(instagramAuthenticator, OnlineMode);
			this.parsers.Add(this.instagramUserParser);
			this.instagramStoryParser = new InstagramStoryParser(instagramAuthenticator, OnlineMode);
			this.parsers.Add(this.instagramStoryParser);
			if (!OnlineMode)
			{
				this.parsers.Add(new FC2Parser(new CookieAdder()));
			}
			this.parsers.Add(twitterParser);
			this.parsers.Add(twitterWimgParser);
			if (ParserBase.Online)
			{
				this.parsers.Add(new TwitterRedirectParser(twitterParser, defaultParser, null));
			}
			this.parsers.Add(vineParser);
			this.parsers.Add(new VineUserParser(vineParser, null));
			this.parsers.Add(new VeohParser(null));
			this.parsers.Add(tumblrParser);
			this.parsers.Add(new TumblrAudioParser(null));
			this.parsers.Add(new IzleseneParser(null));
			this.parsers.Add(new IzlevideoParser(null));
			this.parsers.Add(new ZapkolikParser(null));
			this.parsers.Add(new MetacafeParser(null));
			this.parsers.Add(new IxiguaParser(ixiguaAuthenticator));
			this.parsers.Add(new BreakParser(this.youTubeParser, null));
			this.parsers.Add(new VikiParser(null));
			this.parsers.Add(new InstagramPhotoBulk(null));
			this.parsers.Add(new EmbeddedParser(null));
			this.parsers.Add(new VevoParser(this.youTubeParser, null));
			if (!ParserBase.Online)
			{
				this.parsers.Add(new SoundCloudSetParser(null, soundCloudParser));
				this.parsers.Add(soundCloudParser);
				this.parsers.Add(new MixcloudParser(null));
				this.parsers.Add(new MixcloudPlaylistParser(null));
				this.parsers.Add(new MixcloudStreamParser(null));
				this.parsers.Add(new SoundCloudPlaylistParser(null, soundCloudParser));
				this.parsers.Add(new SoundCloudGroupParser(null));
			}
			YouKuParser youKuParser = new YouKuParser(new CookieAdder());
			this.parsers.Add(youKuParser);
			this.parsers.Add(new TudouInsideYouKuParser(youKuParser, null));
			if (!OnlineMode)
			{
				this.parsers.Add(new TudouParser(null));
				this.parsers.Add(new TudouAlbumParser(null));
				this.parsers.Add(new TudouListplayParser(null));
			}
			this.parsers.Add(new RutubeParser(null));
			this.parsers.Add(new RedTubeParser(null));
			this.parsers.Add(new OKParser(null));
			// VKWallParser reuses this parser's Authenticator and the same parser instance.
			VKParser vkparser = new VKParser(vkAuthenticator, this);
			this.parsers.Add(vkparser);
			this.parsers.Add(new VKWallParser(vkparser.Authenticator, vkparser));
			this.parsers.Add(new PeriscopeParser(null));
			this.parsers.Add(new QQParser(null));
			this.parsers.Add(new BilibiliPlaylistParser(null));
			this.parsers.Add(new BilibiliParser(null));
			this.parsers.Add(new TiktokParser(tiktokAuthenticator));
			// The search result parser and defaultParser come last, so they are reached only when
			// no earlier parser claims the URL.
			this.parsers.Add(this.youTubeSearchResultParser);
			this.parsers.Add(defaultParser);
		}

		public static string FixUrl(string url)
		{
			if (url.Contains("|(@@)|"))
			{
				return url;
			}
			if (!url.ToLower().StartsWith("ttp://") && !url.ToLower().StartsWith("ttps://"))
			{
				if (!url.ToLower().StartsWith("tp://") && !url.ToLower().StartsWith("tps://"))
				{
					if (url.ToLower().StartsWith("p://") || url.ToLower().StartsWith("ps://"))
					{
						url = "htt" + url;
					}
				}
				else
				{
					url = "ht" + url;
				}
			}
			else
			{
				url = "h" + url;
			}
			if (url.Contains("http") && !url.Contains("<div") && !url.StartsWith("http") && !url.StartsWith("fpvo("))
			{
				url = url.Substring(url.IndexOf("http"));
				int num = url.IndexOf(" ");
				if (num > -1)
				{
					url = url.Remove(num);
				}
				num = url.IndexOf("\"");
				if (num > -1)
				{
					url = url.Remove(num);
				}
			}
			if (!url.ToLower().StartsWith("http") && !url.StartsWith("fpvo("))
			{
				url = "http://" + url;
			}
			return url;
		}

		/// <summary>
		/// When ParserBase.Online is set, a playlist parser is preferred. An item parser replaces
		/// it only if none or only DefaultParser matched and returnOnlyPlaylistParser is false.
		/// Otherwise item parsers are tried first and playlist parsers second, and
		/// returnOnlyPlaylistParser restricts the search to playlist parsers. searchParser, which
		/// may be null, is the last fallback.
		/// </summary>
		public ParserBase GetParserForUrl(string url, ParserBase searchParser = null, bool returnOnlyPlaylistParser = false)
		{
			url = ParserManager.FixUrl(url);
			ParserBase parserForUrl = null;
			if (ParserBase.Online)
			{
				parserForUrl = this.GetParserForUrl(url, true);
				if ((parserForUrl == null || parserForUrl is DefaultParser) && !returnOnlyPlaylistParser)
				{
					ParserBase itemParser = this.GetParserForUrl(url, false);
					if (itemParser != null)
					{
						parserForUrl = itemParser;
					}
				}
			}
			else
			{
				if (!returnOnlyPlaylistParser)
				{
					parserForUrl = this.GetParserForUrl(url, false);
				}
				if (parserForUrl == null)
				{
					parserForUrl = this.GetParserForUrl(url, true);
				}
			}
			if (parserForUrl == null)
			{
				parserForUrl = searchParser;
			}
			return parserForUrl;
		}

		/// <summary>
		/// Returns the first parser whose IsPlaylist answer equals isPlaylist and which supports
		/// the URL, or null if none does. The URL is normalized again here because this public
		/// overload can be called directly.
		/// </summary>
		public ParserBase GetParserForUrl(string url, bool isPlaylist)
		{
			url = ParserManager.FixUrl(url);
			foreach (ParserBase parserBase in this.parsers)
			{
				if (isPlaylist == parserBase.IsPlaylist(url) && parserBase.IsUrlSupported(url))
				{
					return parserBase;
				}
			}
			return null;
		}

		/// <summary>
		/// The history, conversion and download-by-name parsers are never added to the list, so
		/// they are reached only through these getters.
		/// </summary>
		internal HistoryParser GetHistoryParser()
		{
			return this.historyParser;
		}

		internal ConversionParser GetConversionParser()
		{
			return this.conversionParser;
		}

		internal DownloadByNameParser GetDownloadByNameParser()
		{
			return this.downloadByNameParser;
		}

		public YouTubeSearchResultParser GetYouTubeSearchResultParser()
		{
			return this.youTubeSearchResultParser;
		}

		public YouTubeParser GetYouTubeParser()
		{
			return this.youTubeParser;
		}

		public InstagramParser GetInstagramParser()
		{
			return this.instagramParser;
		}

		public InstagramAudioParser GetInstagramAudioParser()
		{
			return this.instagramAudioParser;
		}

		public InstagramUserParser GetInstagramUserParser()
		{
			return this.instagramUserParser;
		}

		public InstagramStoryParser GetInstagramStoryParser()
		{
			return this.instagramStoryParser;
		}
	}
}
