namespace PriviLia
{
    //Enum for Custom PIN results
    public enum CustomPinAuthenticationResult
    {
        Authenticated,
        Locked,
        NotAuthenticated
    }
}
