namespace AuthenticationManager
{
    /// <summary>
    /// Signs in nowhere; it only keeps a site's cookies for its later requests.
    /// </summary>
    public class CookieAdder : AuthenticatorBase
    {
    }
}
