/*
 * Groups program-level actions: loading User-Agents, checking for and installing updates, a
 * Facebook reachability test, the daily counter reset, uploading crawled rows, and opening the
 * login window or the upgrade page. Server calls go through CelAppNet and count as successful only
 * when PostAsync gives 1 and the reply's result is 1. CheckUpdateAsync has to run before Update,
 * because it stores the installer address that Update downloads. Failures are logged and turned
 * into 0, false or a no-op instead of being thrown.
 */
using System.Collections;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seltavio;

public class SeltavioApp
{
    /// <summary>
    /// 更新检测返回的安装包地址
    /// </summary>
    private string _updateUrl = string.Empty;

    /// <summary>
    /// 获取User-Agent列表
    /// </summary>
    public async Task GetUserAgentAsync()
    {
        try
        {
            CelAppNet net = new();
            // An empty Hashtable serializes to {}, so the request's data is an empty object.
            if (await net.PostAsync(PostAction.getUserAgent.ToString(), JsonConvert.SerializeObject(new Hashtable())) == 1 && (int)net.Jo![PostReturn.result.ToString()]! == 1)
            {
                // Replaces the whole list, then puts a random entry on GlobalHcFb right away.
                GlobalVars.UserAgents = net.Jo["data"]!.Select(t => t.ToString()).ToList();
                new HttpClientSet().SetHcUserAgent();
            }
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
        }
    }

    /// <summary>
    /// 检测更新：1 已是最新，2 提示更新，3 必须更新，4 静默更新，0 检测失败
    /// </summary>
    public async Task<int> CheckUpdateAsync()
    {
        try
        {
            CelAppNet net = new();
            if (await net.PostAsync(PostAction.checkUpdate.ToString(), JsonConvert.SerializeObject(new Hashtable())) == 1 && (int)net.Jo![PostReturn.result.ToString()]! == 1)
            {
                Version latest = new(net.Jo["version"]!.ToString());
                if (latest <= Assembly.GetExecutingAssembly().GetName().Version!)
                {
                    return 1;
                }
                _updateUrl = net.Jo["url"]!.ToString();
                // mode is passed through as the server sends it; the 2/3/4 meanings come from the
                // summary above.
                return (int)net.Jo["mode"]!;
            }
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
        }
        return 0;
    }

    /// <summary>
    /// 下载安装包并运行，失败返回false
    /// </summary>
    public bool Update()
    {
        try
        {
            // The download runs on the thread pool, and the calling thread waits until the whole
            // file is in memory.
            byte[] bytes = Task.Run(() => GlobalVars.GlobalHcApp.GetByteArrayAsync(_updateUrl)).Result;
            // The installer keeps the last segment of its URL as its name in the temp folder:
            // …/download/setup.exe becomes setup.exe there. An existing file of that name is
            // overwritten.
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_updateUrl).LocalPath));
            File.WriteAllBytes(path, bytes);
            // UseShellExecute lets the shell open the file by its type.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 访问Facebook，返回状态码，无响应返回0
    /// </summary>
    public async Task<int> TestNetAsync()
    {
        try
        {
            HttpResponseMessage responseMsg = await GlobalVars.GlobalHcFb.GetAsync(Settings.Default.FacebookUrl);
            // Any status comes back as is, including 302, because GlobalHcFb does not follow
            // redirects. Only a request that throws gives 0.
            return (int)responseMsg.StatusCode;
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// 新的一天（本地日期）清零爬取、共享和导出计数
    /// </summary>
    public void ResetData()
    {
        try
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Compares the date text, so any change of the local date, including moving the clock
            // back, clears the counters.
            if (Settings.Default.DataDate != today)
            {
                Settings.Default.CrawlingCount = 0;
                Settings.Default.ShareCount = 0;
                Settings.Default.ExportCount = 0;
                Settings.Default.DataDate = today;
                Settings.Default.Save();
            }
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
        }
    }

    /// <summary>
    /// 上传本用户未上传的爬取数据，服务器返回成功后标记已上传
    /// </summary>
    public async Task UploadAsync()
    {
        try
        {
            JArray rows = [];
            // Because rows are read in ascending id order, this ends up as the largest id sent.
            long maxId = 0;
            CelSqlite celSqlite = new();
            celSqlite.Query("SELECT id, fb_id, name, email, phone, address, category, websites, instagram, twitter, tiktok, youtube, linkedin, line, whatsapp, url, introduction FROM sp_facebook WHERE user_id=@user_id AND uploaded=0 ORDER BY id", reader =>
            {
                while (reader.Read())
                {
                    JObject row = [];
                    // Column 0 (id) is left out of the payload. Every other column becomes a
                    // string value keyed by its column name.
                    for (int i = 1; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader[i].ToString();
                    }
                    rows.Add(row);
                    maxId = reader.GetInt64(0);
                }
            }, new SQLiteParameter("@user_id", Settings.Default.UserId));
            // With nothing to send, no request is made.
            if (rows.Count == 0)
            {
                return;
            }
            CelAppNet net = new();
            string jsonStr = new JObject { ["rows"] = rows }.ToString();
            if (await net.PostAsync(PostAction.upload.ToString(), jsonStr) == 1 && (int)net.Jo![PostReturn.result.ToString()]! == 1)
            {
                // id<=maxId marks only the rows that were sent. Rows a crawl saves while the
                // upload is waiting get larger ids and wait for the next call.
                celSqlite.Excute("UPDATE sp_facebook SET uploaded=1 WHERE user_id=@user_id AND uploaded=0 AND id<=@id", new SQLiteParameter("@user_id", Settings.Default.UserId), new SQLiteParameter("@id", maxId));
            }
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
        }
    }

    /// <summary>
    /// 显示登录窗口，已登录过则复用隐藏的登录窗口
    /// </summary>
    public void ShowLoginDialog()
    {
        // The login window is created once and kept in GlobalVars. ShowDialog blocks until it
        // closes.
        GlobalVars.GlobalWindowLogin ??= new WindowLogin();
        GlobalVars.GlobalWindowLogin.ShowDialog();
    }

    /// <summary>
    /// 打开升级会员页
    /// </summary>
    public void Upgrade()
    {
        try
        {
            // Opens Root + "/upgrade" in the default browser through the shell.
            Process.Start(new ProcessStartInfo
            {
                FileName = Settings.Default.Root + "/upgrade",
                UseShellExecute = true,
                CreateNoWindow = false
            });
        }
        catch (Exception ex)
        {
            new Log().Error(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
        }
    }
}
