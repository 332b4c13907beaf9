namespace AuthenticationManager
{
    /// <summary>
    /// Why a parse result needs sign-in. None is the zero value and the default of the result
    /// constructors.
    /// </summary>
    public enum AuthenticationNeededReason
    {
        None = 0,
        NONE = None,
        PRIVATE_SOUNDCLOUD
    }
}
