namespace MqCenCore
{
    public class SecurityToken
    {
        /// <summary>The answer of an OAuth2 token endpoint, read from its JSON.</summary>
        public class TokenResponse
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
        }
    }
}
