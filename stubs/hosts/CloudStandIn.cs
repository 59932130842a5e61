// Stand-in for the robot cloud: the sign-in service that names an account's robots and their passwords, on 127.0.0.1:PORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Stubs
{
    /// <summary>the robot cloud: discovery, a form login, and a JSON-RPC sync naming the account's robots</summary>
    public sealed class CloudStandIn : IDisposable
    {
        private const string CLIENT_ID = "standin-client";
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<JObject> _accounts;
        private readonly Action<string> _print;
        private readonly string _origin;
        private readonly object _sync = new object();
        // issued logins: access token -> (uid, refresh token, account)
        private readonly Dictionary<string, Tuple<string, string, JObject>> _sessions = new Dictionary<string, Tuple<string, string, JObject>>();
        private readonly Task _serving;

        /// <summary>
        /// serve the accounts in dataPath ({"accounts":[{"email","password","robots":{blid:{...}}}]}) on 127.0.0.1:port
        /// </summary>
        public CloudStandIn(int port, string dataPath, Action<string> print)
        {
            _accounts = JObject.Parse(File.ReadAllText(dataPath))["accounts"].Children<JObject>().ToList();
            // each account keeps one user id for as long as the stand-in runs
            foreach (JObject account in _accounts) account["uid"] = token();
            _print = print ?? (line => { });
            _origin = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(_origin + "/");
            _listener.Start();
            _serving = Task.Run(serve);
        }

        private async Task serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    answer(context);
                }
                catch (Exception e)
                {
                    _print("cloud: " + e.Message);
                }
            }
        }

        private void answer(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;

            int status = 401;
            JObject reply = null;
            string outcome = "refused";
            if (route == "GET /discovery")
            {
                status = 200;
                outcome = "discovery";
                reply = new JObject
                {
                    { "params", new JObject { { "clientId", CLIENT_ID }, { "loginHost", "127.0.0.1:" + context.Request.Url.Port } } },
                    { "adapters", new JObject { { "main", new JObject { { "url", _origin } } } } }
                };
            }
            else if (route == "POST /login")
            {
                Dictionary<string, string> form = body.Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2).ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair[1]));
                form.TryGetValue("client_id", out string client);
                form.TryGetValue("username", out string email);
                form.TryGetValue("password", out string password);
                JObject account = client == CLIENT_ID ? _accounts.FirstOrDefault(a => (string)a["email"] == email && (string)a["password"] == password) : null;
                if (account == null)
                {
                    // a refused login still carries the reason in its body
                    outcome = "login refused for " + email;
                    reply = new JObject { { "statusCode", 403 }, { "errorCode", 401 }, { "errorMessage", "Invalid login" } };
                }
                else
                {
                    string access = token(), refresh = token();
                    lock (_sync) _sessions[access] = Tuple.Create((string)account["uid"], refresh, account);
                    status = 200;
                    outcome = "login for " + email;
                    reply = new JObject { { "statusCode", 0 }, { "uid", account["uid"] }, { "access_token", access }, { "refresh_token", refresh } };
                }
            }
            else if (route == "POST /v1")
            {
                JObject call = null;
                try
                {
                    call = JObject.Parse(body);
                }
                catch (JsonException)
                {
                }
                JToken parameters = call?["params"];
                Tuple<string, string, JObject> session = null;
                lock (_sync) _sessions.TryGetValue((string)parameters?["access"] ?? string.Empty, out session);
                if ((string)call?["method"] == "sync" && session != null && session.Item1 == (string)parameters["uid"] && session.Item2 == (string)parameters["refresh"])
                {
                    status = 200;
                    outcome = "sync for " + session.Item3["email"];
                    reply = new JObject { { "robots", session.Item3["robots"] ?? new JObject() } };
                }
            }

            _print($"cloud: {route} -> {status} {outcome}");
            context.Response.StatusCode = status;
            if (reply != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private static string token()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        /// <summary>stop serving</summary>
        public void Dispose()
        {
            _listener.Close();
            _serving.Wait(TimeSpan.FromSeconds(2));
        }
    }
}
