/*
 * Pulls contact records from a remote staffing REST service into flat eight-column phone directory
 * rows. InitializeDatasource must run first. It loads JSON settings, gets an OAuth access token
 * either straight from the settings or by exchanging a refresh token, then calls Login to get the
 * session token, the REST base URL and the popup server URL that every data query uses.
 * AddDatasourceRows is then called again and again; it pages through candidates, then client
 * contacts, then client corporations, 500 records per request, keeping a record offset and a done
 * flag per entity across calls. Refresh tokens persist between runs in the local machine registry,
 * DPAPI-protected and keyed by the integration GUID, and a 401 during paging triggers a token
 * refresh and re-login before one retry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace RUCS2017DatasourceBullhorn
{
    /// <summary>
    /// Overrides the base datasource's initialization, field list and row-fetching hooks. All
    /// paging and token state lives in instance fields, so successive calls on one instance share
    /// and advance the same offsets.
    /// </summary>
    public class TDatasourceBullhorn : BravaLor.Datasource2.TDatasourceBase
    {
        /// <summary>
        /// OAuth access token, set from settings or from a refresh-token exchange; it is only sent
        /// to Login, never on data requests.
        /// </summary>
        private string mAccessToken = "";
        /// <summary>
        /// Session token returned by Login and appended as BhRestToken to every paging request; a
        /// re-login after a 401 replaces it.
        /// </summary>
        private string mRestToken = "";
        /// <summary>
        /// Base URL returned by Login, lowercased; request paths are appended to it directly with
        /// no separator added.
        /// </summary>
        private string mRestUrl = "";

        /// <summary>
        /// Default authorization host, used when the settings leave AuthUrl empty.
        /// </summary>
        private const string cAuthUrl = "https://auth.bullhornstaffing.com";
        /// <summary>
        /// Default login host, used when the settings leave LoginUrl empty.
        /// </summary>
        private const string cLoginUrl = "https://rest.bullhornstaffing.com";

        /// <summary>
        /// Base for the popup links in each row's last column, derived in Login; if the REST URL
        /// lacks the expected prefix it stays empty and the links come out relative.
        /// </summary>
        private string mServerUrl = "";

        //Registrykey
        private const string cRegistryBase = @"SOFTWARE\BravaLor\Datasources\Bullhorn";

        //Members
        private TBullhornDatasourceSettings mSettings;

        //Retriever vars
        private int mCandidatesIndex;
        /// <summary>
        /// Each entity keeps an offset counting records received (not rows produced) and a done
        /// flag set once a page returns fewer than 500 records; both persist across
        /// AddDatasourceRows calls so each call resumes where the last one stopped.
        /// </summary>
        private bool mCandidatesDone;
        private int mClientCorporationsIndex;
        private bool mClientCorporationsDone;
        private int mClientContactsIndex;
        private bool mClientContactsDone;

        /// <summary>
        /// Fills aList until it holds at least aRequestSize rows, draining candidates first, then
        /// client contacts, then client corporations; a later entity is queried only once the
        /// earlier ones are done. Pages are added whole, so the list can overshoot: with
        /// aRequestSize 100, one full page of 500 candidates with up to four numbers each can add
        /// up to 2000 rows. Returns true while rows remain to fetch, and false when every entity is
        /// done or a query fails, with Failed set in the failure case.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // The loop ends either because enough rows are buffered or because this entity is
                // exhausted; in the first case the later loops are skipped too, since aList.Count
                // is already at the limit.
                while (aList.Count < aRequestSize && !mCandidatesDone)
                {
                    AddDatasourceRowsCandidates(aList);
                    // Progress counts records received over all three entities, not rows added,
                    // against the caller's aTotal.
                    FireProgressInfoEvent(BravaLor.Datasource2.TDatasourceStatusEnum.Querying, mCandidatesIndex + mClientCorporationsIndex + mClientContactsIndex, aTotal);
                    if (mCandidatesDone)
                        FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, @"Bullhorn candidates query finished with " + mCandidatesIndex + " items");
                }
            }
            catch (Exception e)
            {
                // Any exception, including a WebException rethrown after the retries, ends this
                // call with Failed set; rows this call already added to aList stay in it.
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Error, "Error querying Candidates: " + e.Message);
                Failed = true;
                return false;
            }
            try
            {
                while (aList.Count < aRequestSize && !mClientContactsDone)
                {
                    AddDatasourceRowsClientContacts(aList);
                    FireProgressInfoEvent(BravaLor.Datasource2.TDatasourceStatusEnum.Querying, mCandidatesIndex + mClientCorporationsIndex + mClientContactsIndex, aTotal);
                    if (mClientContactsDone)
                        FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, @"Bullhorn clientcontacts query finished with " + mClientContactsIndex + " items");
                }
            }
            catch (Exception e)
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Error, "Error querying ClientContacts: " + e.Message);
                Failed = true;
                return false;
            }
            try
            {
                while (aList.Count < aRequestSize && !mClientCorporationsDone)
                {
                    AddDatasourceRowsClientCorporations(aList);
                    FireProgressInfoEvent(BravaLor.Datasource2.TDatasourceStatusEnum.Querying, mCandidatesIndex + mClientCorporationsIndex + mClientContactsIndex, aTotal);
                    if (mClientCorporationsDone)
                        FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, @"Bullhorn clientcorporations query finished with " + mClientCorporationsIndex + " items");
                }
            }
            catch (Exception e)
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Error, "Error querying ClientCorporations: " + e.Message);
                Failed = true;
                return false;
            }
            // aIndex reports records received so far, summed over the entities; rows can outnumber
            // it because a record yields one row per distinct phone number.
            aIndex = mCandidatesIndex + mClientContactsIndex + mClientCorporationsIndex;
            // Once candidates and contacts are done, the result depends on corporations alone;
            // before that the method returns true, even if this call stopped only because the list
            // was full.
            if (mCandidatesDone && mClientContactsDone)
                return !mClientCorporationsDone;
            return true;
        }
        /// <summary>
        /// Fetches one page of up to 500 candidates starting at mCandidatesIndex + 1 and appends
        /// one row per distinct non-empty phone number. The first call asks for start=1; after a
        /// full page of 500, the next call asks for start=501. A page shorter than 500 marks
        /// candidates done, so when the total is an exact multiple of 500, one extra request
        /// returns an empty page to set the flag.
        /// </summary>
        protected void AddDatasourceRowsCandidates(List<string[]> aList, int aUnAuthCounter = 0)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(mRestUrl + "departmentCandidates?fields=id,name,address,email,phone,phone2,phone3,mobile&start=" + (mCandidatesIndex + 1) + "&count=500&BhRestToken=" + mRestToken);
            webrequest.Accept = "application/json";
            webrequest.ContentType = "application/json";
            webrequest.Method = "GET";
            // A 60-second timeout surfaces as a WebException with a non-protocol status, which the
            // handler below rethrows.
            webrequest.Timeout = 60000;
            try
            {
                using (StreamReader reader = new StreamReader(webrequest.GetResponse().GetResponseStream()))
                {
                    var response = reader.ReadToEnd();
                    var items = JObject.Parse(response);
                    var data = (JArray)items["data"];
                    var count = data.Count;
                    // A short page, including an empty one, marks the entity finished.
                    mCandidatesDone = (count < 500);
                    foreach (JObject jObject in data)
                    {
                        // The set drops numbers repeated across the four phone fields, so a
                        // candidate whose phone and mobile are both "555" yields one row; missing
                        // fields add null, which the empty check below skips.
                        HashSet<string> numbers = new HashSet<string>();
                        numbers.Add((string)jObject["phone"]);
                        numbers.Add((string)jObject["phone2"]);
                        numbers.Add((string)jObject["phone3"]);
                        numbers.Add((string)jObject["mobile"]);

                        var id = ((int)jObject["id"]);
                        var name = ((string)jObject["name"]);
                        var email = ((string)jObject["email"]);
                        // Casting a missing line gives null and concatenation turns null into
                        // empty text, so a record with neither address line produces " ", which
                        // the per-cell Trim below turns into an empty cell.
                        string address = ((string)jObject["address"]["address1"]) + " " + ((string)jObject["address"]["address2"]);
                        address.Trim();
                        var city = ((string)jObject["address"]["city"]);
                        var country = ((string)jObject["address"]["countryName"]);

                        // Popup link to this record's page on the server derived in Login.
                        var url = mServerUrl + "OpenWindow.cfm?Entity=Candidate&id=" + id;

                        foreach (var number in numbers)
                        {
                            if (!string.IsNullOrEmpty(number))
                            {
                                // Columns follow the order of CreateDatasourceFields: phone, name,
                                // organization (always empty for candidates), email, address,
                                // city, country, popup URL.
                                var row = new List<string>();
                                row.Add(number);
                                row.Add(name ?? "");
                                row.Add("");
                                row.Add(email ?? "");
                                row.Add(address ?? "");
                                row.Add(city ?? "");
                                row.Add(country ?? "");
                                row.Add(url ?? "");
                                // The ?? fallbacks above make every cell non-null, so trimming
                                // each cell cannot fail.
                                aList.Add(row.Select(d => d.Trim()).ToArray());
                            }
                        }
                    }
                    // The offset advances by records, not rows, and only after the whole page has
                    // been turned into rows.
                    mCandidatesIndex += count;
                }
            }
            catch (WebException aError)
            {
                // Only HTTP error responses are examined; timeouts and connection failures are
                // rethrown straight to AddDatasourceRows.
                if (aError.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = aError.Response as HttpWebResponse;
                    if (response != null)
                    {
                        switch (response.StatusCode)
                        {
                            // On the first 401, the registry's refresh token is exchanged for a
                            // new access token (the empty argument makes
                            // GetAccessTokenFromRefreshToken use the stored value), Login replaces
                            // the session token and REST URL, and the same page is requested
                            // again, since the offset has not moved. The counter passed as 1 makes
                            // a second 401 rethrow instead of looping.
                            case HttpStatusCode.Unauthorized:
                                if (aUnAuthCounter == 0)
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, @"Unauthorized querying Candidates. Reauthorizing and continuing.");
                                    GetAccessTokenFromRefreshToken("");
                                    Login();
                                    AddDatasourceRowsCandidates(aList, 1);
                                }
                                else
                                {
                                    throw;
                                }
                                break;
                            // Every other status, including 500, is rethrown without a retry for
                            // candidates, unlike the two other entities.
                            default:
                                throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Uses the same paging scheme as the candidates query and fills the organization column
        /// with the client corporation's name. Errors are logged with the server's response body.
        /// One retry counter covers two cases: a 401 re-authorizes and retries, and a 500 waits 60
        /// seconds and retries. Both pass 1, so any error on the retried call is rethrown, for
        /// example a 500 right after a 401 retry.
        /// </summary>
        protected void AddDatasourceRowsClientContacts(List<string[]> aList, int aRetries = 0)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(mRestUrl + "departmentClientContacts?fields=id,name,address,email,phone,phone2,phone3,mobile,clientCorporation&start=" + (mClientContactsIndex + 1) + "&count=500&BhRestToken=" + mRestToken);
            webrequest.Accept = "application/json";
            webrequest.ContentType = "application/json";
            webrequest.Method = "GET";
            webrequest.Timeout = 60000;
            try
            {
                using (StreamReader reader = new StreamReader(webrequest.GetResponse().GetResponseStream()))
                {
                    var response = reader.ReadToEnd();
                    var items = JObject.Parse(response);
                    var data = (JArray)items["data"];
                    var count = data.Count;
                    mClientContactsDone = (count < 500);
                    foreach (JObject jObject in data)
                    {
                        HashSet<string> numbers = new HashSet<string>();
                        numbers.Add((string)jObject["phone"]);
                        numbers.Add((string)jObject["phone2"]);
                        numbers.Add((string)jObject["phone3"]);
                        numbers.Add((string)jObject["mobile"]);
                        var id = ((int)jObject["id"]);
                        var name = ((string)jObject["name"]);
                        // Reads the name from the nested clientCorporation object, which the
                        // fields list above requests.
                        var organization = ((string)jObject["clientCorporation"]["name"]);
                        var email = ((string)jObject["email"]);
                        string address = ((string)jObject["address"]["address1"]) + " " + ((string)jObject["address"]["address2"]);
                        address.Trim();
                        var city = ((string)jObject["address"]["city"]);
                        var country = ((string)jObject["address"]["countryName"]);

                        var url = mServerUrl + "OpenWindow.cfm?Entity=ClientContact&id=" + id;
                        foreach (var number in numbers)
                        {
                            if (!string.IsNullOrEmpty(number))
                            {
                                var row = new List<string>();
                                row.Add(number);
                                row.Add(name ?? "");
                                row.Add(organization ?? "");
                                row.Add(email ?? "");
                                row.Add(address ?? "");
                                row.Add(city ?? "");
                                row.Add(country ?? "");
                                row.Add(url ?? "");
                                aList.Add(row.Select(d => d.Trim()).ToArray());
                            }
                        }
                    }
                    mClientContactsIndex += count;
                }
            }
            catch (WebException aError)
            {
                if (aError.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = aError.Response as HttpWebResponse;
                    if (response != null)
                    {
                        // The error body is read once here and reused in each log message below,
                        // prefixed with ": " so it can be appended directly.
                        string s = "";
                        using (StreamReader r = new StreamReader(response.GetResponseStream()))
                        {
                            s = ": " + r.ReadToEnd();
                        }
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                if (aRetries == 0)
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Debug, @"Unauthorized querying ClientContacts. Reauthorizing and continuing.");
                                    GetAccessTokenFromRefreshToken("");
                                    Login();
                                    AddDatasourceRowsClientContacts(aList, 1);
                                }
                                else
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientContacts() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                    throw;
                                }
                                break;
                            // A 500 is treated as possibly temporary: this thread blocks for 60
                            // seconds, then the same page is requested again.
                            case HttpStatusCode.InternalServerError:
                                if (aRetries == 0)
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientContacts() raised webexception [" + response.StatusCode + ":" + aError.Message + "]" + s + ". InternalServerError could mean a temporary server- or connectionside issue. Retrying in 1 minute");
                                    System.Threading.Thread.Sleep(60000);
                                    AddDatasourceRowsClientContacts(aList, 1);
                                }
                                else
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientContacts() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                    throw;
                                }
                                break;
                            default:
                                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientContacts() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                throw;
                        }
                    }
                    else
                    {
                        FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientContacts() raised webexception: " + aError.Message);
                        throw;
                    }
                }
                else
                {
                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientContacts() raised webexception: " + aError.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// Fetches corporations in the same 500-record pages but requests a single phone field, so
        /// each corporation yields at most one row. The corporation name goes into the organization
        /// column, while the name, email, city and country columns stay empty. Error handling
        /// matches the client contacts query.
        /// </summary>
        protected void AddDatasourceRowsClientCorporations(List<string[]> aList, int aRetries = 0)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(mRestUrl + "departmentClientCorporations?fields=id,name,address,phone&start=" + (mClientCorporationsIndex + 1) + "&count=500&BhRestToken=" + mRestToken);
            webrequest.Accept = "application/json";
            webrequest.ContentType = "application/json";
            webrequest.Method = "GET";
            webrequest.Timeout = 60000;
            try
            {
                using (StreamReader reader = new StreamReader(webrequest.GetResponse().GetResponseStream()))
                {
                    var response = reader.ReadToEnd();
                    var items = JObject.Parse(response);
                    var data = (JArray)items["data"];
                    var count = data.Count;
                    mClientCorporationsDone = (count < 500);
                    foreach (JObject jObject in data)
                    {
                        var phone = ((string)jObject["phone"]);
                        var id = ((int)jObject["id"]);
                        var name = ((string)jObject["name"]);
                        string address = ((string)jObject["address"]["address1"]) + " " + ((string)jObject["address"]["address2"]);
                        address.Trim();

                        var url = mServerUrl + "OpenWindow.cfm?Entity=ClientCorporation&id=" + id;
                        // Corporations without a phone still count toward the offset but produce
                        // no row.
                        if (!string.IsNullOrEmpty(phone))
                        {
                            var row = new List<string>();
                            row.Add(phone ?? "");
                            row.Add("");
                            row.Add(name ?? "");
                            row.Add("");
                            row.Add(address ?? "");
                            row.Add("");
                            row.Add("");
                            row.Add(url ?? "");
                            aList.Add(row.Select(d => d.Trim()).ToArray());
                        }
                    }
                    mClientCorporationsIndex += count;
                }
            }
            catch (WebException aError)
            {
                if (aError.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = aError.Response as HttpWebResponse;
                    if (response != null)
                    {
                        string s = "";
                        using (StreamReader r = new StreamReader(response.GetResponseStream()))
                        {
                            s = ": " + r.ReadToEnd();
                        }
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                if (aRetries == 0)
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Debug, @"Unauthorized querying ClientCorporations. Reauthorizing and continuing.");
                                    GetAccessTokenFromRefreshToken("");
                                    Login();
                                    AddDatasourceRowsClientCorporations(aList, 1);
                                }
                                else
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientCorporations() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                    throw;
                                }
                                break;
                            case HttpStatusCode.InternalServerError:
                                if (aRetries == 0)
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientCorporations() raised webexception [" + response.StatusCode + ":" + aError.Message + "]" + s + ". InternalServerError could mean a temporary server- or connectionside issue. Retrying in 1 minute");
                                    System.Threading.Thread.Sleep(60000);
                                    AddDatasourceRowsClientCorporations(aList, 1);
                                }
                                else
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientCorporations() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                    throw;
                                }
                                break;
                            default:
                                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientCorporations() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                throw;
                        }
                    }
                    else
                    {
                        FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientCorporations() raised webexception: " + aError.Message);
                        throw;
                    }
                }
                else
                {
                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn ClientCorporations() raised webexception: " + aError.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// Declares the eight output columns. Their order is the column order of every row built by
        /// the three paging methods, so adding or moving a field means changing all three row
        /// builders to match.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new BravaLor.Datasource2.TDatasourceField { Identifier = "Phone", FieldLabel = "Phone", FieldType = BravaLor.Datasource2.TDatasourceFieldTypeEnum.Phone, Disabled = false });
            AddDatasourceField(new BravaLor.Datasource2.TDatasourceField { Identifier = "Name", FieldLabel = "Name", FieldType = BravaLor.Datasource2.TDatasourceFieldTypeEnum.Text, Disabled = false });
            AddDatasourceField(new BravaLor.Datasource2.TDatasourceField { Identifier = "Organization", FieldLabel = "Organization", FieldType = BravaLor.Datasource2.TDatasourceFieldTypeEnum.Organization, Disabled = false });
            AddDatasourceField(new BravaLor.Datasource2.TDatasourceField { Identifier = "Email", FieldLabel = "Email", FieldType = BravaLor.Datasource2.TDatasourceFieldTypeEnum.Email, Disabled = false });
            AddDatasourceField(new BravaLor.Datasource2.TDatasourceField { Identifier = "Address", FieldLabel = "Address", FieldType = BravaLor.Datasource2.TDatasourceFieldTypeEnum.Address, Disabled = false });
            AddDatasourceField(new BravaLor.Datasource2.TDatasourceField { Identifier = "City", FieldLabel = "City", FieldType = BravaLor.Datasource2.TDatasourceFieldTypeEnum.City, Disabled = false });
            AddDatasourceField(new BravaLor.Datasource2.TDatasourceField { Identifier = "Country", FieldLabel = "Country", FieldType = BravaLor.Datasource2.TDatasourceFieldTypeEnum.Country, Disabled = false });
            AddDatasourceField(new BravaLor.Datasource2.TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = BravaLor.Datasource2.TDatasourceFieldTypeEnum.URI, Disabled = false });
        }
        /// <summary>
        /// Exchanges a refresh token for an access token and stores the refresh token the server
        /// returns. Token choice: if the registry holds none, aRefreshToken is used and must be
        /// non-empty; if the registry holds one, it is sent unless aRefreshToken is non-empty and
        /// differs from the initial token recorded earlier. A settings token that was already
        /// exchanged therefore yields to the stored one, while a newly configured token replaces
        /// it.
        /// </summary>
        protected void GetAccessTokenFromRefreshToken(string aRefreshToken, int aRetries = 0)
        {
            string storedRefresh = RegistryReadRefreshToken();
            string initialRefresh = RegistryReadInitialRefreshToken();
            if (string.IsNullOrEmpty(storedRefresh))
            {
                if (!string.IsNullOrEmpty(aRefreshToken))
                {
                    storedRefresh = aRefreshToken;
                }
                else
                {
                    // Nothing stored and nothing supplied leaves no token to exchange; the paging
                    // methods pass an empty argument, so they reach this when the registry read
                    // returns null.
                    throw new ArgumentNullException("RefreshToken");
                }
            }
            else
            {
                // Example: settings supply A, and the first run records A as initial and the
                // server's B as current. The next run passes A again; A equals the initial token,
                // so B is sent. If the settings later supply C, C differs from A and is sent
                // instead.
                if (!string.IsNullOrEmpty(aRefreshToken) && initialRefresh != aRefreshToken)
                {
                    storedRefresh = aRefreshToken;
                }
            }

            // The refresh token and client credentials go in the query string of a POST; a
            // non-empty AuthUrl in the settings replaces the default host.
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create((string.IsNullOrEmpty(mSettings.AuthUrl) ? cAuthUrl : mSettings.AuthUrl) + @"/oauth/token?grant_type=refresh_token&refresh_token=" + storedRefresh + "&client_id=YOUR_CLIENT_ID&client_secret=YOUR_CLIENT_SECRET");
            webrequest.Accept = "application/json";
            webrequest.ContentType = "application/json";
            webrequest.Method = "POST";
            webrequest.Timeout = 60000;
            try
            {
                using (StreamReader reader = new StreamReader(webrequest.GetResponse().GetResponseStream()))
                {
                    TBullAccessTokenResponse resp = JsonConvert.DeserializeObject<TBullAccessTokenResponse>(reader.ReadToEnd());
                    // A null result leaves mAccessToken unchanged and writes nothing;
                    // InitializeDatasource then checks for an empty token.
                    if (resp != null)
                    {
                        mAccessToken = resp.access_token;
                        // The returned refresh token replaces the stored one; the write swallows
                        // its own errors, so a failed write shows only in the log.
                        RegistryWriteRefreshToken(resp.refresh_token);
                        // Only a token the caller supplied is recorded as initial, so
                        // re-authorization with an empty argument leaves that record alone.
                        if (!string.IsNullOrEmpty(aRefreshToken))
                            RegistryWriteInitialRefreshToken(aRefreshToken);
                    }
                }
            }
            catch (WebException aError)
            {
                if (aError.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = aError.Response as HttpWebResponse;
                    if (response != null)
                    {
                        string s = "";
                        using (StreamReader r = new StreamReader(response.GetResponseStream()))
                        {
                            s = ": " + r.ReadToEnd();
                        }
                        switch (response.StatusCode)
                        {
                            // Only a 500 is retried, once, after blocking 60 seconds; the retry
                            // repeats the token choice with the same argument.
                            case HttpStatusCode.InternalServerError:
                                if (aRetries == 0)
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn GetAccessTokenFromRefreshToken() raised webexception [" + response.StatusCode + ":" + aError.Message + "]" + s + ". InternalServerError could mean a temporary server- or connectionside issue. Retrying in 1 minute");
                                    System.Threading.Thread.Sleep(60000);
                                    GetAccessTokenFromRefreshToken(aRefreshToken, 1);
                                }
                                else
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn GetAccessTokenFromRefreshToken() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                    throw;
                                }
                                break;
                            default:
                                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn GetAccessTokenFromRefreshToken() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                throw;
                        }
                    }
                    else
                    {
                        FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn GetAccessTokenFromRefreshToken() raised webexception: " + aError.Message);
                        throw;
                    }
                }
                else
                {
                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn GetAccessTokenFromRefreshToken() raised webexception: " + aError.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// Prepares the session before any paging. Settings are loaded first because both the token
        /// exchange and Login read their override URLs from them. A non-empty AccessToken in the
        /// settings is used directly and skips the registry; otherwise the settings' refresh token
        /// is exchanged. Initialization stops with an exception on missing settings, no access
        /// token, no session token or no REST URL.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            //Load settings
            mSettings = JsonConvert.DeserializeObject<TBullhornDatasourceSettings>(aJsonDatasourceSettings);
            // JSON whose content is the literal null deserializes to null settings.
            if (mSettings == null)
                throw new ArgumentException("Invalid Bullhorn settings.");

            if (!string.IsNullOrEmpty(mSettings.AccessToken))
            {
                mAccessToken = mSettings.AccessToken;
            }
            else
            {
                GetAccessTokenFromRefreshToken(mSettings.RefreshToken);
            }

            if (string.IsNullOrEmpty(mAccessToken))
            {
                throw new Exception("Unable to retrieve access token");
            }

            // Login needs mAccessToken set; it fills mRestToken, mRestUrl and mServerUrl, and the
            // first two are checked next.
            Login();

            if (string.IsNullOrEmpty(mRestToken))
            {
                throw new Exception("Unable to retrieve resttoken");
            }

            if (string.IsNullOrEmpty(mRestUrl))
            {
                throw new Exception("Unable to retrieve resturl");
            }
        }
        /// <summary>
        /// Trades the access token for a session: the response's BhRestToken becomes mRestToken,
        /// and its restUrl, lowercased, becomes mRestUrl. An empty response body leaves both
        /// unchanged. A 500 is retried once after 60 seconds; other HTTP errors are logged with the
        /// response body and rethrown.
        /// </summary>
        protected void Login(int aRetries = 0)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create((string.IsNullOrEmpty(mSettings.LoginUrl) ? cLoginUrl : mSettings.LoginUrl) + @"/rest-services/login?version=2.0&access_token=" + mAccessToken);
            webrequest.Accept = "application/json";
            webrequest.ContentType = "application/json";
            webrequest.Method = "POST";
            webrequest.Timeout = 60000;
            try
            {
                using (StreamReader reader = new StreamReader(webrequest.GetResponse().GetResponseStream()))
                {
                    var response = reader.ReadToEnd();
                    if (response != "")
                    {
                        var loginInfo = JToken.Parse(response);
                        if (loginInfo != null)
                        {
                            var loginResp = loginInfo.ToObject<TBullLoginResponse>();
                            mRestToken = loginResp.BhRestToken;
                            // Lowercasing makes the prefix test below case-insensitive; the same
                            // lowercased value is the base of every data request.
                            mRestUrl = loginResp.restUrl.ToLower();

                            // The popup server number is the run of digits right after the rest
                            // host prefix. Example: if the remaining text begins with "22.",
                            // server is "22" and the popup base uses the cls22 host; if it begins
                            // with a non-digit, server is empty.
                            if (mRestUrl.StartsWith("https://rest"))
                            {
                                string server = "";
                                string url = mRestUrl.Replace("https://rest", "");
                                for (int i = 0; i < url.Length; i++)
                                {
                                    if (char.IsDigit(url[i]))
                                    {
                                        server += url[i];
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                mServerUrl = @"https://cls" + server + ".bullhornstaffing.com/BullhornSTAFFING/";
                            }
                        }
                    }
                }
            }
            catch (WebException aError)
            {
                if (aError.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = aError.Response as HttpWebResponse;
                    if (response != null)
                    {
                        string s = "";
                        using (StreamReader r = new StreamReader(response.GetResponseStream()))
                        {
                            s = ": " + r.ReadToEnd();
                        }
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.InternalServerError:
                                if (aRetries == 0)
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn Login() raised webexception [" + response.StatusCode + ":" + aError.Message + "]" + s + ". InternalServerError could mean a temporary server- or connectionside issue. Retrying in 1 minute");
                                    System.Threading.Thread.Sleep(60000);
                                    Login(1);
                                }
                                else
                                {
                                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn Login() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                    throw;
                                }
                                break;
                            default:
                                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn Login() raised webexception[ " + response.StatusCode + ":" + aError.Message + "]" + s + ".");
                                throw;
                        }
                    }
                    else
                    {
                        FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn Login() raised webexception: " + aError.Message);
                        throw;
                    }
                }
                else
                {
                    FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Info, "Bullhorn Login() raised webexception: " + aError.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// Reads the refresh token recorded as initially supplied, stored under the integration
        /// GUID plus a suffix. It reverses the write path: base64 text, then DPAPI unprotect with
        /// machine scope and the shared entropy, then UTF-16 decoding. Any failure is logged at
        /// trace level and returns null, including a value not written yet, where GetValue returns
        /// null and ToString throws.
        /// </summary>
        protected string RegistryReadInitialRefreshToken()
        {
            try
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Trace, "Reading bullhorn refreshtoken");
                // CreateSubKey opens the key with write access, creating it if absent, even though
                // this path only reads.
                string b64Data = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cRegistryBase).GetValue(IntegrationGuid + " InitialRefreshToken").ToString();
                byte[] encData = Convert.FromBase64String(b64Data);
                byte[] data = ProtectedData.Unprotect(encData, cRegistryExtraPass, DataProtectionScope.LocalMachine);
                return System.Text.Encoding.Unicode.GetString(data);
            }
            catch (Exception aError)
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Trace, "Unable to read bullhorn initialrefreshtoken. Error: " + aError.Message);
                return null;
            }
        }
        /// <summary>
        /// Reads the current refresh token, stored under the bare integration GUID, with the same
        /// decoding and the same null-on-any-failure rule; callers treat null as nothing stored.
        /// </summary>
        protected string RegistryReadRefreshToken()
        {
            try
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Trace, "Reading bullhorn refreshtoken");
                string b64Data = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cRegistryBase).GetValue(IntegrationGuid).ToString();
                byte[] encData = Convert.FromBase64String(b64Data);
                byte[] data = ProtectedData.Unprotect(encData, cRegistryExtraPass, DataProtectionScope.LocalMachine);
                return System.Text.Encoding.Unicode.GetString(data);
            }
            catch (Exception aError)
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Trace, "Unable to read bullhorn refreshtoken. Error: " + aError.Message);
                return null;
            }
        }
        /// <summary>
        /// Encodes the token as UTF-16, protects it with DPAPI at machine scope and the shared
        /// entropy, and stores the base64 text. Errors are logged and not rethrown, so callers
        /// carry on as if the write succeeded.
        /// </summary>
        protected void RegistryWriteInitialRefreshToken(string aRefreshToken)
        {
            try
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Trace, "Writing bullhorn refreshtoken");
                byte[] data = System.Text.Encoding.Unicode.GetBytes(aRefreshToken);
                // Machine scope ties the protected bytes to this computer; they can be unprotected
                // only there.
                byte[] encData = ProtectedData.Protect(data, cRegistryExtraPass, DataProtectionScope.LocalMachine);
                string b64Data = Convert.ToBase64String(encData);
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cRegistryBase).SetValue(IntegrationGuid + " InitialRefreshToken", b64Data);
            }
            catch (Exception aError)
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Error, "Unable to write bullhorn refreshtoken. Error: " + aError.Message);
            }
        }
        /// <summary>
        /// Same encoding as the initial-token write, but stored under the bare GUID, where it sets
        /// the token the next exchange will send. A null token makes GetBytes throw, which is
        /// caught and logged, leaving the old value in place.
        /// </summary>
        protected void RegistryWriteRefreshToken(string aRefreshToken)
        {
            try
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Trace, "Writing bullhorn refreshtoken");
                byte[] data = System.Text.Encoding.Unicode.GetBytes(aRefreshToken);
                byte[] encData = ProtectedData.Protect(data, cRegistryExtraPass, DataProtectionScope.LocalMachine);
                string b64Data = Convert.ToBase64String(encData);
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cRegistryBase).SetValue(IntegrationGuid, b64Data);
            }
            catch (Exception aError)
            {
                FireLogEvent(BravaLor.Datasource2.TDatasourceLogLevelEnum.Error, "Unable to write bullhorn refreshtoken. Error: " + aError.Message);
            }
        }

        /// <summary>
        /// Extra entropy passed to every Protect and Unprotect call in this class. A read succeeds
        /// only with the same bytes used when the value was written, so changing this array makes
        /// stored tokens unreadable and the reads return null.
        /// </summary>
        private static byte[] cRegistryExtraPass = { 0, 0, 0, 0, 0, 0, 0, 0 };
    }
}
