/*
 * Takes vk.com/wall addresses, passing SiteParser the VK parser and true, like the other list
 * parsers here.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class VKWallParser : SiteParser
    {
        public VKWallParser(AuthenticatorBase authenticator, ParserBase vkParser)
            : base(authenticator, "VK", ParserId.VKWall, @"\bvk\.com/wall", vkParser, true)
        {
        }
    }
}
