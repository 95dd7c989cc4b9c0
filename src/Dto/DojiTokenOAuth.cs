namespace wsCaixa.Dto
{
    /// <summary>
    /// Doji OAuth token reply, read with snake case names (access_token, refresh_token,
    /// expires_in). ExpiresIn is 0 when the reply has none.
    /// </summary>
    public class DojiTokenOAuth
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
    }
}
