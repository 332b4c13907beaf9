/*
 * Takes ok.ru/video/ addresses; the leading word boundary keeps hosts such as book.ru from
 * matching.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class OKParser : SiteParser
    {
        public OKParser(AuthenticatorBase authenticator)
            : base(authenticator, "OK", ParserId.OK, @"\bok\.ru/video/")
        {
        }
    }
}
