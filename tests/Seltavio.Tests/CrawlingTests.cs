/*
 * Exercises Crawling against profile pages served under fx.Root. It covers taking links from the
 * server by keyword, checking and crawling a link into FbData and the sp_facebook table, and
 * collecting following and followers links. Each test signs in a fresh user, so saved rows and
 * waiting links are counted for that user alone. Return codes checked throughout: CrawlingAsync
 * gives 1 when a profile is saved, the HTTP status for an error page, 0 for a page without a
 * profile and -1 when nothing answers. CheckUrl gives 0 for a non-profile link, 2 for a profile
 * not yet saved and 1 once saved.
 */
using System.Data.SQLite;

namespace Seltavio.Tests;

/// <summary>
/// Sharing one xUnit collection makes these tests run one at a time with the other classes in it,
/// since they all change Settings.Default and use the same fixture.
/// </summary>
[Collection("stand-in")]
public class CrawlingTests(StandInFixture fx)
{
    [Fact]
    public async Task KeywordCrawlFillsFbDataAndSavesTheProfile()
    {
        // A new user means no rows and no waiting links from earlier tests are counted here.
        await fx.SignInNewUserAsync();
        // Zeroed so that the single successful crawl below shows as a count of exactly 1.
        Settings.Default.CrawlingCount = 0;
        Crawling crawling = new();

        // Returns 1 when the keyword finds links and replaces Urls with them, here the two
        // profiles for "bakery" in the server's order.
        Assert.Equal(1, await crawling.TakeUrlFromServerAsync("bakery"));
        string rosa = fx.Root + "/fb/rosa.bakery";
        Assert.Equal([rosa, fx.Root + "/fb/green.cafe"], crawling.Urls);
        // 2 marks a profile link under the Facebook address that this user has not saved yet.
        Assert.Equal(2, crawling.CheckUrl(rosa));
        Assert.Equal(1, await crawling.CrawlingAsync(rosa));

        FbProfile fb = crawling.FbData;
        Assert.Equal("100001", fb.FbId);
        Assert.Equal("Rosa's Bakery", fb.Name);
        Assert.Equal("Fresh bread & cakes every morning.", fb.Introduction);
        Assert.Equal("+1 555 0101", fb.Phone);
        Assert.Equal("hello@rosabakery.test", fb.Email);
        Assert.Equal("Bakery", fb.Category);
        Assert.Equal("12 Mill Lane, Springfield, US", fb.Address);
        Assert.Equal("https://rosabakery.test/", fb.Websites);
        Assert.Equal("https://www.instagram.com/rosabakery", fb.Instagram);
        Assert.Equal("https://x.com/rosabakery", fb.Twitter);
        Assert.Equal("https://wa.me/15550101", fb.WhatsApp);
        Assert.Equal(rosa, fb.Url);
        // Each saved profile raises CrawlingCount by one.
        Assert.Equal(1, Settings.Default.CrawlingCount);

        string row = "";
        // Query hands the reader to the callback with @u bound, so the row is checked inside the
        // callback.
        new CelSqlite().Query("SELECT fb_id, name, phone, email, whatsapp, score, new_time FROM sp_facebook WHERE user_id=@u", reader =>
        {
            Assert.True(reader.Read());
            row = $"{reader["fb_id"]}|{reader["name"]}|{reader["phone"]}|{reader["email"]}|{reader["whatsapp"]}|{reader["score"]}";
            // new_time holds Unix seconds, and the row must have been written within the last
            // minute.
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)reader["new_time"], 0, 60);
            // A second Read returning false shows that the crawl saved exactly one row for this
            // user.
            Assert.False(reader.Read());
        }, new SQLiteParameter("@u", Settings.Default.UserId));
        Assert.Equal("100001|Rosa's Bakery|+1 555 0101|hello@rosabakery.test|https://wa.me/15550101|6", row);

        // Once saved, the link reports 1 and is no longer among the links waiting locally.
        Assert.Equal(1, crawling.CheckUrl(rosa));
        Assert.DoesNotContain(rosa, crawling.TakeUrlFromLocal());
    }

    [Fact]
    public async Task PersonalProfileAndOtherNetworksAreReadFromTheirLinks()
    {
        await fx.SignInNewUserAsync();
        Crawling crawling = new();

        // tom.baker is already saved for this user, yet crawling it again still returns 1 and
        // refills FbData.
        await fx.CrawlAsync("tom.baker");
        Assert.Equal(1, await crawling.CrawlingAsync(fx.Root + "/fb/green.cafe"));
        FbProfile green = crawling.FbData;
        Assert.Equal(1, await crawling.CrawlingAsync(fx.Root + "/fb/tom.baker"));
        FbProfile tom = crawling.FbData;

        // For the personal profile the id is still read, while category, address, email and
        // websites come back as empty strings, not null.
        Assert.Equal(("100002", "", "", "", ""), (tom.FbId, tom.Category, tom.Address, tom.Email, tom.Websites));
        // Other networks are read from links on the page: tom.baker gives TikTok and YouTube, and
        // green.cafe gives LinkedIn and Line.
        Assert.Equal("https://www.tiktok.com/@tombakes", tom.Tiktok);
        Assert.Equal("https://www.youtube.com/@tombakes", tom.Youtube);
        Assert.Equal("https://www.linkedin.com/company/greencafe", green.Linkedin);
        Assert.Equal("https://line.me/ti/p/greencafe", green.Line);
        Assert.Equal(("", "+44 20 7946 0958", "Cafe"), (green.Email, green.Phone, green.Category));
    }

    [Fact]
    public async Task BackgroundCrawlTakesEveryLinkWhenNoneWaitLocally()
    {
        await fx.SignInNewUserAsync();
        Crawling crawling = new();
        // A newly signed-in user has no links waiting.
        Assert.Empty(crawling.TakeUrlFromLocal());

        // An empty keyword takes every link the server has, four here.
        Assert.Equal(1, await crawling.TakeUrlFromServerAsync(string.Empty));
        Assert.Equal(4, crawling.Urls.Count);
        // With nothing crawled yet, the local list equals what the server gave, in the same order.
        Assert.Equal(crawling.Urls, crawling.TakeUrlFromLocal());
        foreach (string url in crawling.TakeUrlFromLocal())
        {
            Assert.Equal(1, await crawling.CrawlingAsync(url));
        }
        // After every link is crawled, none wait locally and the table holds four rows for the
        // user.
        Assert.Empty(crawling.TakeUrlFromLocal());
        Assert.Equal(4, new CelSqlite().Scalar("SELECT count(1) FROM sp_facebook WHERE user_id=@u", new SQLiteParameter("@u", Settings.Default.UserId)));
    }

    [Fact]
    public async Task KeywordWithoutProfilesGivesNoLinks()
    {
        await fx.SignInNewUserAsync();
        Crawling crawling = new();
        // A keyword with no matches returns 0 and queues nothing.
        Assert.Equal(0, await crawling.TakeUrlFromServerAsync("no such keyword"));
        Assert.Empty(crawling.TakeUrlFromLocal());
    }

    [Fact]
    public async Task OnlyProfileLinksUnderTheFacebookAddressAreCrawled()
    {
        await fx.SignInNewUserAsync();
        Crawling crawling = new();
        // Only profile links under Settings.Default.FacebookUrl count. Another host, the bare root
        // and a profile's sub-page such as /following all give 0, while a profile.php?id= link
        // gives 2.
        Assert.Equal(0, crawling.CheckUrl("https://example.com/rosa.bakery"));
        Assert.Equal(0, crawling.CheckUrl(fx.Root + "/rosa.bakery"));
        Assert.Equal(0, crawling.CheckUrl(fx.Root + "/fb/rosa.bakery/following"));
        Assert.Equal(2, crawling.CheckUrl(fx.Root + "/fb/profile.php?id=100001"));
    }

    [Fact]
    public async Task PagesWithoutProfileOrFailedRequestsAreNotSaved()
    {
        await fx.SignInNewUserAsync();
        Crawling crawling = new();
        string missing = fx.Root + "/fb/nobody.here";
        // An error page's HTTP status is returned as is, and the link stays unsaved (2).
        Assert.Equal(404, await crawling.CrawlingAsync(missing));
        Assert.Equal(2, crawling.CheckUrl(missing));
        // The Facebook address itself shows no profile, so it gives 0.
        Assert.Equal(0, await crawling.CrawlingAsync(Settings.Default.FacebookUrl));

        // FreePort yields a port with nothing listening, so the request fails and CrawlingAsync
        // returns -1.
        Settings.Default.FacebookUrl = $"http://localhost:{StandInFixture.FreePort()}/fb";
        try
        {
            Assert.Equal(-1, await crawling.CrawlingAsync(Settings.Default.FacebookUrl + "/rosa.bakery"));
        }
        finally
        {
            // Placed in finally so that later tests get the fixture's Facebook address back even
            // when the assertion fails.
            fx.UseStandIn();
        }
        // None of the three failed crawls wrote a row.
        Assert.Equal(0, new CelSqlite().Scalar("SELECT count(1) FROM sp_facebook WHERE user_id=@u", new SQLiteParameter("@u", Settings.Default.UserId)));
    }

    [Fact]
    public async Task FollowingAndFollowersLinksWaitToBeCrawled()
    {
        await fx.SignInNewUserAsync();
        Crawling crawling = new();
        string rosa = fx.Root + "/fb/rosa.bakery";

        // GetFollowingAsync returns 1 when it finds links and replaces Urls with only that page's
        // following links.
        Assert.Equal(1, await crawling.GetFollowingAsync(rosa));
        Assert.Equal([fx.Root + "/fb/tom.baker", fx.Root + "/fb/green.cafe"], crawling.Urls);
        Assert.Equal(1, await crawling.GetFollowersAsync(rosa));
        Assert.Equal([fx.Root + "/fb/anna.lee"], crawling.Urls);
        // green.cafe follows nobody, so the call returns 0 and leaves Urls empty.
        Assert.Equal(0, await crawling.GetFollowingAsync(fx.Root + "/fb/green.cafe"));
        Assert.Empty(crawling.Urls);

        // Each link found is also kept locally until it is crawled, in the order found across all
        // the calls.
        Assert.Equal([fx.Root + "/fb/tom.baker", fx.Root + "/fb/green.cafe", fx.Root + "/fb/anna.lee"], crawling.TakeUrlFromLocal());
        await fx.CrawlAsync("tom.baker");
        // Crawling tom.baker removes it from the links waiting locally.
        Assert.Equal([fx.Root + "/fb/green.cafe", fx.Root + "/fb/anna.lee"], crawling.TakeUrlFromLocal());
    }
}
