/*
 * Builds the two shared clients in GlobalVars: GlobalHcApp for the program's server and GlobalHcFb
 * for Facebook pages. Both get the same proxy settings, but only GlobalHcFb has redirect following
 * turned off. InitalizeHttpClient has to run before any CelAppNet, Crawling or SeltavioApp
 * request. SetHcUserAgent changes only GlobalHcFb.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;

namespace Seltavio;

public class HttpClientSet
{
    /// <summary>
    /// 按代理模式创建两个HttpClient：1 系统代理，2 自定义代理，3 不使用代理
    /// </summary>
    public void InitalizeHttpClient()
    {
        try
        {
            GlobalVars.GlobalHcApp = new HttpClient(CreateHandler());
            HttpClientHandler fbHandler = CreateHandler();
            // 不跟随跳转，302（跳转登录页）交给爬取处理
            fbHandler.AllowAutoRedirect = false;
            GlobalVars.GlobalHcFb = new HttpClient(fbHandler);
            // Applies a User-Agent list that is already loaded to the new Facebook client; with an
            // empty list it does nothing.
            SetHcUserAgent();
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
        }
    }

    private static HttpClientHandler CreateHandler()
    {
        switch (Settings.Default.ProxyMode)
        {
            case 2:
                // Joins ProxyIp and ProxyPort as host:port, so host and 8080 give host:8080.
                // Credentials are set only when ProxyUser is non-empty.
                WebProxy proxy = new(Settings.Default.ProxyIp + ":" + Settings.Default.ProxyPort);
                if (!string.IsNullOrEmpty(Settings.Default.ProxyUser))
                {
                    proxy.Credentials = new NetworkCredential(Settings.Default.ProxyUser, Settings.Default.ProxyPw);
                }
                return new HttpClientHandler { UseProxy = true, Proxy = proxy };
            case 3:
                return new HttpClientHandler { UseProxy = false };
            // Mode 1 and any other value use the handler defaults, which pick up the system proxy.
            default:
                return new HttpClientHandler();
        }
    }

    /// <summary>
    /// 从服务器下发的列表中随机取一个User-Agent
    /// </summary>
    public void SetHcUserAgent()
    {
        try
        {
            if (GlobalVars.UserAgents.Count == 0)
            {
                return;
            }
            // Picks uniformly from the whole list, with a new Random on each call.
            string ua = GlobalVars.UserAgents[new Random().Next(GlobalVars.UserAgents.Count)];
            // Removing first makes each call replace the header instead of adding a second
            // User-Agent value.
            GlobalVars.GlobalHcFb.DefaultRequestHeaders.Remove("User-Agent");
            GlobalVars.GlobalHcFb.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", ua);
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
        }
    }
}
