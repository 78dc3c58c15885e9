using System.Net.Http;

namespace Seltavio;

public static class GlobalVars
{
    /// <summary>
    /// 访问软件服务器（Settings.Root）的HttpClient，由HttpClientSet创建
    /// </summary>
    public static HttpClient GlobalHcApp = null!;

    /// <summary>
    /// 访问Facebook页面的HttpClient，不跟随跳转
    /// </summary>
    public static HttpClient GlobalHcFb = null!;

    /// <summary>
    /// 登录后隐藏的登录窗口，退出账号时再次显示
    /// </summary>
    public static WindowLogin? GlobalWindowLogin;

    /// <summary>
    /// 服务器下发的User-Agent列表
    /// </summary>
    public static List<string> UserAgents = [];
}
