/*
 * Lets the user choose how network traffic is proxied and test that choice. Settings hold
 * ProxyMode 1 for the system proxy, 2 for a user-entered server with optional credentials and 3
 * for no proxy, along with the server fields. On load the window shows the stored mode and fields
 * and disables Save, and any radio or text change enables it again. Save checks and stores the
 * choice, also sends a user-entered proxy to the server, then rebuilds the HTTP clients and
 * closes. The test link builds a throwaway client from the current, possibly unsaved, choices and
 * requests a fixed public URL.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Seltavio
{
    /// <summary>
    /// WindowProxy.xaml 的交互逻辑
    /// </summary>
    public partial class WindowProxy : Window
    {
        public WindowProxy()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any stored value other than 1, 2 or 3 is shown as the system proxy. gridUser,
                // which holds the server fields, is visible only for mode 2.
                switch (Properties.Settings.Default.ProxyMode)
                {
                    case 1:
                        radioButtonSystem.IsChecked = true;
                        gridUser.Visibility = Visibility.Collapsed;
                        break;
                    case 2:
                        radioButtonUser.IsChecked = true;
                        gridUser.Visibility = Visibility.Visible;
                        break;
                    case 3:
                        radioButtonNoProxy.IsChecked = true;
                        gridUser.Visibility = Visibility.Collapsed;
                        break;
                    default:
                        radioButtonSystem.IsChecked = true;
                        gridUser.Visibility = Visibility.Collapsed;
                        break;
                }
                // The server fields are filled whatever the mode, so switching to the user-entered
                // option shows the last saved values.
                textBoxProxyIp.Text = Properties.Settings.Default.ProxyIp;
                textBoxProxyPort.Text = Properties.Settings.Default.ProxyPort;
                textBoxProxyUser.Text = Properties.Settings.Default.ProxyUser;
                textBoxProxyPw.Text = Properties.Settings.Default.ProxyPw;
                //保存按钮不可用
                if(buttonSave != null)
                {
                    // Setting the radio button and text boxes above fires their Checked and
                    // TextChanged handlers, which enable Save. Disabling it last keeps Save off
                    // until the user actually changes something.
                    buttonSave.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// The three Checked handlers differ only in whether gridUser is shown. The null checks
        /// matter because a radio button checked in markup fires Checked during
        /// InitializeComponent, before later named elements are assigned.
        /// </summary>
        private void RadioButtonNoProxy_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                //保存按钮可用
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = true;
                }
                if (gridUser != null)
                {
                    gridUser.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void RadioButtonSystem_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                //保存按钮可用
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = true;
                }
                if (gridUser != null)
                {
                    gridUser.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void RadioButtonUser_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                //保存按钮可用
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = true;
                }
                //背景框分组展开
                if (gridUser != null)
                {
                    gridUser.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Only the user-entered mode is checked: server and port must be non-empty after trimming,
        /// while user and password may be empty. A failed check returns early, so the window stays
        /// open and nothing is saved.
        /// </summary>
        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((bool)radioButtonUser.IsChecked)
                {
                    string ip = textBoxProxyIp.Text.Trim();
                    if (string.IsNullOrEmpty(ip))
                    {
                        Tip("服务器地址不能为空");
                        return;
                    }
                    string port = textBoxProxyPort.Text.Trim();
                    if (string.IsNullOrEmpty(port))
                    {
                        Tip("代理端口不能为空");
                        return;
                    }
                    string user = textBoxProxyUser.Text.Trim();
                    string pw = textBoxProxyPw.Text.Trim();

                    Properties.Settings.Default.ProxyIp = ip;
                    Properties.Settings.Default.ProxyPort = port;
                    Properties.Settings.Default.ProxyUser = user;
                    Properties.Settings.Default.ProxyPw = pw;
                    Properties.Settings.Default.ProxyMode = 2;
                    Properties.Settings.Default.Save();

                    //数据库也保存一份
                    CelAppNet celHttp = new CelAppNet();
                    // A copy is also posted to saveProxy as a JSON object with the keys ip, port,
                    // acc and pw. Here acc carries the user name.
                    System.Collections.Hashtable dic = new System.Collections.Hashtable();
                    dic.Add("ip", ip);
                    dic.Add("port", port);
                    dic.Add("acc", user);
                    dic.Add("pw", pw);

                    celHttp.PostAsync("saveProxy", Newtonsoft.Json.JsonConvert.SerializeObject(dic));
                }
                else if ((bool)radioButtonNoProxy.IsChecked)
                {
                    // Choosing no proxy or the system proxy changes only the mode. The stored
                    // server fields are kept for a later switch back.
                    Properties.Settings.Default.ProxyMode = 3;
                    Properties.Settings.Default.Save();
                }
                else
                {
                    Properties.Settings.Default.ProxyMode = 1;
                    Properties.Settings.Default.Save();
                }
                // Runs only after the new mode is saved, whichever branch was taken, and before
                // the window closes.
                new HttpClientSet().InitalizeHttpClient();
                this.Close();
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }


        /// <summary>
        /// Shows a non-modal tip owned by this window, and errors while showing it are ignored.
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

        /// <summary>
        /// Tests the choices currently selected in the window, not the saved ones, so the user can
        /// try a proxy before saving it.
        /// </summary>
        private async void HyperlinkTestNet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HttpClientHandler httpClientHandler;
                if ((bool)radioButtonUser.IsChecked)
                {
                    string ip = textBoxProxyIp.Text.Trim();
                    if (string.IsNullOrEmpty(ip))
                    {
                        Tip("服务器地址不能为空");
                        return;
                    }
                    string port = textBoxProxyPort.Text.Trim();
                    if (string.IsNullOrEmpty(port))
                    {
                        Tip("代理端口不能为空");
                        return;
                    }
                    string user = textBoxProxyUser.Text.Trim();
                    string pw = textBoxProxyPw.Text.Trim();
                    
                    string url = ip + ":" + port;
                    WebProxy proxy;
                    if (string.IsNullOrEmpty(user))
                    {
                        proxy = new WebProxy(url);
                    }
                    else
                    {
                        NetworkCredential credential = new NetworkCredential(user, pw);
                        proxy = new WebProxy(url)
                        {
                            Credentials = credential,
                        };
                    }

                    httpClientHandler = new HttpClientHandler()
                    {
                        UseProxy = true,
                        Proxy = proxy
                    };
                }
                else if ((bool)radioButtonNoProxy.IsChecked)
                {
                    httpClientHandler = new HttpClientHandler()
                    {
                        UseProxy = false,
                        Proxy = null
                    };
                }
                else
                {
                    // A default handler uses the system proxy, which matches mode 1.
                    httpClientHandler = new HttpClientHandler();
                }
                using HttpClient httpClient = new HttpClient(httpClientHandler);
                // The test indicator is shown while the request runs and is hidden on every path,
                // including both catch blocks.
                gridTestNet.Visibility = Visibility.Visible;
                string reqUri = "https://www.google.com";
                using HttpResponseMessage responseMsg = await httpClient.GetAsync(reqUri);
                gridTestNet.Visibility = Visibility.Hidden;
                // Only status 200 counts as working, and any other status code is reported as
                // unavailable.
                if (responseMsg.StatusCode == HttpStatusCode.OK)
                {
                    MessageBox.Show("网络正常", "网络状态", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("网络不可用", "网络状态", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (HttpRequestException ex)
            {
                // A connection or proxy failure raises HttpRequestException, and it is handled the
                // same way as any other error.
                gridTestNet.Visibility = Visibility.Hidden;
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("网络不可用", "网络状态", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                gridTestNet.Visibility = Visibility.Hidden;
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("网络不可用", "网络状态", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shared by the proxy text boxes, so any edit enables Save.
        /// </summary>
        private void TextBoxProxy_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
