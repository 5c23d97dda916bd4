namespace BoxFiles
{
    /// <summary>
    /// The user's OAuth token and secret, from the token call or from storage.
    /// </summary>
    public class UserLogin
    {
        public string Token { get; set; }
        public string Secret { get; set; }
    }
}
