/*
 * Receives the access token and rotated refresh token from an OAuth reply.
 */
namespace RUCS2017DatasourceBullhorn
{
    public class TBullAccessTokenResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
    }
}
