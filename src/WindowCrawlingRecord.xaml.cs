/*
 * Shows the current user's crawled profile records from the local SQLite table sp_facebook in a
 * paged grid, and lets the user export, delete or clear them. Every load goes through
 * GetCrawlingRecord, which first counts the user's rows to set the paging state and the total
 * label, then clears FbList and refills it with one page, newest first. The fields _total,
 * _curPage and _count hold that shared paging state. The First, Prev, Next, Last and page-box
 * handlers read it to choose the next page, while the delete, clear and page-size handlers reload
 * from page 1. Every event handler catches its exceptions and writes them to Log, and some also
 * show a tip or a message box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seltavio
{
    /// <summary>
    /// WindowCrawlingRecord.xaml 的交互逻辑
    /// </summary>
    public partial class WindowCrawlingRecord : Window
    {
        /// <summary>
        /// Row count from the last count query that returned more than zero rows. It is not updated
        /// when the count is zero, so it can keep an older value. The page-bound checks divide it
        /// by _count.
        /// </summary>
        public int _total;

        /// <summary>
        /// One-based number of the page shown now. It is set only inside the count callback, and
        /// only when rows exist.
        /// </summary>
        public int _curPage = 1;

        /// <summary>
        /// Page size. It starts at 100, is replaced by the page-size combo box, and is used both as
        /// the SQL LIMIT and as the divisor for the page count.
        /// </summary>
        public int _count = 100;

        /// <summary>
        /// Rows bound to the grid. Every load refills this same instance in place.
        /// </summary>
        public ObservableCollection<FbProfile> FbList { get; set; }

        public WindowCrawlingRecord()
        {
            InitializeComponent();

            // FbList is a plain property that raises no change notice, so it is assigned once,
            // before the data context, and only cleared and refilled afterwards. Swapping in a new
            // collection would not reach the grid.
            FbList = new ObservableCollection<FbProfile>();

            // The window is its own binding source, so the XAML bindings resolve FbList and other
            // public members against this instance.
            this.DataContext = this;
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal by doubling each single quote. A
        /// null becomes an empty string, so for example O'Neil becomes O''Neil. Every user id and
        /// fb_id placed into SQL text in this class goes through here.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                //显示条数
                ShowCount showCount = new ShowCount();
                // Fills the page-size combo box before the first load. The first load still uses
                // the default _count of 100.
                showCount.InitShowCount(comboBoxCount);

                SeltavioApp app = new SeltavioApp();
                // Its result is not kept, so the first data load runs right after this call
                // returns.
                app.UploadAsync();

                //加载数据
                GetCrawlingRecord(1, _count);
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 行序号绑定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                // GetIndex is zero-based within the rows now in the grid, so the header numbering
                // starts at 1 on every page rather than continuing across pages.
                e.Row.Header = e.Row.GetIndex() + 1;
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 刷新采集记录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonRefreshCrawlRecord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A refresh always returns to page 1 but keeps the current page size.
                GetCrawlingRecord(1, _count);
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Loads one page of the user's records into FbList. The page is one-based and the count is
        /// the page size. The count query runs first and sets the paging fields and labels. Then
        /// the list is cleared and refilled from the page query, with phone and email masked when
        /// the settings ask for it.
        /// </summary>
        private void GetCrawlingRecord(int page, int count)
        {
            try
            {
                string userId = SqlText(Settings.Default.UserId);

                // The count is filtered by the same user id as the page query, so the total and
                // the page bounds describe only this user's rows.
                string count_sql = string.Format("SELECT count(1) AS total FROM sp_facebook WHERE user_id='{0}'", userId);
                CelSqlite celSqlite = new CelSqlite();

                celSqlite.Scalar(count_sql, rows =>
                {
                    // With zero rows, the paging fields and the page box keep their previous
                    // values. Only the pager is disabled and the total label updated.
                    if (rows > 0)
                    {
                        _total = rows;
                        _curPage = page;
                        _count = count;

                        textBoxCurrentPage.Text = page.ToString();

                        // The pager is enabled only when more rows exist than fit on one page. For
                        // example, 250 rows with a count of 100 enables it, and 80 rows does not.
                        if (rows > count)
                        {
                            wrapPanelPaging.IsEnabled = true;
                        }
                        else
                        {
                            wrapPanelPaging.IsEnabled = false;
                        }
                    }
                    else
                    {
                        wrapPanelPaging.IsEnabled = false;
                    }
                    textBlockTotal.Text = "共" + rows.ToString() + "条";
                });

                // This turns the one-based page into a row offset. Page 3 with a count of 100
                // gives an offset of 200, so the query reads LIMIT 200, 100. A page of 0 or less
                // would give a negative offset, so it is held at 0.
                int start = (page - 1) * count;
                if (start < 0)
                {
                    start = 0;
                }

                // new_time is read as Unix seconds and converted to local date-time text for
                // display. The rows are sorted by it descending, so the newest crawl comes first.
                string sql = string.Format("SELECT fb_id, name, email, phone, address, category, websites, instagram, twitter, tiktok, youtube, linkedin, line, url, introduction, datetime(new_time, 'unixepoch', 'localtime') AS crawling_time FROM sp_facebook WHERE user_id='{0}' ORDER BY new_time DESC LIMIT {1}, {2}", userId, start, count);
                // The list is emptied before the query, so a page with no rows leaves the grid
                // empty instead of showing the previous page.
                FbList.Clear();
                celSqlite.Query(sql, reader =>
                {
                    if (reader.HasRows)
                    {
                        // Conf is parsed as a JSON object only when rows exist. Its hideData flag,
                        // together with Level 4, decides whether contact data is masked.
                        JObject jo = (JObject)JsonConvert.DeserializeObject(Settings.Default.Conf);
                        if (Settings.Default.Level == 4 && (bool)jo["hideData"])
                        {
                            while (reader.Read())
                            {
                                // This replaces only the first three characters that have at least
                                // four before them. For example, 13812345678 becomes 1381***5678.
                                // A phone of fewer than seven characters has no match and is shown
                                // unchanged.
                                string star_phone = new System.Text.RegularExpressions.Regex("(?<=.{4}).{3}").Replace(reader["phone"].ToString(), "***", 1);
                                string star_email = new System.Text.RegularExpressions.Regex(".{3}@").Replace(reader["email"].ToString(), "***@", 1);
                                FbList.Add(new FbProfile
                                {
                                    FbId = reader["fb_id"].ToString(),
                                    Name = reader["name"].ToString(),
                                    Phone = star_phone,
                                    Email = star_email,
                                    Address = reader["address"].ToString(),
                                    Category = reader["category"].ToString(),
                                    Websites = reader["websites"].ToString(),
                                    Instagram = reader["instagram"].ToString(),
                                    Twitter = reader["twitter"].ToString(),
                                    Tiktok = reader["tiktok"].ToString(),
                                    Youtube = reader["youtube"].ToString(),
                                    Linkedin = reader["linkedin"].ToString(),
                                    Line = reader["line"].ToString(),
                                    Url = reader["url"].ToString(),
                                    Introduction = reader["introduction"].ToString(),
                                    CrawlingTime = reader["crawling_time"].ToString()
                                });
                            }
                        }
                        else
						{
                            // The unmasked branch copies every column as text, in the same shape
                            // as the masked branch.
                            while (reader.Read())
                            {
                                FbList.Add(new FbProfile
                                {
                                    FbId = reader["fb_id"].ToString(),
                                    Name = reader["name"].ToString(),
                                    Phone = reader["phone"].ToString(),
                                    Email = reader["email"].ToString(),
                                    Address = reader["address"].ToString(),
                                    Category = reader["category"].ToString(),
                                    Websites = reader["websites"].ToString(),
                                    Instagram = reader["instagram"].ToString(),
                                    Twitter = reader["twitter"].ToString(),
                                    Tiktok = reader["tiktok"].ToString(),
                                    Youtube = reader["youtube"].ToString(),
                                    Linkedin = reader["linkedin"].ToString(),
                                    Line = reader["line"].ToString(),
                                    Url = reader["url"].ToString(),
                                    Introduction = reader["introduction"].ToString(),
                                    CrawlingTime = reader["crawling_time"].ToString()
                                });
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 导出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null SelectedItem means nothing is selected. Otherwise all of SelectedItems,
                // not only the focused row, are exported.
                if (dataGridCrawlRecord.SelectedItem != null)
                {
                    List<FbProfile> fbProfiles = new List<FbProfile>();
                    foreach (object obj in dataGridCrawlRecord.SelectedItems)
                    {
                        fbProfiles.Add((FbProfile)obj);
                    }

                    // ShowDialog keeps this window blocked until the export window closes. The
                    // export window receives a separate list holding the selected profiles.
                    new WindowExport(fbProfiles)
                    {
                       Owner = this
                    }.ShowDialog();
                }
                else
                {
                    MessageBox.Show("请先选择要导出的", "未选择", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);

                MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataGridCrawlRecord.SelectedItem != null)
                {
                    // Nothing is deleted unless the user answers Yes.
                    if (MessageBox.Show("确定要删除吗？", "删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        string userId = SqlText(Settings.Default.UserId);

                        // Deletion is limited to the selected rows of the current user.
                        IList profiles = dataGridCrawlRecord.SelectedItems;

                        string sql = string.Format("DELETE FROM sp_facebook WHERE user_id='{0}' AND fb_id IN(", userId);
                        foreach (var profile in profiles)
                        {
                            // Each id is escaped and quoted, followed by a comma. For the ids a
                            // and b, the text becomes IN('a','b', before the trim below.
                            sql += "'" + SqlText((profile as FbProfile).FbId) + "',";
                        }
                        // This removes the trailing comma left after the last id, so the list
                        // closes as IN('a','b').
                        sql = sql.TrimEnd(',');
                        sql += ")";

                        CelSqlite celSqlite = new CelSqlite();
                        // Success is judged by the returned count being above zero. A reload
                        // happens only on success.
                        if (celSqlite.Excute(sql) > 0)
                        {
                            Tip("删除成功");

                            // The reload takes its page size from the combo box's selected value
                            // rather than from _count, and it returns to page 1.
                            int count = int.Parse(comboBoxCount.SelectedValue.ToString());
                            GetCrawlingRecord(1, count);
                        }
                        else
                        {
                            Tip("删除失败");
                        }
                    }
                }
                else
                {
                    MessageBox.Show("请先选择要删除的", "未选择", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("删除失败：" + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows a short tip window owned by this window and does not wait for it. Any exception
        /// while showing it is discarded.
        /// </summary>
        public void Tip(string msg)
        {
            try
            {
                if (this != null)
                {
                    new WindowTip(msg)
                    {
                        Owner = this
                    }.Show();
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// 自定义显示时间弹窗
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="time"></param>
        public void Tip(string msg, int time)
        {
            try
            {
                if (this != null)
                {
                    new WindowTip(msg, time)
                    {
                        Owner = this
                    }.Show();
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 分页-首页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonFirst_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //判断当前页是否为第1页
                if (_curPage == 1)
                {
                    Tip("已是第1页");
                    return;
                }

                // Reloads page 1 only when another page is shown, so repeated clicks on page 1 do
                // not query again.
                GetCrawlingRecord(1, _count);
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 分页-上页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonPrev_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The lower bound is page 1. On page 1 the previous page would be 0, so only a tip
                // is shown.
                int prev = _curPage - 1;
                if (prev > 0)
                {
                    GetCrawlingRecord(prev, _count);
                }
                else
                {
                    Tip("已是第1页");
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("错误");
            }
        }

        #region 指定页跳转
        private void TextBoxCurrentPage_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Only the Enter key submits the typed page. Other keys pass through.
                if (e.Key == Key.Enter)
                {
                    string cp = textBoxCurrentPage.Text.Trim();
                    // Accepts only a positive whole number without a leading zero, so 0, -1, 01
                    // and 2a are rejected. A number too long for int makes int.Parse throw, which
                    // the catch below logs and reports.
                    if (Regex.IsMatch(cp, @"^[1-9]\d*$"))
                    {
                        if (int.Parse(cp) == _curPage)
                        {
                            // Typing the page already shown does not reload. It only shows a brief
                            // tip.
                            Tip("完成", 1);
                        }
                        else
                        {
                            // For example, 250 rows with 100 per page gives ceil(2.5) = 3 pages.
                            int total_page = (int)Math.Ceiling((double)_total / _count);
                            if (int.Parse(cp) > total_page)
                            {
                                Tip("最多" + total_page.ToString() + "页");
                            }
                            else
                            {
                                GetCrawlingRecord(int.Parse(cp), _count);
                            }
                        }
                    }
                    else
                    {
                        Tip("请输入正确的页码");
                    }
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("错误");
            }
        }
        #endregion

        /// <summary>
        /// 分页-下页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int next = _curPage + 1;

                // The next page is allowed only up to the page count. With 250 rows and a count of
                // 100, page 3 is the last page and Next shows a tip instead.
                int total_page = (int)Math.Ceiling((double)_total / _count);
                if (next > total_page)
                {
                    Tip("已是最后一页");
                }
                else
                {
                    GetCrawlingRecord(next, _count);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("错误");
            }
        }

        /// <summary>
        /// 末页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonLast_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The last page number is worked out the same way as in Next and the page box.
                // With 250 rows and 100 per page, it jumps to page 3.
                int total_page = (int)Math.Ceiling((double)_total / _count);

                // The greater-than-or-equal test also covers a current page left above a page
                // count that has since shrunk. In that case only a tip is shown.
                if (_curPage >= total_page)
                {
                    Tip("已是最后一页");
                }
                else
                {
                    GetCrawlingRecord(total_page, _count);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("错误");
            }
        }

        /// <summary>
        /// 删除无任何联系方式的数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonClearinvalidData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string userId = SqlText(Settings.Default.UserId);

                // This deletes the current user's rows whose score is below 1. The score column
                // decides which rows count as empty.
                string sql = string.Format("DELETE FROM sp_facebook WHERE user_id='{0}' AND score<1", userId);

                CelSqlite celSqlite = new CelSqlite();
                // The returned count is both the success test and the number shown in the tip.
                int rows = celSqlite.Excute(sql);
                if (rows > 0)
                {
                    Tip("成功清理" + rows.ToString() + "条无任何联系方式的数据");

                    // Reloads only when something was deleted, keeping the current page size and
                    // returning to page 1.
                    GetCrawlingRecord(1, _count);
                }
                else
                {
                    Tip("无效数据已清理完全");
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 选择每页显示条数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBoxCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ShowCount showCount = new ShowCount();
                // The new page size comes from ShowCount and is stored before the reload, so later
                // paging uses it.
                _count = showCount.SelectShowCount(sender, e);

                // The reload goes back to page 1 because the old page number describes a different
                // offset under the new size.
                GetCrawlingRecord(1, _count);
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
