/*
 * Receives the session token and REST base URL from a login reply.
 */
namespace RUCS2017DatasourceBullhorn
{
    public class TBullLoginResponse
    {
        public string BhRestToken { get; set; }
        public string restUrl { get; set; }
    }
}
