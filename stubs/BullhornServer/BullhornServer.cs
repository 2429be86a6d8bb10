// A small stand-in for Bullhorn's OAuth and REST servers, which can't be reached here.
// It listens on 127.0.0.1 only and reads requests from a TcpListener, since Mono's HttpListener answers
// the plug-in's bodiless POSTs with 411. Refresh tokens rotate and are good once, access tokens open
// REST sessions, and the department lists are paged from a JSON data file.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace BullhornServer
{
    public class TBullhornServer
    {
        private readonly TcpListener mListener;
        private readonly JObject mData;
        private readonly string mCorpToken = NewToken().Substring(0, 6);
        private readonly HashSet<string> mAccessTokens = new HashSet<string>();
        private readonly HashSet<string> mRestTokens = new HashSet<string>();
        private readonly object mLock = new object();
        private string mRefreshToken;

        private static readonly Dictionary<string, string> cLists = new Dictionary<string, string>
        {
            { "departmentCandidates", "candidates" },
            { "departmentClientContacts", "clientContacts" },
            { "departmentClientCorporations", "clientCorporations" }
        };

        public TBullhornServer(int aPort, string aJsonData, string aRefreshToken)
        {
            mListener = new TcpListener(IPAddress.Loopback, aPort);
            mData = JObject.Parse(aJsonData);
            mRefreshToken = aRefreshToken;
        }

        public int Port
        {
            get { return ((IPEndPoint)mListener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Stop();
        }

        // Ends every live REST session: the next query with its BhRestToken gets 401.
        public void EndSessions()
        {
            lock (mLock)
            {
                mRestTokens.Clear();
            }
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    using (var client = mListener.AcceptTcpClient())
                    {
                        try
                        {
                            Serve(client.GetStream());
                        }
                        catch (IOException)
                        {
                            // The client went away; serve the next one.
                        }
                    }
                }
            }
            catch (SocketException)
            {
                // Stop() ends the listener.
            }
        }

        private void Serve(NetworkStream aStream)
        {
            var reader = new StreamReader(aStream, Encoding.ASCII);
            var requestLine = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            int status;
            JObject body;
            lock (mLock)
            {
                body = Answer(requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/", out status);
            }
            var content = Encoding.UTF8.GetBytes(body.ToString());
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Type: application/json\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
            aStream.Write(head, 0, head.Length);
            aStream.Write(content, 0, content.Length);
        }

        private JObject Answer(string aMethod, string aTarget, out int aStatus)
        {
            var parts = aTarget.Split(new[] { '?' }, 2);
            var path = parts[0];
            var query = HttpUtility.ParseQueryString(parts.Length > 1 ? parts[1] : "");
            aStatus = 200;
            if (aMethod == "POST" && path == "/oauth/token")
            {
                // Client id and secret only need to be non-empty here, while Bullhorn's token
                // endpoint rejects ones that do not belong to a registered client.
                if (query["grant_type"] != "refresh_token" || query["refresh_token"] != mRefreshToken || string.IsNullOrEmpty(query["client_id"]) || string.IsNullOrEmpty(query["client_secret"]))
                {
                    aStatus = 400;
                    return new JObject { ["error"] = "invalid_grant" };
                }
                var accessToken = NewToken();
                // Access tokens stay valid for the whole life of this server, unlike Bullhorn's,
                // which expire after a short time.
                mAccessTokens.Add(accessToken);
                mRefreshToken = NewToken();
                return new JObject { ["access_token"] = accessToken, ["refresh_token"] = mRefreshToken };
            }
            if (aMethod == "POST" && path == "/rest-services/login")
            {
                if (!mAccessTokens.Contains(query["access_token"]))
                {
                    aStatus = 401;
                    return new JObject { ["errorMessage"] = "Invalid access token" };
                }
                var restToken = NewToken();
                // REST sessions end only through EndSessions, while Bullhorn's also time out after
                // a period without use.
                mRestTokens.Add(restToken);
                return new JObject { ["BhRestToken"] = restToken, ["restUrl"] = "http://127.0.0.1:" + Port + "/rest-services/" + mCorpToken + "/" };
            }
            var segments = path.Split('/');
            string list;
            if (aMethod == "GET" && segments.Length == 4 && segments[1] == "rest-services" && segments[2] == mCorpToken && cLists.TryGetValue(segments[3], out list))
            {
                if (!mRestTokens.Contains(query["BhRestToken"]))
                {
                    aStatus = 401;
                    return new JObject { ["errorMessage"] = "Bad 'BhRestToken' or timed-out." };
                }
                var fields = (query["fields"] ?? "").Split(',');
                var start = int.Parse(query["start"] ?? "1");
                var records = ((JArray)mData[list] ?? new JArray()).Skip(Math.Max(start - 1, 0)).Take(int.Parse(query["count"] ?? "500"))
                    .Select(r => new JObject(((JObject)r).Properties().Where(p => fields.Contains(p.Name))));
                var data = new JArray(records);
                return new JObject { ["start"] = start, ["count"] = data.Count, ["data"] = data };
            }
            aStatus = 404;
            return new JObject { ["errorMessage"] = "Not found: " + path };
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
