/*
 * Takes xvideos.com/video addresses under the XVideos source and ParserId.XVideo.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class XVideoParser : SiteParser
    {
        public XVideoParser(AuthenticatorBase authenticator)
            : base(authenticator, "XVideos", ParserId.XVideo, @"xvideos\.com/video")
        {
        }
    }
}
