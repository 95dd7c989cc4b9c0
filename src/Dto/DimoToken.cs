namespace wsCaixa.Dto
{
    /// <summary>
    /// Dimo token request; the property names are the JSON keys sent.
    /// </summary>
    public class DimoTokenRequest
    {
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public string grant_type { get; set; }
        public string refresh_token { get; set; }
    }

    /// <summary>
    /// Dimo token reply; expires_in is in seconds.
    /// </summary>
    public class DimoTokenResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public int expires_in { get; set; }
    }
}
