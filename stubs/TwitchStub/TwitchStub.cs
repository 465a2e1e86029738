// A stand-in for the Twitch API, which can't be reached here. It is not the Twitch API: it serves
// on localhost, from a JSON data file, only the calls that TwitchFunctions makes (helix users,
// follows and streams, the kraken subscription check and oauth2/validate).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WelroLix.Stubs
{
    public class TwitchStub : IDisposable
    {
        private readonly JObject data;
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> subscriptions = new List<string>();
        // The Ratelimit-Remaining count of the next reply, before the request takes its one.
        public int Remaining;
        public readonly string Url;

        public static void Main(string[] args)
        {
            var stub = new TwitchStub(args[0], args.Length > 1 ? int.Parse(args[1]) : 8089);
            Console.WriteLine("Twitch API stand-in serving " + stub.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public TwitchStub(string dataFile, int port)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            Remaining = (int)data["ratelimit"];
            Url = string.Format("http://localhost:{0}", port);
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>A paid subscription of the user to the channel; only a test's own call adds one.</summary>
        public void Subscribe(string userId, string channelId)
        {
            lock (data) subscriptions.Add(userId + "/" + channelId);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                JObject body;
                int status;
                lock (data)
                {
                    // The count only ever falls, stopping at zero, and a request at zero is still
                    // answered. Twitch refills its bucket over time and refuses with 429 once it
                    // is empty. Only Ratelimit-Remaining is sent here, with no Ratelimit-Limit or
                    // Ratelimit-Reset.
                    Remaining = Math.Max(Remaining - 1, 0);
                    status = Answer(context.Request, out body);
                    context.Response.Headers["Ratelimit-Remaining"] = Remaining.ToString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private int Answer(HttpListenerRequest request, out JObject body)
        {
            string path = request.Url.AbsolutePath;
            string[] parts = path.Split('/');
            var query = request.QueryString;
            string auth = (request.Headers["Authorization"] ?? "").Trim();
            if (path == "/oauth2/validate")
            {
                JToken known = Token(auth, "OAuth ");
                if (known == null)
                    return Error(401, "invalid access token", out body);
                body = new JObject(new JProperty("client_id", known["client_id"]),
                    new JProperty("login", Login((string)known["user_id"])),
                    new JProperty("user_id", known["user_id"]), new JProperty("scopes", known["scopes"]));
                return 200;
            }
            if (parts[1] != "helix" && parts[1] != "kraken")
                return Error(404, "Not Found", out body);
            JToken token = Token(auth, parts[1] == "helix" ? "Bearer " : "OAuth ");
            if (token == null || (string)token["client_id"] != request.Headers["Client-ID"])
                return Error(401, "Unauthorized", out body);
            if (path == "/helix/users")
            {
                // Without a login this stub returns empty data, while Twitch answers such a helix
                // users request with the user the token belongs to.
                string[] logins = query.GetValues("login") ?? new string[0];
                body = Data(data["users"].Where(u => logins.Contains((string)u["login"])));
            }
            else if (path == "/helix/users/follows")
            {
                // A follow is found only when both from_id and to_id match, so a missing one
                // matches nothing, whereas Twitch also lists follows when given just one of them.
                var follows = data["follows"].Where(f => (string)f["from_id"] == query["from_id"] && (string)f["to_id"] == query["to_id"]).ToList();
                body = Data(follows);
                body["total"] = follows.Count;
            }
            else if (path == "/helix/streams")
            {
                string[] ids = query.GetValues("user_id");
                body = Data(data["live"].Select(id => (string)id).Where(id => ids == null || ids.Contains(id))
                    .Take(int.Parse(query["first"] ?? "20"))
                    .Select(id => new JObject(new JProperty("id", "9" + id), new JProperty("user_id", id),
                        new JProperty("user_login", Login(id)), new JProperty("type", "live"))));
            }
            else if (parts.Length == 6 && parts[1] == "kraken" && parts[2] == "users" && parts[4] == "subscriptions")
            {
                if (!subscriptions.Contains(parts[3] + "/" + parts[5]))
                    return Error(404, parts[3] + " has no subscription to " + parts[5], out body);
                body = new JObject(new JProperty("_id", parts[3] + "-" + parts[5]), new JProperty("channel", new JObject(new JProperty("_id", parts[5]))));
            }
            else
                return Error(404, "Not Found", out body);
            return 200;
        }

        private JToken Login(string userId)
        {
            return data["users"].First(u => (string)u["id"] == userId)["login"];
        }

        private JToken Token(string auth, string scheme)
        {
            if (!auth.StartsWith(scheme))
                return null;
            string token = auth.Substring(scheme.Length).Trim();
            return data["tokens"].FirstOrDefault(t => (string)t["token"] == token);
        }

        private static JObject Data(IEnumerable<JToken> items)
        {
            return new JObject(new JProperty("data", new JArray(items)));
        }

        private static int Error(int status, string message, out JObject body)
        {
            body = new JObject(new JProperty("status", status), new JProperty("message", message));
            return status;
        }
    }
}
