/*
 * Collects Facebook profile data. Links to visit come from the server (TakeUrlFromServerAsync) or
 * from the local sp_url queue (TakeUrlFromLocal), and CheckUrl filters them. CrawlingAsync fetches
 * and parses one page into FbData and an sp_facebook row. The following and followers pages feed
 * new profile links back into sp_url. The queue is kept per UserId under UNIQUE(user_id, url), and
 * crawled goes from 0 to 1 once a page is fetched. All page requests use GlobalVars.GlobalHcFb,
 * and all parsing is done with regexes on the raw HTML.
 */
using System.Collections;
using System.Data.SQLite;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seltavio;

/// <summary>
/// 爬取Facebook主页：从服务器或本地获取待爬链接，解析主页，收集关注和粉丝链接
/// </summary>
public class Crawling
{
    /// <summary>
    /// The last batch from TakeUrlFromServerAsync or GetLinksAsync. Each call replaces the list
    /// instead of appending to it.
    /// </summary>
    public List<string> Urls { get; set; } = [];

    /// <summary>
    /// The profile from the last successful CrawlingAsync. It is left unchanged when a fetch fails
    /// or the page is not a profile.
    /// </summary>
    public FbProfile FbData { get; set; } = new();

    /// <summary>
    /// 从服务器获取关键词的主页链接（空关键词用于后台爬取），并存入本地待爬链接
    /// </summary>
    public async Task<int> TakeUrlFromServerAsync(string keyword)
    {
        try
        {
            CelAppNet net = new();
            Hashtable ht = new() { { "keyword", keyword } };
            // Both checks must pass. PostAsync giving 1 only means a 200 JSON reply, while result
            // 1 is the server's own success flag. A reply without result makes the cast throw,
            // which the catch logs and turns into 0.
            if (await net.PostAsync(PostAction.getUrls.ToString(), JsonConvert.SerializeObject(ht)) == 1 && (int)net.Jo![PostReturn.result.ToString()]! == 1)
            {
                Urls = net.Jo["data"]!.Select(t => t.ToString()).ToList();
                SaveUrls();
                // An empty data array saves nothing and gives 0, so 1 means at least one link was
                // queued.
                return Urls.Count > 0 ? 1 : 0;
            }
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
        }
        return 0;
    }

    /// <summary>
    /// 本用户未爬取的一批本地链接
    /// </summary>
    public List<string> TakeUrlFromLocal()
    {
        List<string> urls = [];
        // Gives the oldest queued links first, 100 at a time. CrawlingAsync sets crawled=1, so
        // repeated calls move through the backlog.
        new CelSqlite().Query("SELECT url FROM sp_url WHERE user_id=@user_id AND crawled=0 ORDER BY id LIMIT 100", reader =>
        {
            while (reader.Read())
            {
                urls.Add(reader.GetString(0));
            }
        }, new SQLiteParameter("@user_id", Settings.Default.UserId));
        return urls;
    }

    /// <summary>
    /// 0 不是Facebook主页链接，1 已爬取，2 待爬取
    /// </summary>
    public int CheckUrl(string url)
    {
        // Anything outside the Facebook root, or a path deeper than one segment, gives 0 before
        // any database lookup.
        if (!IsProfileUrl(url))
        {
            return 0;
        }
        // A link that is queued (crawled=0) and a link that is not in the table both give 2.
        int crawled = new CelSqlite().Scalar("SELECT count(1) FROM sp_url WHERE user_id=@user_id AND url=@url AND crawled=1", new SQLiteParameter("@user_id", Settings.Default.UserId), new SQLiteParameter("@url", url));
        return crawled > 0 ? 1 : 2;
    }

    private static bool IsProfileUrl(string url)
    {
        // With FacebookUrl R, both R/some.page/ and R/profile.php?id=123 match, but
        // R/some.page/followers does not, because only one path segment is allowed. TrimEnd plus
        // the literal slash avoids a double slash when the setting ends in one.
        return Regex.IsMatch(url, "^" + Regex.Escape(Settings.Default.FacebookUrl.TrimEnd('/')) + @"/(profile\.php\?id=\d+|[\w.-]+)/?$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// 爬取主页：1 成功，0 不是主页，-1 请求失败，其它为状态码（302 跳转登录，429 太频繁）
    /// </summary>
    public async Task<int> CrawlingAsync(string url)
    {
        try
        {
            // GlobalHcFb does not follow redirects, so a redirect to the login page comes back
            // here as 302 and is returned as is.
            HttpResponseMessage responseMsg = await GlobalVars.GlobalHcFb.GetAsync(url);
            if (responseMsg.StatusCode != HttpStatusCode.OK)
            {
                return (int)responseMsg.StatusCode;
            }
            string html = await responseMsg.Content.ReadAsStringAsync();
            // The link is marked crawled before parsing, so a page that proves not to be a profile
            // (result 0) is not fetched again. The upsert also records links that were never
            // queued.
            new CelSqlite().Excute("INSERT INTO sp_url (user_id, url, crawled, new_time) VALUES (@user_id, @url, 1, strftime('%s','now')) ON CONFLICT(user_id, url) DO UPDATE SET crawled=1", new SQLiteParameter("@user_id", Settings.Default.UserId), new SQLiteParameter("@url", url));
            FbProfile? fb = Parse(html, url);
            if (fb is null)
            {
                return 0;
            }
            FbData = fb;
            // sp_facebook has no unique key, so every successful crawl adds a new row, even for a
            // profile crawled before.
            Save(fb);
            // This is the daily counter that SeltavioApp.ResetData clears on a new date. Save
            // persists it at once.
            Settings.Default.CrawlingCount++;
            Settings.Default.Save();
            return 1;
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            return -1;
        }
    }

    /// <summary>
    /// 从主页HTML读取资料，页面没有主页信息（og:title 和 fb:// 应用链接都没有）时返回null
    /// </summary>
    private static FbProfile? Parse(string html, string url)
    {
        // TryAdd keeps the first content for each key. Meta tags with neither property nor name
        // all share the empty key.
        Dictionary<string, string> meta = [];
        foreach (Match m in Regex.Matches(html, @"<meta\s[^>]*>", RegexOptions.IgnoreCase))
        {
            string key = Attr(m.Value, "property");
            if (key.Length == 0)
            {
                key = Attr(m.Value, "name");
            }
            meta.TryAdd(key, Attr(m.Value, "content"));
        }
        Match appLink = Regex.Match(html, @"fb://(?:profile|page)/(?:\?id=)?(\d+)");
        // A page with neither marker, such as a login or error page, is treated as not a profile.
        if (!meta.ContainsKey("og:title") && !appLink.Success)
        {
            return null;
        }
        Match id = Regex.Match(url, @"[?&]id=(\d+)");
        // Name falls back to the HTML-decoded <title>. FbId comes from the app link, then an id=
        // in the URL, then the last path segment (R/some.page/ gives "some.page"). Email is the
        // first address-shaped text anywhere in the decoded page, not only in contact links.
        FbProfile fb = new()
        {
            Name = meta.GetValueOrDefault("og:title") ?? WebUtility.HtmlDecode(Regex.Match(html, @"<title>([^<]*)</title>", RegexOptions.IgnoreCase).Groups[1].Value).Trim(),
            Introduction = meta.GetValueOrDefault("og:description", string.Empty),
            FbId = appLink.Success ? appLink.Groups[1].Value : id.Success ? id.Groups[1].Value : new Uri(url).Segments.Last().Trim('/'),
            Email = Regex.Match(WebUtility.HtmlDecode(html), @"[\w.+-]+@[\w-]+(\.[\w-]+)+").Value,
            Url = url,
            CrawlingTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        // Used to resolve relative hrefs and to skip links that stay on the page's own host and
        // port.
        Uri page = new(url);
        List<string> websites = [];
        foreach (string href in Links(html))
        {
            if (href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first tel: link is kept; tel:+1 555 gives "+1 555".
                if (fb.Phone.Length == 0)
                {
                    fb.Phone = href[4..];
                }
                continue;
            }
            // Skips mailto:, javascript: and other non-web schemes, hrefs that cannot be resolved,
            // and links back to the same authority.
            if (!Uri.TryCreate(page, href, out Uri? link) || (link.Scheme != "http" && link.Scheme != "https") || link.Authority == page.Authority)
            {
                continue;
            }
            string host = link.Host.ToLower();
            // Matches a domain or any of its subdomains: m.youtube.com matches youtube.com, but
            // notyoutube.com does not.
            bool On(params string[] domains) => domains.Any(d => host == d || host.EndsWith("." + d));
            string value = link.ToString();
            // First keeps the earliest link for each network. The order of the chain decides the
            // bucket, and any host left over that is not facebook.com or fbcdn.net becomes a
            // website, once per distinct link.
            if (On("instagram.com")) { fb.Instagram = First(fb.Instagram, value); }
            else if (On("twitter.com", "x.com")) { fb.Twitter = First(fb.Twitter, value); }
            else if (On("tiktok.com")) { fb.Tiktok = First(fb.Tiktok, value); }
            else if (On("youtube.com", "youtu.be")) { fb.Youtube = First(fb.Youtube, value); }
            else if (On("linkedin.com")) { fb.Linkedin = First(fb.Linkedin, value); }
            else if (On("line.me")) { fb.Line = First(fb.Line, value); }
            else if (On("wa.me")) { fb.WhatsApp = First(fb.WhatsApp, value); }
            else if (!On("facebook.com", "fbcdn.net") && !websites.Contains(value)) { websites.Add(value); }
        }
        // All websites are joined with spaces into one field, which Save counts as a single
        // contact however many there are.
        fb.Websites = string.Join(" ", websites);
        // schema.org 数据（JSON-LD）中的分类和地址
        foreach (Match m in Regex.Matches(html, @"<script[^>]*application/ld\+json[^>]*>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // Blocks that are arrays or scalars are skipped. Invalid JSON throws out of Parse into
            // CrawlingAsync's catch, after the link is already marked crawled.
            if (JsonConvert.DeserializeObject(m.Groups[1].Value) is not JObject ld)
            {
                continue;
            }
            // With several blocks, the first non-empty category and address win.
            fb.Category = First(fb.Category, ld["category"]?.ToString() ?? string.Empty);
            JToken? address = ld["address"];
            // An address object joins every value except @type:
            // {"@type":"PostalAddress","streetAddress":"1 Main St","addressLocality":"Town"} gives
            // "1 Main St, Town". A plain string is kept as it is.
            string addressText = address is JObject ao ? string.Join(", ", ao.Properties().Where(p => p.Name != "@type").Select(p => p.Value.ToString())) : address?.ToString() ?? string.Empty;
            fb.Address = First(fb.Address, addressText);
        }
        return fb;
    }

    private static string First(string current, string value)
    {
        return current.Length > 0 ? current : value;
    }

    private static string Attr(string tag, string name)
    {
        // name goes into the pattern unescaped, so it must be a plain attribute name. The leading
        // \s keeps data-content from matching content. Only quoted values are read; an unquoted or
        // missing value gives an empty string.
        Match m = Regex.Match(tag, @"\s" + name + @"\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
        return WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
    }

    private static IEnumerable<string> Links(string html)
    {
        // Gives every non-empty, HTML-decoded href of an <a> tag in page order, still unresolved.
        return Regex.Matches(html, @"<a\s[^>]*>", RegexOptions.IgnoreCase).Select(m => Attr(m.Value, "href")).Where(h => h.Length > 0);
    }

    /// <summary>
    /// 主页的关注列表
    /// </summary>
    public Task<int> GetFollowingAsync(string url)
    {
        // R/some.page/ becomes R/some.page/following.
        return GetLinksAsync(url.TrimEnd('/') + "/following");
    }

    /// <summary>
    /// 主页的粉丝列表
    /// </summary>
    public Task<int> GetFollowersAsync(string url)
    {
        return GetLinksAsync(url.TrimEnd('/') + "/followers");
    }

    /// <summary>
    /// 读取页面上的主页链接放入Urls和本地待爬链接，有链接返回1
    /// </summary>
    private async Task<int> GetLinksAsync(string pageUrl)
    {
        try
        {
            HttpResponseMessage responseMsg = await GlobalVars.GlobalHcFb.GetAsync(pageUrl);
            if (responseMsg.StatusCode != HttpStatusCode.OK)
            {
                // A non-200 status gives 0, the same as a page with no profile links.
                return 0;
            }
            Uri page = new(pageUrl);
            // Relative hrefs are resolved against the list page. Ones that cannot be resolved
            // become empty strings and fail IsProfileUrl, so only distinct profile links remain,
            // e.g. the list page's own following and followers links are dropped.
            Urls = Links(await responseMsg.Content.ReadAsStringAsync())
                .Select(h => Uri.TryCreate(page, h, out Uri? link) ? link.ToString() : string.Empty)
                .Where(IsProfileUrl).Distinct().ToList();
            SaveUrls();
            return Urls.Count > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Urls存入本地待爬链接，已有的不重复
    /// </summary>
    private void SaveUrls()
    {
        CelSqlite celSqlite = new();
        foreach (string url in Urls)
        {
            // Runs one statement per link. INSERT OR IGNORE relies on UNIQUE(user_id, url), so
            // links already crawled keep crawled=1 and their original new_time.
            celSqlite.Excute("INSERT OR IGNORE INTO sp_url (user_id, url, crawled, new_time) VALUES (@user_id, @url, 0, strftime('%s','now'))", new SQLiteParameter("@user_id", Settings.Default.UserId), new SQLiteParameter("@url", url));
        }
    }

    private static void Save(FbProfile fb)
    {
        // score is the number of non-empty fields here. A phone, two websites and an Instagram
        // link give 3. Address and category are not counted.
        string[] contacts = [fb.Phone, fb.Email, fb.Websites, fb.Instagram, fb.Twitter, fb.Tiktok, fb.Youtube, fb.Linkedin, fb.Line, fb.WhatsApp];
        new CelSqlite().Excute("INSERT INTO sp_facebook (user_id, fb_id, name, email, phone, address, category, websites, instagram, twitter, tiktok, youtube, linkedin, line, whatsapp, url, introduction, score, new_time) VALUES (@user_id, @fb_id, @name, @email, @phone, @address, @category, @websites, @instagram, @twitter, @tiktok, @youtube, @linkedin, @line, @whatsapp, @url, @introduction, @score, strftime('%s','now'))",
            new SQLiteParameter("@user_id", Settings.Default.UserId),
            new SQLiteParameter("@fb_id", fb.FbId),
            new SQLiteParameter("@name", fb.Name),
            new SQLiteParameter("@email", fb.Email),
            new SQLiteParameter("@phone", fb.Phone),
            new SQLiteParameter("@address", fb.Address),
            new SQLiteParameter("@category", fb.Category),
            new SQLiteParameter("@websites", fb.Websites),
            new SQLiteParameter("@instagram", fb.Instagram),
            new SQLiteParameter("@twitter", fb.Twitter),
            new SQLiteParameter("@tiktok", fb.Tiktok),
            new SQLiteParameter("@youtube", fb.Youtube),
            new SQLiteParameter("@linkedin", fb.Linkedin),
            new SQLiteParameter("@line", fb.Line),
            new SQLiteParameter("@whatsapp", fb.WhatsApp),
            new SQLiteParameter("@url", fb.Url),
            new SQLiteParameter("@introduction", fb.Introduction),
            new SQLiteParameter("@score", contacts.Count(c => c.Length > 0)));
    }
}
