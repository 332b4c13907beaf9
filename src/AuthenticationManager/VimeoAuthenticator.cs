namespace AuthenticationManager
{
    /// <summary>
    /// Vimeo sign-in is not rebuilt here: this authenticator is never signed in and only keeps
    /// the site's cookies.
    /// </summary>
    public class VimeoAuthenticator : AuthenticatorBase
    {
    }
}
