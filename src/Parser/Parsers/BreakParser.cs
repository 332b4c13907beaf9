/*
 * Takes break.com/video/ addresses under the Break source, passing SiteParser the given YouTube
 * parser together with false.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class BreakParser : SiteParser
    {
        public BreakParser(ParserBase youTubeParser, AuthenticatorBase authenticator)
            : base(authenticator, "Break", ParserId.Break, @"break\.com/video/", youTubeParser, false)
        {
        }
    }
}
