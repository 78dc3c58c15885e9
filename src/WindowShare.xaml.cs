/*
 * Shows profile records shared through the server, gated by membership level and a daily quota.
 * Access needs a level of 3 or lower and Settings.Default.Share turned on. The quota is the number
 * of rows the user crawled today in the local sp_facebook table, multiplied by 5 for level 1 or by
 * 10 otherwise, minus Settings.Default.ShareCount, the records already viewed. GetShareAsync posts
 * page, count and start to the server, replaces FbList with the returned records, charges them to
 * ShareCount and calls ShareEnable to redraw the status line. The fields _count, _curPage and
 * _start carry paging from one response into the next request.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Seltavio
{
    /// <summary>
    /// WindowShare.xaml 的交互逻辑
    /// </summary>
    public partial class WindowShare : Window
    {
        /// <summary>
        /// Rows for the grid; every successful fetch clears and refills this same collection, and
        /// ShareStop empties it.
        /// </summary>
        public ObservableCollection<FbProfile> FbList { get; set; }

        /// <summary>
        /// Page size sent with each request; the combo box sets it, and each non-empty response
        /// overwrites it with the count the server echoes back.
        /// </summary>
        private int _count = 100;

        /// <summary>
        /// Last page number the server reported; ButtonNext_Click asks for the page after it.
        /// </summary>
        private int _curPage = 1;

        /// <summary>
        /// Id of the first record in the last non-empty result, sent as start on every later
        /// request, including a refresh from page 1.
        /// </summary>
        private int _start = 0;

        public WindowShare()
        {
            InitializeComponent();
            // DataContext is the window itself, so bindings can reach FbList.
            this.DataContext = this;
            FbList = new();
            new SeltavioApp().ResetData();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                new ShowCount().InitShowCount(comboBoxCount);
                // Only a level of 3 or below with Share saved as on shows the enabled state;
                // anything else shows the stopped state, and the saved Share flag is left
                // unchanged.
                if (Settings.Default.Level <= 3 && Settings.Default.Share == true)
                {
                    ShareEnable();
                    Tip("共享已开启");
                }
                else
                {
                    ShareStop();
                    Tip("共享未开启，请先开启共享");
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ShareEnable()
        {
            try
            {
                int level = Settings.Default.Level;
                // Only level 4 is refused here, while GetShareAsync refuses any level above 3.
                if (level == 4)
                {
                    if (MessageBox.Show("非会员不支持共享，请升级会员使用", "无权限", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        new SeltavioApp().Upgrade();
                    }
                    // Whatever the answer to the upgrade prompt, sharing is switched off and
                    // saved, so Window_Loaded shows the stopped state next time.
                    Settings.Default.Share = false;
                    Settings.Default.Save();
                    checkBoxShare.IsChecked = false;
                }
                else
                {
                    checkBoxShare.Content = "停止共享";
                    Settings.Default.Share = true;
                    Settings.Default.Save();
                    // Setting IsChecked raises the box's Checked event only when the value
                    // actually changes.
                    checkBoxShare.IsChecked = true;
                    int crawlingCount = GetCrawlingCount();
                    // A count of -1 from a failed query falls into the else branch, the same as
                    // zero.
                    if (crawlingCount > 0)
                    {
                        int shareTimes = 5;
                        if (level == 1)
                        {
                            shareTimes = 5;
                        }
                        else
                        {
                            shareTimes = 10;
                        }
                        int shareCount = Settings.Default.ShareCount;
                        // Example: 20 rows crawled today at level 2 allow 200; with 150 already
                        // viewed, 50 remain. At level 1 the same 20 rows allow 100, so 150 viewed
                        // gives -50, which is shown as 0.
                        int leftShareCount = crawlingCount * shareTimes - shareCount;
                        if (leftShareCount < 0)
                        {
                            leftShareCount = 0;
                        }
                        textBlockStatus.Text = $"您今日已共享{crawlingCount}条，可查看{crawlingCount * shareTimes}条共享数据。已查看{shareCount}条，剩余{leftShareCount}条";
                    }
                    else
                    {
                        textBlockStatus.Text = "您今日没有共享，无法查看共享数据，请先爬取";
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ShareStop()
        {
            try
            {
                checkBoxShare.Content = "开启共享";
                textBlockStatus.Text = "共享未开启，请先开启共享";
                // Clears the visible records but leaves ShareCount and the paging fields
                // untouched.
                FbList.Clear();
                stackPanelIntro.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private int GetCrawlingCount()
        {
            try
            {
                // Single quotes are doubled so the id can sit inside the quoted SQL literal; a
                // null id becomes an empty string.
                string uID = (Settings.Default.UserId ?? string.Empty).Replace("'", "''");
                // new_time holds Unix seconds. Both sides are local dates, so "today" rolls over
                // at local midnight, as the share quota does.
                string sql = $"SELECT count(1) FROM sp_facebook WHERE user_id='{uID}' AND strftime('%Y-%m-%d', new_time, 'unixepoch', 'localtime')=DATE('now', 'localtime')";
                return new CelSqlite().Scalar(sql);
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                // Returning -1 makes callers treat an error like having crawled nothing:
                // ShareEnable tests for more than zero, and in GetShareAsync the quota comes out
                // at or below zero.
                return -1;
            }
        }

        /// <summary>
        /// Same as in WindowSettings: a non-modal tip owned by this window, with any failure
        /// ignored.
        /// </summary>
        public void Tip(string msg)
        {
            try
            {
                if (this != null)
                {
                    WindowTip windowTip = new(msg) { Owner = this };
                    windowTip.Show();
                }
            }
            catch (Exception) { }
        }

        private void ButtonRefreshShare_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Always asks for page 1 at the current page size, but still sends the start id
                // from the last result.
                GetShareAsync(1, _count);
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it, so this try/catch is the only
        /// handler for failures after the await.
        /// </summary>
        public async void GetShareAsync(int page, int count)
        {
            try
            {
                int level = Settings.Default.Level;
                if (level > 3)
                {
                    if (MessageBox.Show("非会员没有共享权限，请升级会员使用", "无权限", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        new SeltavioApp().Upgrade();
                    }
                    return;
                }
                if (Settings.Default.Share == false)
                {
                    // Answering Yes enables sharing and falls through to the quota check in the
                    // same call.
                    if (MessageBox.Show("没有开启共享，请先开启共享，确定要开启共享吗？", "共享开启", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        ShareEnable();
                        Tip("共享已开启");
                    }
                    else
                    {
                        return;
                    }
                }
                int shareTimes = 5;
                if (level == 1)
                {
                    shareTimes = 5;
                }
                else
                {
                    shareTimes = 10;
                }
                // Same quota that ShareEnable shows. For example, 3 rows crawled at level 1 give
                // 15; with 15 already viewed the result is 0 and the fetch is refused.
                int remainderShareCount = GetCrawlingCount() * shareTimes - Settings.Default.ShareCount;
                if (remainderShareCount <= 0)
                {
                    if (level == 1)
                    {
                        MessageBox.Show("今日共享名额已用完，请爬取或升级超级会员增加共享名额", "无共享名额", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        MessageBox.Show("今日共享名额已用完，请去爬取增加共享名额", "无共享名额", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return;
                }
                CelAppNet celAppNet = new CelAppNet();
                Hashtable hashtable = new Hashtable();
                hashtable.Add("page", page);
                hashtable.Add("count", count);
                hashtable.Add("start", _start);
                string jsonData = JsonConvert.SerializeObject(hashtable);
                // Only a return of 1 goes on to read celAppNet.Jo; any other value ends the method
                // without a message.
                int i = await celAppNet.PostAsync("getShare", jsonData);
                if (i == 1)
                {
                    Newtonsoft.Json.Linq.JObject jo = celAppNet.Jo;
                    if (jo != null)
                    {
                        int result = (int)jo["result"];
                        // Maps the server's result code to its handling; code 0 and any unlisted
                        // code show the same failure box.
                        Dictionary<int, Action> actions = new Dictionary<int, Action> {
                        { 0, () => MessageBox.Show("获取共享失败", "失败", MessageBoxButton.OK, MessageBoxImage.Warning)},
                        { 1, () => { FbList.Clear();
                            // FbList was cleared just above, so an empty data array leaves the
                            // grid empty and shows the no-data box.
                            foreach (Newtonsoft.Json.Linq.JToken jToken in jo["data"])
                            {
                                // Each field is copied as text from the record's key of the
                                // matching snake_case name.
                                FbList.Add(new()
                                {
                                    FbId = jToken["fb_id"].ToString(),
                                    Name = jToken["name"].ToString(),
                                    Phone = jToken["phone"].ToString(),
                                    Email = jToken["email"].ToString(),
                                    Address = jToken["address"].ToString(),
                                    Category = jToken["category"].ToString(),
                                    Websites = jToken["websites"].ToString(),
                                    Instagram = jToken["instagram"].ToString(),
                                    Twitter = jToken["twitter"].ToString(),
                                    Tiktok = jToken["tiktok"].ToString(),
                                    Youtube = jToken["youtube"].ToString(),
                                    Linkedin = jToken["linkedin"].ToString(),
                                    Line = jToken["line"].ToString(),
                                    Url = jToken["url"].ToString(),
                                    Introduction = jToken["introduction"].ToString()
                                });
                            }
                            // Only a non-empty result is charged: ShareCount grows by the number
                            // of records received and is saved, then ShareEnable recomputes the
                            // remaining figure in the status text.
                            if (FbList.Count > 0)
                            {
                                stackPanelIntro.Visibility = Visibility.Hidden;
                                Settings.Default.ShareCount += FbList.Count;
                                Settings.Default.Save();
                                ShareEnable();
                                // Paging state is taken from the response rather than from the
                                // request, and _start becomes the id of the first record received.
                                _curPage = (int)jo["page"];
                                _count = (int)jo["count"];
                                _start = (int)jo["data"][0]["id"];
                            }
                            else
                            {
                                MessageBox.Show("无共享数据", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        } }
                        };
                        // The fallback lambda runs for any result code that is missing from the
                        // map.
                        actions.GetValueOrDefault(result, () => MessageBox.Show("获取共享失败", "失败", MessageBoxButton.OK, MessageBoxImage.Warning)).Invoke();
                    }
                    else
                    {
                        MessageBox.Show("获取共享失败", "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                // The header shows a 1-based row number taken from the row's index.
                e.Row.Header = e.Row.GetIndex() + 1;
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ComboBoxCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Only changes the size used by the next request; the list is not fetched again.
                _count = new ShowCount().SelectShowCount(sender, e);
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void CheckBoxShare_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                ShareEnable();
                Tip("共享已开启");
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void CheckBoxShare_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Share is saved as off before ShareStop, which only resets the UI and clears the
                // list.
                Settings.Default.Share = false;
                Settings.Default.Save();
                ShareStop();
                Tip("共享已停用");
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Asks for the page after the last one reported, with the current size and start
                // id.
                int page = _curPage + 1;
                GetShareAsync(page, _count);
            }
            catch (Exception) { }
        }

        private void ButtonExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SelectedItem is null only when nothing is selected; if anything is, every
                // selected row is exported, not just the first.
                if (dataGridShare.SelectedItem != null)
                {
                    List<FbProfile> fbProfiles = new();
                    foreach (var item in dataGridShare.SelectedItems)
                    {
                        fbProfiles.Add((FbProfile)item);
                    }
                    // The export window is modal, so this window waits until it closes.
                    new WindowExport(fbProfiles) { Owner = this }.ShowDialog();
                }
                else
                {
                    MessageBox.Show("请先选择要导出的", "未选择", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                // Unlike the other handlers, a failure here is also shown to the user.
                MessageBox.Show($"导出失败：{ex.Message}", "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
