/*
 * Lets the user choose which profile fields to export, then writes the FbProfile list it was given
 * to an .xlsx worksheet or a comma-joined text file. The constructor and Window_Loaded seed the
 * level, the export count and the checkbox choices from Properties.Settings, and
 * GetExportCountAsync then replaces level and count with the server's values. ButtonExport_Click
 * requires at least one checked box before ExportFile runs. ExportFile takes a per-export record
 * cap from the level, refuses when the count has reached that level's limit, saves the choices,
 * writes the file, adds the written records to the stored count and reports them through
 * SaveExportCountAsync. Every handler catches and logs its own exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Microsoft.Win32;
using ClosedXML.Excel;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Office2010.CustomUI;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DocumentFormat.OpenXml.Math;

namespace Seltavio
{
    public partial class WindowExport : Window
    {
        /// <summary>
        /// Records to export, in the order they are written; the caller's list replaces this empty
        /// default in the constructor.
        /// </summary>
        public List<FbProfile> _exportData = new List<FbProfile>();
        /// <summary>
        /// Records already counted against the quota; ExportFile compares it with the level's limit
        /// and adds each export's written records to it.
        /// </summary>
        public int _exportCount;
        /// <summary>
        /// Membership level that selects the quota in ExportFile; 4 and any value other than 1 to 3
        /// refuse export, and the constructor overwrites this default from settings.
        /// </summary>
        public int _level = 4;
        /// <summary>
        /// Most records one export may write; ExportFile sets it to 100, 1000 or 10000 for levels 1
        /// to 3 before any file is written.
        /// </summary>
        public int _singleExportCount = 100;
        public WindowExport(List<FbProfile> exportData)
        {
            // Must run first so the named checkboxes exist before Window_Loaded reads or writes
            // them.
            InitializeComponent();

            _exportData = exportData;
            // Locally stored values are used until GetExportCountAsync gets a reply, so an export
            // started before that reply is checked against them.
            _level = Properties.Settings.Default.Level;
            _exportCount = Properties.Settings.Default.ExportCount;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Restores the field choices from the last accepted export, which SaveExportConf
                // stored.
                checkBoxName.IsChecked = Properties.Settings.Default.ExportName;
                checkBoxPhone.IsChecked = Properties.Settings.Default.ExportPhone;
                checkBoxEmail.IsChecked = Properties.Settings.Default.ExportEmail;
                checkBoxAddress.IsChecked = Properties.Settings.Default.ExportAddress;
                checkBoxWebsites.IsChecked = Properties.Settings.Default.ExportWebsites;
                checkBoxInstagram.IsChecked = Properties.Settings.Default.ExportInstagram;
                checkBoxTwitter.IsChecked = Properties.Settings.Default.ExportTwitter;
                checkBoxTiktok.IsChecked = Properties.Settings.Default.ExportTiktok;
                checkBoxYoutube.IsChecked = Properties.Settings.Default.ExportYoutube;
                checkBoxLinkedin.IsChecked = Properties.Settings.Default.ExportLinkedin;
                checkBoxLine.IsChecked = Properties.Settings.Default.ExportLine;
                checkBoxWhatsApp.IsChecked = Properties.Settings.Default.ExportWhatsApp;
                checkBoxCategory.IsChecked = Properties.Settings.Default.ExportCategory;
                checkBoxUrl.IsChecked = Properties.Settings.Default.ExportUrl;
                checkBoxIntroduction.IsChecked = Properties.Settings.Default.ExportIntroduction;
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }

            // Not awaited, so the window shows at once and the server values arrive later; a
            // failed request leaves the stored settings in force.
            GetExportCountAsync();
        }
        /// <summary>
        /// Asks the server for the current level and export count and copies them into both the
        /// fields and the stored settings. Nothing changes unless PostAsync returns 1 and the
        /// reply's result field is also 1.
        /// </summary>
        async void GetExportCountAsync()
        {
            try
            {
                CelAppNet post = new CelAppNet();
                Hashtable para = new Hashtable();
                // The request body is an empty Hashtable serialized to JSON.
                if (await post.PostAsync(PostAction.getExportCount.ToString(), JsonConvert.SerializeObject(para)) == 1)
                {
                    if ((int)post.Jo[PostReturn.result.ToString()] == 1)
                    {
                        // The level is applied to settings and field before the count is checked,
                        // so a reply without a usable count still updates the level.
                        Properties.Settings.Default.Level = (int)post.Jo[PostReturn.level.ToString()];
                        _level = (int)post.Jo[PostReturn.level.ToString()];
                        // An empty count value leaves the previous count in place instead of
                        // resetting it.
                        if (!string.IsNullOrEmpty(post.Jo[PostReturn.exportCount.ToString()].ToString()))
                        {
                            Properties.Settings.Default.ExportCount = int.Parse(post.Jo[PostReturn.exportCount.ToString()].ToString());
                            _exportCount = (int)post.Jo[PostReturn.exportCount.ToString()];
                        }
                        // One Save persists both updated values.
                        Properties.Settings.Default.Save();
                    }

                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
        /// <summary>
        /// Guards ExportFile: at least one field must be checked, otherwise a warning appears and
        /// nothing is exported.
        /// </summary>
        private void ButtonExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Casting IsChecked to bool takes the box's value as it stands; any checked box is
                // enough to continue.
                if ((bool)checkBoxName.IsChecked ||
                   (bool)checkBoxPhone.IsChecked ||
                   (bool)checkBoxEmail.IsChecked ||
                   (bool)checkBoxAddress.IsChecked ||
                   (bool)checkBoxWebsites.IsChecked ||
                   (bool)checkBoxLine.IsChecked ||
                   (bool)checkBoxLinkedin.IsChecked ||
                   (bool)checkBoxWhatsApp.IsChecked ||
                   (bool)checkBoxTwitter.IsChecked ||
                   (bool)checkBoxInstagram.IsChecked ||
                   (bool)checkBoxTiktok.IsChecked ||
                   (bool)checkBoxYoutube.IsChecked ||
                   (bool)checkBoxCategory.IsChecked ||
                   (bool)checkBoxUrl.IsChecked ||
                   (bool)checkBoxIntroduction.IsChecked
)
                {
                    ExportFile();
                }
                else
                {
                    MessageBox.Show("请选择导出项", "未选择", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);

                // Any failure reaching this handler is logged and shown as an error box; the
                // window stays open.
                MessageBox.Show("导出失败，请尝试重启软件", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Applies the level's quota, asks for a target path, writes up to _singleExportCount
        /// records with the checked fields, then updates the local and server counts and closes the
        /// window. Cancelling the save dialog returns with nothing written and no counts changed.
        /// </summary>
        private void ExportFile()
        {
            try
            {
                // Each level has a limit for the stored count and a per-export cap. For example,
                // level 2 with a count of 4000 passes the 10000 check and may write up to 1000
                // records, after which the stored count becomes 4000 plus the records written.
                switch (_level)
                {
                    case 1:
                        // At 1000 or more the export is refused before the save dialog opens.
                        if (_exportCount >= 1000)
                        {
                            new WindowPermission("今日导出名额已用完，请明天再来或升级特级会员", "名额已超") { Owner = this }.ShowDialog();
                            return;
                        }
                        else
                        {
                            _singleExportCount = 100;
                        }
                        break;
                    case 2:
                        if (_exportCount >= 10000)
                        {
                            new WindowPermission("今日导出名额已用完，请明天再来或升级特级会员", "名额已超") { Owner = this }.ShowDialog();
                            return;
                        }
                        else
                        {
                            _singleExportCount = 1000;
                        }
                        break;
                    case 3:
                        if (_exportCount >= 100000)
                        {
                            // Level 3 refuses with a plain MessageBox rather than a
                            // WindowPermission dialog.
                            MessageBox.Show("今日导出名额已用完，请明天再来", "名额已超", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        else
                        {
                            _singleExportCount = 10000;
                        }
                        break;

                    // Level 4 and every unknown level refuse export outright and return before any
                    // file dialog appears.
                    case 4://体验版
                        new WindowPermission("试用会员没有导出权限，请升级会员使用", "无权限") { Owner = this }.ShowDialog();
                        return;
                    default:
                        new WindowPermission("试用会员没有导出权限，请升级会员使用", "无权限") { Owner = this }.ShowDialog();
                        return;
                }

                SaveFileDialog sfd = new SaveFileDialog();
                // The default name embeds the current local time to the second, so exports made in
                // different seconds get different default names.
                sfd.FileName = "fb_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
                // The filter order makes .xlsx the first choice; selecting the .txt entry yields a
                // path that the later regex check sends to the text branch.
                sfd.Filter = "文件类型 (*.xlsx)|*.xlsx|文件类型 (*.txt)|*.txt";
                sfd.DefaultExt = ".xlsx";
                // With OverwritePrompt the user must confirm before an existing file is replaced;
                // CheckPathExists rejects folders that do not exist.
                sfd.OverwritePrompt = true;
                sfd.CheckPathExists = true;

                if (sfd.ShowDialog().GetValueOrDefault())
                {
                    // Runs once the dialog is accepted but before writing, so the field choices
                    // are stored even if writing then fails.
                    SaveExportConf();

                    string path = sfd.FileName;
                    // Counts records processed in this export; it stops both loops at
                    // _singleExportCount and is added to the stored count afterward.
                    int recordCount = 0;

                    // Only paths ending in lowercase .xlsx take the workbook branch, because the
                    // regex is case sensitive; every other path, including one ending in .XLSX, is
                    // written as text.
                    if (Regex.Match(path, @".+\.xlsx$").Success)
                    {
                        // The workbook exists only in memory until SaveAs; the using block
                        // disposes it whether or not saving succeeds.
                        using (var workbook = new XLWorkbook())
                        {
                            var worksheet = workbook.Worksheets.Add("seltavio");
                            //表头
                            int col = 1;//列数

                            // Only checked fields get a column, so column numbers shift: with only
                            // Phone and Url checked, Phone is column 1 and the link is column 2.
                            if ((bool)checkBoxName.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "名称";
                                col++;
                            }

                            if ((bool)checkBoxPhone.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "电话";
                                col++;
                            }

                            if ((bool)checkBoxEmail.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "邮箱";
                                col++;
                            }
                            if ((bool)checkBoxAddress.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "地址";
                                col++;
                            }
                            if ((bool)checkBoxWebsites.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "网站";
                                col++;
                            }
                            if ((bool)checkBoxInstagram.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "Instagram";
                                col++;
                            }
                            if ((bool)checkBoxTwitter.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "Twitter";
                                col++;
                            }
                            if ((bool)checkBoxTiktok.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "Tiktok";
                                col++;
                            }
                            if ((bool)checkBoxYoutube.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "Youtube";
                                col++;
                            }
                            if ((bool)checkBoxLinkedin.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "Linkedin";
                                col++;
                            }
                            if ((bool)checkBoxLine.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "Line";
                                col++;
                            }
                            if ((bool)checkBoxWhatsApp.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "WhatsApp";
                                col++;
                            }
                            if ((bool)checkBoxCategory.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "类别";
                                col++;
                            }
                            if ((bool)checkBoxUrl.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "Facebook链接";
                                col++;
                            }
                            if ((bool)checkBoxIntroduction.IsChecked)
                            {
                                worksheet.Cell(1, col).Value = "简介";
                                col++;
                            }

                            //表体
                            int row = 1;//行数
                            foreach (var item in _exportData)
                            {
                                // Stops at the cap: at level 1 with 250 records, only the first
                                // 100 are written.
                                if (recordCount >= _singleExportCount) { break; }

                                // Reset for every record so each row starts at the first selected
                                // column.
                                col = 1;

                                row++;

                                if ((bool)checkBoxName.IsChecked) 
                                {
                                    worksheet.Cell(row, col).Value = item.Name;
                                    col++;
                                }
                                    
                                if ((bool)checkBoxPhone.IsChecked) 
                                { 
                                    worksheet.Cell(row, col).Value = item.Phone;
                                    col++;
                                }
                                    
                                if ((bool)checkBoxEmail.IsChecked) 
                                {
                                    worksheet.Cell(row, col).Value = item.Email;
                                    col++;
                                }
                                    

                                if ((bool)checkBoxAddress.IsChecked) 
                                {
                                    worksheet.Cell(row, col).Value = item.Address;
                                    col++;
                                }
                                    

                                if ((bool)checkBoxWebsites.IsChecked) 
                                {
                                    worksheet.Cell(row, col).Value = item.Websites;
                                    col++;
                                }
                                    

                                if ((bool)checkBoxInstagram.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Instagram;
                                    col++;
                                }
                                    
                                if ((bool)checkBoxTwitter.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Twitter;
                                    col++;
                                }
                                    
                                if ((bool)checkBoxTiktok.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Tiktok;
                                    col++;
                                }
                                    
                                if ((bool)checkBoxYoutube.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Youtube;
                                    col++;
                                }
                                    
                                if ((bool)checkBoxLinkedin.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Linkedin;
                                    col++;
                                }
                                    
                                if ((bool)checkBoxLine.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Line;
                                    col++;
                                }
                                    
                                if ((bool)checkBoxWhatsApp.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.WhatsApp;
                                    col++;
                                }
                                
                                if ((bool)checkBoxCategory.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Category;
                                    col++;
                                }

                                if ((bool)checkBoxUrl.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Url;
                                    col++;
                                }
                                if ((bool)checkBoxIntroduction.IsChecked)
                                {
                                    worksheet.Cell(row, col).Value = item.Introduction;
                                    col++;
                                }

                                // Counted after the row is written, so the break above fires once
                                // the cap has been reached.
                                recordCount++;
                            }
                            // Saving writes the whole workbook in one step at the end.
                            workbook.SaveAs(path);

                        }
                    }
                    else
                    {
                        // The text branch builds the whole file in one string, one line per
                        // record, with checked fields separated by commas.
                        string content = string.Empty;
                        foreach (var item in _exportData)
                        {
                            if (recordCount >= _singleExportCount) { break; }

                            // Each checked field is appended with a comma after it, so the final
                            // separator has to be removed afterward.
                            string temp = string.Empty;
                            if ((bool)checkBoxName.IsChecked)
                            {
                                temp += item.Name + ",";
                            }

                            if ((bool)checkBoxPhone.IsChecked)
                            {
                                temp += item.Phone + ",";
                            }

                            if ((bool)checkBoxEmail.IsChecked)
                            {
                                temp += item.Email + ",";
                            }

                            if ((bool)checkBoxAddress.IsChecked)
                            {
                                temp += item.Address + ",";
                            }

                            if ((bool)checkBoxWebsites.IsChecked)
                            {
                                temp += item.Websites + ",";
                            }

                            if ((bool)checkBoxInstagram.IsChecked)
                            {
                                temp += item.Instagram + ",";
                            }

                            if ((bool)checkBoxTwitter.IsChecked)
                            {
                                temp += item.Twitter + ",";
                            }

                            if ((bool)checkBoxTiktok.IsChecked)
                            {
                                temp += item.Tiktok + ",";
                            }

                            if ((bool)checkBoxYoutube.IsChecked)
                            {
                                temp += item.Youtube + ",";
                            }

                            if ((bool)checkBoxLinkedin.IsChecked)
                            {
                                temp += item.Linkedin + ",";
                            }

                            if ((bool)checkBoxLine.IsChecked)
                            {
                                temp += item.Line + ",";
                            }

                            if ((bool)checkBoxWhatsApp.IsChecked)
                            {
                                temp += item.WhatsApp + ",";
                            }

                            if ((bool)checkBoxCategory.IsChecked)
                            {
                                temp += item.Category + ",";
                            }

                            if ((bool)checkBoxUrl.IsChecked)
                            {
                                temp += item.Url + ",";
                            }

                            if ((bool)checkBoxIntroduction.IsChecked)
                            {
                                temp += item.Introduction + ",";
                            }

                            // TrimEnd removes every trailing comma, including those left by empty
                            // fields at the end: Name "A" followed by an empty Phone gives "A,,"
                            // and becomes "A".
                            temp = temp.TrimEnd(',');

                            // A record whose checked fields are all empty adds no line but still
                            // counts toward recordCount.
                            if (temp.Length > 0)
                            {
                                content += temp + "\n";
                            }
                            recordCount++;
                        }
                        // File.WriteAllText creates or replaces the file at the chosen path with
                        // the whole string in UTF-8.
                        File.WriteAllText(path, content);
                    }

                    // The stored count is this window's count plus the records just processed, so
                    // a later export in this session starts from the new value once settings are
                    // reloaded.
                    Properties.Settings.Default.ExportCount = _exportCount + recordCount;
                    Properties.Settings.Default.Save();

                    // Sends only this export's record count to the server; the call is not
                    // awaited, so the window closes while the request may still be running, and
                    // its failures are only logged.
                    SaveExportCountAsync(recordCount);

                    this.Close();
                }

            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);

                MessageBox.Show("导出失败，请尝试重启软件", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Posts this export's record count to the server under the key count. The reply is not
        /// read, and exceptions are logged rather than rethrown.
        /// </summary>
        async void SaveExportCountAsync(int count)
        {
            try
            {
                CelAppNet post = new CelAppNet();
                Hashtable para = new Hashtable();
                para.Add("count", count);
                await post.PostAsync(PostAction.saveExportCount.ToString(), JsonConvert.SerializeObject(para));
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
        /// <summary>
        /// Copies every checkbox state into the matching setting and saves them in one step, so
        /// Window_Loaded can restore them next time. A failure is logged and does not stop the
        /// export that called it.
        /// </summary>
        private void SaveExportConf()
        {
            try
            {
                Properties.Settings.Default.ExportName = (bool)checkBoxName.IsChecked;
                Properties.Settings.Default.ExportPhone = (bool)checkBoxPhone.IsChecked;
                Properties.Settings.Default.ExportEmail = (bool)checkBoxEmail.IsChecked;
                Properties.Settings.Default.ExportAddress = (bool)checkBoxAddress.IsChecked;
                Properties.Settings.Default.ExportCategory = (bool)checkBoxCategory.IsChecked;
                Properties.Settings.Default.ExportWebsites = (bool)checkBoxWebsites.IsChecked;
                Properties.Settings.Default.ExportInstagram = (bool)checkBoxInstagram.IsChecked;
                Properties.Settings.Default.ExportTwitter = (bool)checkBoxTwitter.IsChecked;
                Properties.Settings.Default.ExportTiktok = (bool)checkBoxTiktok.IsChecked;
                Properties.Settings.Default.ExportYoutube = (bool)checkBoxYoutube.IsChecked;
                Properties.Settings.Default.ExportLinkedin = (bool)checkBoxLinkedin.IsChecked;
                Properties.Settings.Default.ExportLine = (bool)checkBoxLine.IsChecked;
                Properties.Settings.Default.ExportWhatsApp = (bool)checkBoxWhatsApp.IsChecked;
                Properties.Settings.Default.ExportUrl = (bool)checkBoxUrl.IsChecked;
                Properties.Settings.Default.ExportIntroduction = (bool)checkBoxIntroduction.IsChecked;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
