/*
 * Settings JSON of the datasource: starting tokens, plus the base URLs of the OAuth and login
 * servers.
 */
namespace RUCS2017DatasourceBullhorn
{
    public class TBullhornDatasourceSettings
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string AuthUrl { get; set; }
        public string LoginUrl { get; set; }
    }
}
