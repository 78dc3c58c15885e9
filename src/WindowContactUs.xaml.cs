/*
 * Shows the server address Root in the contact window and opens it in the default browser when its
 * link is clicked. Both handlers only log failures, so an empty or malformed Root makes
 * Process.Start throw and nothing opens.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace Seltavio
{
    /// <summary>
    /// WindowContactUs.xaml 的交互逻辑
    /// </summary>
    public partial class WindowContactUs : Window
    {
        public WindowContactUs()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                runSite.Text = Settings.Default.Root;
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void HyperlinkSite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is needed so a web address opens in the default browser instead
                // of being started as an executable.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = Settings.Default.Root,
                    UseShellExecute = true,
                    CreateNoWindow = false
                });
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
