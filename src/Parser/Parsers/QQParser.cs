/*
 * Takes v.qq.com/x/ addresses; the leading word boundary keeps hosts such as xv.qq.com from
 * matching.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class QQParser : SiteParser
    {
        public QQParser(AuthenticatorBase authenticator)
            : base(authenticator, "QQ", ParserId.QQ, @"\bv\.qq\.com/x/")
        {
        }
    }
}
