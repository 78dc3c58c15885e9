using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Seltavio;
using StubServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seltavio.Tests;

/// <summary>
/// Starts the stand-in on a free loopback port, points Root and the Facebook address at it, and
/// builds the program's HttpClients. The database in the test folder starts empty.
/// </summary>
public class StandInFixture : IDisposable
{
    public StandIn Server { get; }
    public string Root { get; }
    private int _users;

    public StandInFixture()
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, "seltavio.db"));
        int port = FreePort();
        Server = new StandIn(port);
        Server.Start();
        Root = $"http://localhost:{port}";
        UseStandIn();
    }

    /// <summary>Points the settings at the stand-in, with no proxy, and rebuilds the clients.</summary>
    public void UseStandIn()
    {
        Settings.Default.Root = Root;
        Settings.Default.FacebookUrl = Root + "/fb";
        Settings.Default.ProxyMode = 3;
        new HttpClientSet().InitalizeHttpClient();
    }

    public static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Adds a fresh account to the stand-in and signs in with it as WindowLogin does, so each
    /// test works on its own rows.
    /// </summary>
    public async Task<string> SignInNewUserAsync()
    {
        string userId = "test" + Interlocked.Increment(ref _users) + "-" + Guid.NewGuid().ToString("N")[..6];
        ((JArray)Server.Data["accounts"]!).Add(new JObject { ["account"] = userId + "@seltavio.test", ["password"] = "secret12", ["user_id"] = userId, ["level"] = 4 });
        FormUrlEncodedContent form = new(new Dictionary<string, string> { ["account"] = userId + "@seltavio.test", ["pw"] = "secret12" });
        HttpResponseMessage response = await GlobalVars.GlobalHcApp.PostAsync($"{Root}/applogin?v=1", form);
        JObject res = JObject.Parse(await response.Content.ReadAsStringAsync());
        Settings.Default.UserId = (string)res["data"]!["user_id"]!;
        Settings.Default.Token = (string)res["token"]!;
        Settings.Default.Level = (int)res["data"]!["level"]!;
        return userId;
    }

    /// <summary>Crawls the stand-in profiles with these slugs for the signed-in user.</summary>
    public async Task CrawlAsync(params string[] slugs)
    {
        foreach (string slug in slugs)
        {
            Assert.Equal(1, await new Crawling().CrawlingAsync(Root + "/fb/" + slug));
        }
    }

    public void Dispose() => Server.Stop();
}

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandInFixture>
{
}
