/*
 * Runs the sign-in window: it restores the saved account and password on load, checks the input
 * against regex patterns kept in the Conf setting, posts the credentials to the server's applogin
 * endpoint and turns the reply into either a tip or a successful sign-in. The login button and
 * Enter in the password box both go through the same Login method. On success the returned
 * account, token, user id and level are written to application settings, and the window is hidden
 * and kept in GlobalVars.GlobalWindowLogin. Closing this window shuts down the whole application.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;
using System.Net;

namespace Seltavio
{
    /// <summary>
    /// WindowLogin.xaml 的交互逻辑
    /// </summary>
    public partial class WindowLogin : Window
    {
        public WindowLogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the fields from saved settings. The password field is empty unless an earlier
        /// successful login stored it with the save-password box checked.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBoxAccount.Text = Properties.Settings.Default.Account;
                passwordBoxPassword.Password = Properties.Settings.Default.Password;
            }
            catch (Exception ex)
            {
                // Log lines take the form Namespace.Class.Method- ExceptionType：message, and every
                // handler in these windows uses the same pattern.
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Login();
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Enter in the password box logs in the same way as the button, and other keys are
        /// ignored.
        /// </summary>
        private void PasswordBoxPassword_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    Login();
                }
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Login checks the input locally, then sends the request and handles the reply. Every
        /// early return happens before the button is disabled, so rejected input leaves the button
        /// usable.
        /// </summary>
        private async void Login()
        {
            try
            {
                string acc = textBoxAccount.Text.Trim();
                if (string.IsNullOrEmpty(acc))
                {
                    Tip("请输入账号");
                    return;
                }
                // Conf must hold a JSON object with the account and password patterns. If it is
                // not an object or lacks a key, the cast or ToString throws and the outer catch
                // shows a generic failure.
                JObject jsonConf = (JObject)JsonConvert.DeserializeObject(Properties.Settings.Default.Conf);
                if (!Regex.IsMatch(acc, jsonConf["matchFbttAccount"].ToString()))
                {
                    Tip("账号格式错误");
                    return;
                }
                //获取密码
                string pw = passwordBoxPassword.Password.Trim();
                // The password is trimmed before the checks and the request, so leading or
                // trailing spaces are never sent or stored.
                if (string.IsNullOrEmpty(pw))
                {
                    Tip("请输入密码");
                    return;
                }
                if (!Regex.IsMatch(pw, jsonConf["matchFbttPw"].ToString()))
                {
                    Tip("密码格式错误");
                    return;
                }

                // The button shows a busy label and stays disabled while the request runs, so a
                // second click or Enter cannot start a parallel login. It is restored after the
                // reply is read and also in the catch.
                buttonLogin.Content = "登录中...";
                //禁用按钮
                buttonLogin.IsEnabled = false;
                string v = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                string reqUri = $"{Properties.Settings.Default.Root}/applogin?v={v}";
                FormUrlEncodedContent form = new(new Dictionary<string, string> { ["account"] = acc, ["pw"] = pw });

                // Sends through the shared client held in GlobalVars.GlobalHcApp rather than
                // creating one per login.
                HttpResponseMessage responseMsg = await GlobalVars.GlobalHcApp.PostAsync(reqUri, form);

                string res = await responseMsg.Content.ReadAsStringAsync();
                buttonLogin.Content = "登录";
                buttonLogin.IsEnabled = true;
                // Only a 200 reply is parsed. A 404 and every other status just show a tip.
                switch (responseMsg.StatusCode)
                {
                    case HttpStatusCode.OK:
                        if (res != null)
                        {
                            // A body that parses to anything other than a JSON object makes the
                            // cast throw, which ends in the outer catch.
                            JObject jsonRes = (JObject)JsonConvert.DeserializeObject(res);
                            if (jsonRes != null)
                            {
                                // result is the server's status code: 1 is success, 0 and 2 to 6
                                // map to specific messages, and any other value falls to the
                                // default tip.
                                switch ((int)jsonRes["result"])
                                {
                                    case 0:
                                        Tip("失败，账号异常");
                                        break;
                                    case 1:
                                        // The values from the reply overwrite the stored ones. If
                                        // level is not an integer, int.Parse throws after Account,
                                        // Token and UserId are set in memory but before Save runs,
                                        // and the outer catch reports failure.
                                        Properties.Settings.Default.Account = jsonRes["data"]["account"].ToString();
                                        Properties.Settings.Default.Token = jsonRes["token"].ToString();
                                        Properties.Settings.Default.UserId = jsonRes["data"]["user_id"].ToString();
                                        Properties.Settings.Default.Level = int.Parse(jsonRes["data"]["level"].ToString());
                                        //保存密码
                                        if (checkBoxSavePw.IsChecked == true)
                                        {
                                            // The checkbox state at the moment of a successful
                                            // login decides whether the password is kept.
                                            // Unchecking it clears a previously stored one.
                                            Properties.Settings.Default.Password = pw;
                                        }
                                        else
                                        {
                                            Properties.Settings.Default.Password = string.Empty;
                                        }
                                        // Persists every setting assigned above in one call.
                                        Properties.Settings.Default.Save();
                                        GlobalVars.GlobalWindowLogin = this;
                                        // The window is hidden, not closed, because closing it
                                        // would run Window_Closed and shut the application down.
                                        GlobalVars.GlobalWindowLogin.Hide();
                                        break;
                                    case 2:
                                        Tip("账号格式错误");
                                        break;
                                    case 3:
                                        Tip("账号不存在");
                                        break;
                                    case 4:
                                        Tip("密码格式错误");
                                        break;
                                    case 5:
                                        Tip("密码错误");
                                        break;
                                    case 6:
                                        Tip("密码连续错误5次以上，请过段时间再来");
                                        break;
                                    default:
                                        Tip("失败，请尝试重启软件或联系客服");
                                        break;
                                }
                            }
                            else
                            {
                                Tip("失败，账号异常");
                            }

                        }
                        else
                        {
                            Tip("失败，账号异常");
                        }
                        break;
                    case HttpStatusCode.NotFound:
                        Tip("失败，服务器异常");
                        break;
                    default:
                        Tip("失败，请尝试重启软件");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, from a bad Conf to a network error or a malformed reply, is logged,
                // and the button is re-enabled so the user can retry.
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                buttonLogin.Content = "登录";
                buttonLogin.IsEnabled = true;
                Tip("失败，请尝试重启软件");
            }
        }

        private void LinkResetPw_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens Root + /forgotpw in the default browser. UseShellExecute is what lets a
                // URL, rather than an executable, be started.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = Properties.Settings.Default.Root + "/forgotpw",
                    UseShellExecute = true,//是否使用操作系统shell启动
                    CreateNoWindow = false
                });
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
        private void LinkReg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Works like the reset link but opens Root + /r.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = Properties.Settings.Default.Root + "/r",
                    UseShellExecute = true,//是否使用操作系统shell启动
                    CreateNoWindow = false
                });
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Shows a non-modal tip owned by this window, so the tip stays in front of it and the
        /// login flow is not blocked. Any error while showing it is swallowed.
        /// </summary>
        public void Tip(string msg)
        {
            try
            {
                if (this != null)
                {
                    WindowTip windowTip = new WindowTip(msg);
                    windowTip.Owner = this;
                    windowTip.Show();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Ending the application here ties its lifetime to this window, so other code must
                // hide the window rather than close it to keep the program running.
                Application.Current.Shutdown();
            }
            catch (Exception)
            {
            }
        }

        private void LinkContactUs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowContactUs windowContactUs = new WindowContactUs();
                windowContactUs.Owner = this;
                // ShowDialog blocks input to the login window until the contact window is closed.
                windowContactUs.ShowDialog();
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
