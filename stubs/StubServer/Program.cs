// Stand-in for the program's own server (sign-in, settings, link lists, sharing, updates) and for
// Facebook's profile pages, which can't be reached here. It serves both on one localhost port:
// the server at /applogin and /app, its web pages (Root, /upgrade, /help, ...) as plain pages,
// Facebook under /fb. Its data lives in memory, filled from data.json; every answer is computed
// from that data and from the request. A sign-in token is computed from the account's data, so it
// stays valid when the stand-in restarts.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer;

/// <summary>
/// Starts the listener on the port given as the first argument (5080 by default), then sleeps
/// forever. Requests are handled on background tasks, which would end if Main returned.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        new StandIn(port).Start();
        Console.WriteLine($"stand-in listening on http://localhost:{port}/ (Facebook at /fb)");
        Thread.Sleep(Timeout.Infinite);
    }
}

public class StandIn
{
    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, int> _exportCounts = [];
    private readonly Dictionary<string, JToken> _proxies = [];
    private readonly List<JObject> _shares = [];

    /// <summary>The loaded data.json: accounts, conf, update, userAgents, profiles.</summary>
    public JObject Data { get; }

    public StandIn(int port)
    {
        using Stream stream = typeof(StandIn).Assembly.GetManifestResourceStream("data.json")!;
        Data = JObject.Parse(new StreamReader(stream).ReadToEnd());
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Stop() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        string path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        string host = "http://" + context.Request.Url.Authority;
        int status = 200;
        string body, type = "application/json";
        try
        {
            lock (_lock)
            {
                if (path == "/applogin" && context.Request.HttpMethod == "POST")
                {
                    body = Login(System.Web.HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd())).ToString();
                }
                else if (path == "/app" && context.Request.HttpMethod == "POST")
                {
                    JObject request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    body = Action(request, host).ToString();
                }
                else if (path == "/fb" || path.StartsWith("/fb/"))
                {
                    type = "text/html; charset=utf-8";
                    (status, body) = Facebook(path.Length > 3 ? path[4..] : "", host);
                }
                else if (context.Request.HttpMethod == "GET" && WebPages.Contains(path))
                {
                    type = "text/html; charset=utf-8";
                    string page = WebUtility.HtmlEncode(context.Request.Url.PathAndQuery);
                    body = $"<!DOCTYPE html><html><head><title>{page}</title></head><body>{page}: a page of the stand-in server.</body></html>";
                }
                else
                {
                    (status, body) = (404, "{}");
                }
            }
        }
        catch (Exception ex)
        {
            (status, body) = (400, new JObject { ["error"] = ex.Message }.ToString());
        }
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>The program's web pages that it opens in the browser; "" is Root itself.</summary>
    private static readonly string[] WebPages = ["", "/upgrade", "/help", "/more", "/personal", "/forgotpw", "/r"];

    private static string Token(JToken account) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((string)account["user_id"]! + "/" + (string)account["password"]!)));

    private JObject Login(System.Collections.Specialized.NameValueCollection query)
    {
        JToken? account = Data["accounts"]!.FirstOrDefault(a => (string?)a["account"] == query["account"]);
        if (account is null)
        {
            return new JObject { ["result"] = 3 };
        }
        if ((string?)account["password"] != query["pw"])
        {
            return new JObject { ["result"] = 5 };
        }
        string userId = (string)account["user_id"]!;
        return new JObject
        {
            ["result"] = 1,
            ["token"] = Token(account),
            ["data"] = new JObject { ["account"] = account["account"], ["user_id"] = userId, ["level"] = account["level"] }
        };
    }

    private JObject Action(JObject request, string host)
    {
        string action = (string)request["action"]!;
        string userId = (string?)request["user_id"] ?? "";
        JObject data = (JObject?)request["data"] ?? [];
        switch (action)
        {
            case "getConf":
                return new JObject { ["result"] = 1, ["conf"] = Data["conf"]!.ToString(Formatting.None) };
            case "checkUpdate":
                JToken update = Data["update"]!;
                return new JObject { ["result"] = 1, ["version"] = update["version"], ["mode"] = update["mode"], ["url"] = host + "/download/" + update["file"] };
            case "getUserAgent":
                return new JObject { ["result"] = 1, ["data"] = Data["userAgents"] };
        }
        // the rest belong to a signed-in user
        JToken? account = Data["accounts"]!.FirstOrDefault(a => (string?)a["user_id"] == userId);
        if (account is null || Token(account) != (string?)request["token"])
        {
            return new JObject { ["result"] = 0, ["msg"] = "token" };
        }
        string exportKey = userId + "/" + DateTime.Now.ToString("yyyy-MM-dd");
        switch (action)
        {
            case "getAccountInfo":
                return new JObject { ["result"] = 1, ["data"] = new JObject { ["level"] = account["level"] } };
            case "getExportCount":
                return new JObject { ["result"] = 1, ["level"] = account["level"], ["exportCount"] = _exportCounts.GetValueOrDefault(exportKey) };
            case "saveExportCount":
                _exportCounts[exportKey] = _exportCounts.GetValueOrDefault(exportKey) + (int)data["count"]!;
                return new JObject { ["result"] = 1 };
            case "saveProxy":
                _proxies[userId] = data;
                return new JObject { ["result"] = 1 };
            case "getUrls":
                string keyword = ((string?)data["keyword"] ?? "").ToLower();
                IEnumerable<JToken> found = Data["profiles"]!.Where(p => keyword.Length == 0 || new[] { "name", "category", "introduction" }.Any(f => ((string)p[f]!).ToLower().Contains(keyword)));
                return new JObject { ["result"] = 1, ["data"] = new JArray(found.Select(p => host + "/fb/" + p["slug"])) };
            case "upload":
                foreach (JObject row in data["rows"]!.Cast<JObject>())
                {
                    row["id"] = _shares.Count + 1;
                    row["uploader"] = userId;
                    _shares.Add(row);
                }
                return new JObject { ["result"] = 1, ["count"] = data["rows"]!.Count() };
            case "getShare":
                // Newest first. Page 1 starts at the newest row; a later page continues after the
                // previous answer, whose first row id comes back as start.
                int page = (int)data["page"]!, count = (int)data["count"]!, start = (int)data["start"]!;
                IEnumerable<JObject> rows = _shares.Where(r => (string?)r["uploader"] != userId).OrderByDescending(r => (int)r["id"]!);
                if (page > 1 && start > 0)
                {
                    rows = rows.Where(r => (int)r["id"]! <= start).Skip(count);
                }
                JArray list = new(rows.Take(count).Select(r => { JObject copy = (JObject)r.DeepClone(); copy.Remove("uploader"); return copy; }));
                return new JObject { ["result"] = 1, ["page"] = page, ["count"] = count, ["data"] = list };
            default:
                return new JObject { ["result"] = 0, ["msg"] = "unknown action" };
        }
    }

    private (int, string) Facebook(string path, string host)
    {
        if (path.Length == 0)
        {
            return (200, "<!DOCTYPE html><html><head><title>Facebook</title></head><body>Facebook</body></html>");
        }
        string[] parts = path.Split('/');
        JToken? profile = Data["profiles"]!.FirstOrDefault(p => (string?)p["slug"] == parts[0]);
        if (profile is null || parts.Length > 2 || (parts.Length == 2 && parts[1] != "following" && parts[1] != "followers"))
        {
            return (404, "<!DOCTYPE html><html><head><title>Page not found | Facebook</title></head><body>This content isn't available.</body></html>");
        }
        static string E(JToken? t) => WebUtility.HtmlEncode((string?)t ?? "");
        StringBuilder html = new("<!DOCTYPE html><html><head>");
        if (parts.Length == 2)
        {
            html.Append($"<title>{E(profile["name"])} - {parts[1]}</title></head><body><ul>");
            foreach (JToken slug in profile[parts[1]]!)
            {
                JToken other = Data["profiles"]!.First(p => (string?)p["slug"] == (string?)slug);
                html.Append($"<li><a href=\"{host}/fb/{E(slug)}\">{E(other["name"])}</a></li>");
            }
            return (200, html.Append("</ul></body></html>").ToString());
        }
        string kind = ((string?)profile["category"])?.Length > 0 ? "page" : "profile";
        html.Append($"<title>{E(profile["name"])} | Facebook</title>");
        html.Append($"<meta property=\"og:title\" content=\"{E(profile["name"])}\" />");
        html.Append($"<meta property=\"og:description\" content=\"{E(profile["introduction"])}\" />");
        html.Append($"<meta property=\"al:android:url\" content=\"fb://{kind}/{E(profile["id"])}\" />");
        JObject ld = new() { ["@context"] = "https://schema.org", ["@type"] = kind == "page" ? "LocalBusiness" : "Person", ["name"] = profile["name"] };
        if (kind == "page")
        {
            ld["category"] = profile["category"];
        }
        if (profile["address"] is JObject address)
        {
            ld["address"] = new JObject { ["@type"] = "PostalAddress" };
            ((JObject)ld["address"]!).Merge(address);
        }
        html.Append($"<script type=\"application/ld+json\">{ld.ToString(Formatting.None)}</script>");
        html.Append($"</head><body><h1>{E(profile["name"])}</h1><div>{E(profile["introduction"])}</div><ul>");
        if (((string?)profile["phone"])?.Length > 0)
        {
            html.Append($"<li><a href=\"tel:{E(profile["phone"])}\">{E(profile["phone"])}</a></li>");
        }
        if (((string?)profile["email"])?.Length > 0)
        {
            html.Append($"<li><a href=\"mailto:{E(profile["email"])}\">{E(profile["email"])}</a></li>");
        }
        foreach (JToken link in profile["links"]!)
        {
            html.Append($"<li><a href=\"{E(link)}\" rel=\"nofollow\">{E(link)}</a></li>");
        }
        html.Append($"</ul><a href=\"{host}/fb/{E(profile["slug"])}/following\">Following</a> <a href=\"{host}/fb/{E(profile["slug"])}/followers\">Followers</a>");
        return (200, html.Append("</body></html>").ToString());
    }
}
