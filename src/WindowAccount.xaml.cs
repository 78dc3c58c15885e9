/*
 * Fills the account window from saved settings on load: the account name, and a membership label
 * for Level. 1, 2 and 3 map to the three paid tiers, and any other value, including 0, shows the
 * trial label. A failure is only logged.
 */
using System.Reflection;
using System.Windows;

namespace Seltavio
{
    /// <summary>
    /// WindowAccount.xaml 的交互逻辑
    /// </summary>
    public partial class WindowAccount : Window
    {
        public WindowAccount()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBlockAccount.Text = Settings.Default.Account;
                textBlockLevel.Text = Settings.Default.Level switch
                {
                    1 => "会员",
                    2 => "超级会员",
                    3 => "特级会员",
                    _ => "试用会员"
                };
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
