/*
 * Takes video.fc2.com/content/ addresses with the given authenticator, under ParserId.FC2 and the
 * FC2 source.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class FC2Parser : SiteParser
    {
        public FC2Parser(AuthenticatorBase authenticator)
            : base(authenticator, "FC2", ParserId.FC2, @"video\.fc2\.com/content/")
        {
        }
    }
}
