using BullhornServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace RUCS2017DatasourceBullhorn.Tests
{
    // One class: the tests share the plug-in's registry key.
    public class TDatasourceBullhornTests : IDisposable
    {
        private const string cRefreshToken = "test-refresh-token";
        /// <summary>
        /// Single-quoted JSON that Json.NET accepts. Ann's phone3 repeats her phone and her mobile
        /// is null, yet only rows for 111 and 222 are expected, so repeated and null numbers give
        /// no extra row. Quiet Ltd has a null phone and gives no row at all.
        /// </summary>
        private const string cData = @"{
            'candidates': [ { 'id': 1, 'name': 'Ann Smith', 'email': 'ann@example.com', 'phone': '111', 'phone2': '222', 'phone3': '111', 'mobile': null,
                'address': { 'address1': 'Main St 1', 'address2': '', 'city': 'Springfield', 'countryName': 'United States' } } ],
            'clientContacts': [ { 'id': 2, 'name': 'Bob Jones', 'email': 'bob@acme.com', 'phone': '333',
                'address': { 'address1': 'Road 2', 'address2': 'Unit 5', 'city': 'Leeds', 'countryName': 'United Kingdom' }, 'clientCorporation': { 'name': 'Acme' } } ],
            'clientCorporations': [ { 'id': 3, 'name': 'Acme', 'phone': '444', 'address': { 'address1': 'Road 2', 'address2': null } },
                { 'id': 4, 'name': 'Quiet Ltd', 'phone': null, 'address': { 'address1': 'Lane 4' } } ]
        }";
        /// <summary>
        /// Cells follow the field labels: Phone, Name, Organization, Email, Address, City, Country,
        /// PopUpUri. Address joins address1 and address2 with a space ("Road 2" and "Unit 5" give
        /// "Road 2 Unit 5"), while an empty or null address2 adds nothing. A corporation row leaves
        /// Name empty and puts its own name under Organization, and PopUpUri names the entity type
        /// and id.
        /// </summary>
        private static readonly string[] cRows =
        {
            "111\tAnn Smith\t\tann@example.com\tMain St 1\tSpringfield\tUnited States\tOpenWindow.cfm?Entity=Candidate&id=1",
            "222\tAnn Smith\t\tann@example.com\tMain St 1\tSpringfield\tUnited States\tOpenWindow.cfm?Entity=Candidate&id=1",
            "333\tBob Jones\tAcme\tbob@acme.com\tRoad 2 Unit 5\tLeeds\tUnited Kingdom\tOpenWindow.cfm?Entity=ClientContact&id=2",
            "444\t\tAcme\t\tRoad 2\t\t\tOpenWindow.cfm?Entity=ClientCorporation&id=3"
        };

        /// <summary>
        /// Shared by every datasource the test creates, so messages from separate runs can be
        /// checked together.
        /// </summary>
        private readonly List<string> mLog = new List<string>();
        private readonly List<TBullhornServer> mServers = new List<TBullhornServer>();

        public void Dispose()
        {
            // Stopping each listener frees its port and ends the server's accept thread.
            mServers.ForEach(s => s.Stop());
        }

        private TDatasourceBullhorn CreateDatasource(string aIntegrationGuid = null)
        {
            // A fresh GUID keeps a test's stored tokens apart from other tests'; tests that check
            // reuse pass their own GUID to share them.
            var datasource = new TDatasourceBullhorn { IntegrationGuid = aIntegrationGuid ?? Guid.NewGuid().ToString() };
            datasource.LogEvent += (aLevel, aMessage) => mLog.Add(aLevel + ": " + aMessage);
            return datasource;
        }

        private TBullhornServer StartServer(string aJsonData, string aRefreshToken = cRefreshToken)
        {
            // Port 0 lets the system choose a free port, and Port then reports the bound one that
            // Url uses.
            var server = new TBullhornServer(0, aJsonData, aRefreshToken);
            server.Start();
            mServers.Add(server);
            return server;
        }

        private static string Url(TBullhornServer aServer)
        {
            return "http://127.0.0.1:" + aServer.Port;
        }

        private static string Settings(TBullhornServer aServer, string aRefreshToken = cRefreshToken, string aAccessToken = null)
        {
            // The anonymous object serializes with the settings' property names, and a missing
            // access token is written as null.
            return JsonConvert.SerializeObject(new { AccessToken = aAccessToken, RefreshToken = aRefreshToken, AuthUrl = Url(aServer), LoginUrl = Url(aServer) });
        }

        // Asks for batches until the plug-in says no more rows follow.
        private static List<List<string[]>> ReadBatches(TDatasourceBullhorn aDatasource, int aRequestSize)
        {
            var batches = new List<List<string[]>>();
            bool more = true;
            while (more)
            {
                var rows = new List<string[]>();
                more = aDatasource.GetNextRows(aRequestSize, rows);
                // The last call's rows are kept as well, so the final batch can be empty.
                batches.Add(rows);
            }
            return batches;
        }

        private static IEnumerable<string> ReadRows(TDatasourceBullhorn aDatasource)
        {
            // Batch size 100 is larger than every list in cData.
            return ReadBatches(aDatasource, 100).SelectMany(b => b).Select(r => string.Join("\t", r));
        }

        [Fact]
        public void InitializeRejectsSettingsWithoutTokens()
        {
            // The JSON "null" gives no settings object at all, whereas "{}" gives one without
            // tokens, which is rejected as a missing RefreshToken.
            var error = Assert.Throws<ArgumentException>(() => CreateDatasource().Initialize("null", true));
            Assert.Equal("Invalid Bullhorn settings.", error.Message);

            var missing = Assert.Throws<ArgumentNullException>(() => CreateDatasource().Initialize("{}", true));
            Assert.Equal("RefreshToken", missing.ParamName);
        }

        [Fact]
        public void ImportWithRefreshTokenGivesRowsOfEveryList()
        {
            var datasource = CreateDatasource();
            datasource.Initialize(Settings(StartServer(cData)), true);

            // The labels fix the column order that every expected row follows.
            Assert.Equal(new[] { "Phone", "Name", "Organization", "Email", "Address", "City", "Country", "PopUpUri" }, datasource.Fields.Select(f => f.FieldLabel));
            Assert.Equal(cRows, ReadRows(datasource));
        }

        [Fact]
        public void PagingDeliversEveryCandidateInBatches()
        {
            // 600 candidates, each with a distinct phone ("555 1" to "555 600") and an empty
            // address, so the list spans several batches and the phone order shows that no record
            // is lost or repeated between pages.
            var candidates = new JArray(Enumerable.Range(1, 600).Select(i => new JObject { ["id"] = i, ["phone"] = "555 " + i, ["address"] = new JObject() }));
            var datasource = CreateDatasource();
            datasource.Initialize(Settings(StartServer(new JObject { ["candidates"] = candidates }.ToString())), true);

            var batches = ReadBatches(datasource, 100);
            Assert.True(batches.Count > 1);
            Assert.All(batches, b => Assert.True(b.Count < 600));
            Assert.Equal(Enumerable.Range(1, 600).Select(i => "555 " + i), batches.SelectMany(b => b).Select(r => r[0]));
        }

        [Fact]
        public void ImportWithAccessTokenOnly()
        {
            var server = StartServer(cData);
            // The test spends the server's refresh token itself, so the datasource gets only an
            // access token and must open its REST session with that alone.
            var token = JObject.Parse(new WebClient().UploadString(Url(server) + "/oauth/token?grant_type=refresh_token&refresh_token=" + cRefreshToken + "&client_id=a&client_secret=b", ""));
            var datasource = CreateDatasource();
            datasource.Initialize(Settings(server, null, (string)token["access_token"]), true);

            Assert.Equal(cRows, ReadRows(datasource));
        }

        [Fact]
        public void InitializeLogsInWithStoredRefreshTokenUntilSettingsNameANewOne()
        {
            var server = StartServer(cData);
            // All three datasources use this GUID, so the second and third runs see the tokens
            // stored by the first.
            var integrationGuid = Guid.NewGuid().ToString();
            // This login spends cRefreshToken, and the server answers with a new refresh token
            // that the datasource is expected to store.
            CreateDatasource(integrationGuid).Initialize(Settings(server), true);
            // The settings' token is spent now: only the stored, rotated one logs in.
            CreateDatasource(integrationGuid).Initialize(Settings(server), true);

            // Another server knows neither stored token: only the settings' new token logs in.
            CreateDatasource(integrationGuid).Initialize(Settings(StartServer(cData, "new-refresh-token"), "new-refresh-token"), true);
        }

        [Fact]
        public void QueryReauthorizesOnceWhenSessionEnds()
        {
            var server = StartServer(cData);
            var integrationGuid = Guid.NewGuid().ToString();
            var datasource = CreateDatasource(integrationGuid);
            datasource.Initialize(Settings(server), true);
            var rows = new List<string[]>();
            // With batch size 1, the first call yields only the first row and reports more,
            // leaving the rest to be read after the session ends.
            Assert.True(datasource.GetNextRows(1, rows));

            // The next query now gets 401. The datasource is expected to log "Reauthorizing and
            // continuing", log in again, and resume where it stopped, so the rows still equal
            // cRows with no gap or repeat and Failed stays false.
            server.EndSessions();

            Assert.Equal(cRows, rows.Select(r => string.Join("\t", r)).Concat(ReadRows(datasource)));
            Assert.Contains(mLog, m => m.Contains("Reauthorizing and continuing"));
            Assert.False(datasource.Failed);

            // The next run with the same settings still logs in with the stored token.
            CreateDatasource(integrationGuid).Initialize(Settings(server), true);
        }

        [Fact]
        public void FailuresThrowOrSetFailed()
        {
            var server = StartServer(cData);
            // An unknown refresh token gets a 400 from the token endpoint, which surfaces from
            // Initialize as a WebException.
            Assert.Throws<WebException>(() => CreateDatasource().Initialize(Settings(server, "unknown-refresh-token"), true));

            var datasource = CreateDatasource();
            datasource.Initialize(Settings(server), true);
            // With the server stopped after login, the first query cannot connect: GetNextRows
            // returns false and sets Failed instead of throwing, and the logged error names
            // Candidates, the first list queried.
            server.Stop();

            Assert.False(datasource.GetNextRows(100, new List<string[]>()));
            Assert.True(datasource.Failed);
            Assert.Contains(mLog, m => m.StartsWith("Error: Error querying Candidates"));
        }
    }
}
