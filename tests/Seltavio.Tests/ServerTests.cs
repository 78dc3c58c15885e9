/*
 * Tests CelAppNet's posts to the fixture's server and SeltavioApp's upload, update check, daily
 * reset, network test and user-agent setup, all reading the shared Settings.Default. PostAsync
 * returns 1 whenever the server answered and leaves the reply in Jo. Whether the action succeeded
 * is the reply's result field, so a rejected token still gives 1. Tests that point Root,
 * FacebookUrl or a proxy at a port with nothing listening call fx.UseStandIn in finally. The
 * update test also resets fx.Server.Data, because later tests read both.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Seltavio.Tests;

[Collection("stand-in")]
public class ServerTests(StandInFixture fx)
{
    [Fact]
    public async Task GetConfBringsTheLoginPatterns()
    {
        CelAppNet net = new();
        // getConf answers without a sign-in.
        Assert.Equal(1, await net.PostAsync("getConf", "{}"));
        Assert.Equal(1, (int)net.Jo!["result"]!);
        // conf arrives as a JSON string inside the reply, so it is parsed a second time.
        JObject conf = JObject.Parse((string)net.Jo["conf"]!);
        Assert.True((bool)conf["hideData"]!);
        // Assert.Matches takes the pattern first, so the server's patterns must match the demo
        // account and password.
        Assert.Matches((string)conf["matchFbttAccount"]!, "demo@seltavio.test");
        Assert.Matches((string)conf["matchFbttPw"]!, "demo1234");
    }

    [Fact]
    public async Task UserActionsNeedTheSignInToken()
    {
        await fx.SignInNewUserAsync();
        CelAppNet net = new();
        Assert.Equal(1, await net.PostAsync(PostAction.getExportCount.ToString(), "{}"));
        // A newly signed-in user has level 4 and an export count of 0.
        Assert.Equal((1, 4, 0), ((int)net.Jo!["result"]!, (int)net.Jo["level"]!, (int)net.Jo["exportCount"]!));
        Assert.Equal(1, await net.PostAsync(PostAction.saveExportCount.ToString(), "{\"count\":7}"));
        Assert.Equal(1, await net.PostAsync(PostAction.getExportCount.ToString(), "{}"));
        Assert.Equal(7, (int)net.Jo["exportCount"]!);

        // The request still reaches the server, so PostAsync returns 1, but the reply's result is
        // 0 for this token.
        Settings.Default.Token = "stale";
        Assert.Equal(1, await net.PostAsync(PostAction.getExportCount.ToString(), "{}"));
        Assert.Equal(0, (int)net.Jo["result"]!);
    }

    [Fact]
    public async Task PostAsyncReturnsZeroWhenNothingAnswers()
    {
        Settings.Default.Root = $"http://localhost:{StandInFixture.FreePort()}";
        try
        {
            CelAppNet net = new();
            // With no listener PostAsync returns 0 and Jo stays null, so the return must be
            // checked before Jo is read.
            Assert.Equal(0, await net.PostAsync("getConf", "{}"));
            Assert.Null(net.Jo);
        }
        finally
        {
            fx.UseStandIn();
        }
    }

    [Fact]
    public async Task UploadedRowsAreSharedWithOtherUsersOnly()
    {
        string uploader = await fx.SignInNewUserAsync();
        await fx.CrawlAsync("rosa.bakery", "green.cafe");
        SeltavioApp app = new();
        await app.UploadAsync();
        // After UploadAsync no row of the uploader is left with uploaded=0.
        Assert.Equal(0, new CelSqlite().Scalar($"SELECT count(1) FROM sp_facebook WHERE user_id='{uploader}' AND uploaded=0"));

        CelAppNet net = new();
        Assert.Equal(1, await net.PostAsync("getShare", "{\"page\":1,\"count\":100,\"start\":0}"));
        // getShare leaves out the asking user's own uploads.
        Assert.DoesNotContain(net.Jo!["data"]!, r => (string)r["fb_id"]! == "100001");

        await fx.SignInNewUserAsync();
        // A different user does see them, and a count of 1 gives one row per page.
        Assert.Equal(1, await net.PostAsync("getShare", "{\"page\":1,\"count\":1,\"start\":0}"));
        JToken first = net.Jo["data"]![0]!;
        Assert.Equal(("100003", "Green Cafe", "+44 20 7946 0958", "Cafe"), ((string)first["fb_id"]!, (string)first["name"]!, (string)first["phone"]!, (string)first["category"]!));
        // The next page is asked for by passing the id of the last row seen as start: after
        // green.cafe (100003) comes rosa.bakery (100001).
        Assert.Equal(1, await net.PostAsync("getShare", $"{{\"page\":2,\"count\":1,\"start\":{(int)first["id"]!}}}"));
        Assert.Equal("100001", (string)net.Jo["data"]![0]!["fb_id"]!);
    }

    [Fact]
    public async Task UpdateCheckComparesTheServerVersionWithTheAssembly()
    {
        JToken update = fx.Server.Data["update"]!;
        Version current = typeof(SeltavioApp).Assembly.GetName().Version!;
        // CheckUpdateAsync returns this mode when the server's version is newer than the
        // assembly's.
        update["mode"] = 3;
        try
        {
            update["version"] = current.ToString();
            // The same version as the assembly gives 1.
            Assert.Equal(1, await new SeltavioApp().CheckUpdateAsync());
            // Raising only Build by one already counts as newer.
            update["version"] = new Version(current.Major, current.Minor, current.Build + 1, 0).ToString();
            Assert.Equal(3, await new SeltavioApp().CheckUpdateAsync());
            Settings.Default.Root = $"http://localhost:{StandInFixture.FreePort()}";
            // With no server answering it gives 0.
            Assert.Equal(0, await new SeltavioApp().CheckUpdateAsync());
        }
        finally
        {
            update["version"] = "1.0.0.0";
            update["mode"] = 2;
            fx.UseStandIn();
        }
    }

    [Fact]
    public void ResetDataClearsTheCountsOnlyOnANewDay()
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        Settings.Default.DataDate = today;
        Settings.Default.CrawlingCount = Settings.Default.ShareCount = Settings.Default.ExportCount = 5;
        // When DataDate already equals today's yyyy-MM-dd string, the counts are kept.
        new SeltavioApp().ResetData();
        Assert.Equal((5, 5, 5), (Settings.Default.CrawlingCount, Settings.Default.ShareCount, Settings.Default.ExportCount));

        // Any other date zeroes all three counts and stores today's date.
        Settings.Default.DataDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        new SeltavioApp().ResetData();
        Assert.Equal((0, 0, 0), (Settings.Default.CrawlingCount, Settings.Default.ShareCount, Settings.Default.ExportCount));
        Assert.Equal(today, Settings.Default.DataDate);
    }

    [Fact]
    public async Task TestNetReportsTheFacebookStatus()
    {
        // TestNetAsync returns the HTTP status for Settings.Default.FacebookUrl: 404 for a missing
        // page and 0 when nothing answers.
        Assert.Equal(200, await new SeltavioApp().TestNetAsync());
        try
        {
            Settings.Default.FacebookUrl = fx.Root + "/fb/nobody.here";
            Assert.Equal(404, await new SeltavioApp().TestNetAsync());
            Settings.Default.FacebookUrl = $"http://localhost:{StandInFixture.FreePort()}/fb";
            Assert.Equal(0, await new SeltavioApp().TestNetAsync());

            fx.UseStandIn();
            // Proxy mode 2 points at a port where nothing listens, and after InitalizeHttpClient
            // the request fails, so the status is 0.
            Settings.Default.ProxyMode = 2;
            Settings.Default.ProxyIp = "localhost";
            Settings.Default.ProxyPort = StandInFixture.FreePort().ToString();
            Settings.Default.ProxyUser = "proxyuser";
            new HttpClientSet().InitalizeHttpClient();
            Assert.Equal(0, await new SeltavioApp().TestNetAsync());
        }
        finally
        {
            fx.UseStandIn();
        }
    }

    [Fact]
    public async Task UserAgentComesFromTheServerList()
    {
        await new SeltavioApp().GetUserAgentAsync();
        // GetUserAgentAsync sets the Facebook client's default User-Agent to one of the server's
        // userAgents entries.
        string ua = GlobalVars.GlobalHcFb.DefaultRequestHeaders.UserAgent.ToString();
        Assert.Contains(ua, fx.Server.Data["userAgents"]!.Select(t => (string)t!));
    }
}
