/*
 * Edits the timing settings and the auto-collect flag stored in Settings.Default. Window_Loaded
 * copies the saved values into the form and leaves Save disabled, and any edit to a box or the
 * checkbox enables it again. ButtonSave_Click parses and range-checks the three times in order and
 * stops at the first bad field; only when all pass does it save everything and close the window.
 * The default link only refills the form, so nothing is persisted until Save succeeds. Every
 * handler logs its own exception with the type and method name instead of letting it escape.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Seltavio
{
    /// <summary>
    /// WindowSettings.xaml 的交互逻辑
    /// </summary>
    public partial class WindowSettings : Window
    {
        public WindowSettings()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBoxMinTime.Text = Settings.Default.MinTime.ToString();
                textBoxMaxTime.Text = Settings.Default.MaxTime.ToString();
                textBoxIntervalTime.Text = Settings.Default.IntervalTime.ToString();
                checkBoxAutoCollect.IsChecked = Settings.Default.AutoCrawling;
                // Save is disabled only after the boxes are filled, so any text-change handling
                // caused by the assignments above cannot leave it enabled on an untouched form.
                if (buttonSave is not null)
                {
                    buttonSave.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                // Logs as "Namespace.Type.Method- ExceptionType：message" and swallows the
                // exception, so a failure midway leaves the form partly filled.
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ActivateSaveButton(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The null check matters because text-change events can fire while the XAML is
                // still loading, before buttonSave has been assigned.
                if (buttonSave is not null)
                {
                    buttonSave.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This starting value is either overwritten by the parse or the method returns, so
                // it never reaches the settings.
                float minTime = 0.5f;
                // After trimming, accepts a number with one or two decimals, or a whole number
                // without a leading zero: "0.5", "12.25" and "3" pass, while "0", "1.234" and "05"
                // fail.
                Match matchMinTime = Regex.Match(textBoxMinTime.Text.Trim(), @"^(0|[1-9]\d*)(\.\d{1,2}$)|(^[1-9]\d*$)");
                if (matchMinTime.Success == true)
                {
                    minTime = float.Parse(matchMinTime.Value);
                }
                else
                {
                    textBoxMinTime.Focus();
                    MessageBox.Show("最小时间格式错误（最多2位小数）", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The range check runs after the format check, so "0.05" is well formed but still
                // rejected here.
                if (minTime < 0.1f)
                {
                    textBoxMinTime.Focus();
                    MessageBox.Show("最小时间不可小于0.1秒", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                float maxTime = 1;
                Match matchMaxTime = Regex.Match(textBoxMaxTime.Text.Trim(), @"^(0|[1-9]\d*)(\.\d{1,2}$)|(^[1-9]\d*$)");
                if (matchMaxTime.Success == true)
                {
                    maxTime = float.Parse(matchMaxTime.Value);
                }
                else
                {
                    textBoxMaxTime.Focus();
                    MessageBox.Show("最大时间格式错误（最多2位小数）", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Max must be at least twice min: with min 0.5, a max of 1 passes and 0.9 is
                // rejected.
                if (maxTime < minTime * 2)
                {
                    textBoxMaxTime.Focus();
                    MessageBox.Show("最大时间最少是最小时间的2倍", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                float intervalTime = 5;
                Match matchIntervalTime = Regex.Match(textBoxIntervalTime.Text.Trim(), @"^(0|[1-9]\d*)(\.\d{1,2}$)|(^[1-9]\d*$)");
                if (matchIntervalTime.Success == true)
                {
                    intervalTime = float.Parse(matchIntervalTime.Value);
                }
                else
                {
                    textBoxIntervalTime.Focus();
                    MessageBox.Show("间隔时间格式错误", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Decimals are allowed as for the other two fields, but anything under one second,
                // such as "0.5", is refused.
                if (intervalTime < 1)
                {
                    textBoxIntervalTime.Focus();
                    MessageBox.Show("间隔时间最少1秒", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Reached only when all three values have passed, so the four settings are written
                // together and saved before the window closes.
                Settings.Default.MinTime = minTime;
                Settings.Default.MaxTime = maxTime;
                Settings.Default.IntervalTime = intervalTime;
                Settings.Default.AutoCrawling = (bool)checkBoxAutoCollect.IsChecked;
                Settings.Default.Save();
                this.Close();
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Shows a non-modal WindowTip owned by this window and returns at once; any failure is
        /// ignored without logging.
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

        private void HyperlinkDefault_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // These match the fallback values in ButtonSave_Click, and they only reach
                // Settings.Default when Save is then clicked.
                textBoxMinTime.Text = "0.5";
                textBoxMaxTime.Text = "1";
                textBoxIntervalTime.Text = "5";
                checkBoxAutoCollect.IsChecked = true;
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void CheckBoxAutoCollect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Toggling auto-collect counts as an edit, because the checkbox raises no
                // TextChanged event that would enable Save.
                if (buttonSave is not null)
                {
                    buttonSave.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
