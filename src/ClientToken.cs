namespace BelbeRix {
    /// <summary>
    /// The OAuth 2 tokens of a client: the access token sent with each call, and the refresh token
    /// that gets a new access token.
    /// </summary>
    public class ClientToken {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
