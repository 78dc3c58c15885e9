/*
 * Sends one action to the server at Root + "/app". The action name, the saved UserId and Token,
 * and the caller's JSON are wrapped in one envelope. A 200 reply is parsed and left in Jo for the
 * caller to read.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Seltavio;

/// <summary>
/// 向软件服务器（Settings.Root）发送动作
/// </summary>
public class CelAppNet
{
    /// <summary>
    /// 服务器返回的JSON
    /// </summary>
    public JObject? Jo { get; set; }

    /// <summary>
    /// 带上登录的UserId和Token发送，服务器返回200且为JSON时返回1，否则返回0
    /// </summary>
    public async Task<int> PostAsync(string action, string json)
    {
        try
        {
            // json must be the text of a JSON object; anything else makes JObject.Parse throw, and
            // the catch turns that into 0.
            JObject body = new()
            {
                ["action"] = action,
                ["user_id"] = Settings.Default.UserId,
                ["token"] = Settings.Default.Token,
                ["data"] = JObject.Parse(json)
            };
            using StringContent content = new(body.ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage responseMsg = await GlobalVars.GlobalHcApp.PostAsync(Settings.Default.Root + "/app", content);
            if (responseMsg.StatusCode != HttpStatusCode.OK)
            {
                return 0;
            }
            // Jo is replaced only on a 200 reply. After a 0 it still holds the previous reply, or
            // null, so callers check the return value before reading it.
            Jo = JObject.Parse(await responseMsg.Content.ReadAsStringAsync());
            return 1;
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + action + " " + ex.GetType().ToString() + "：" + ex.Message);
            return 0;
        }
    }
}
