/*
 * Shows the running assembly's version in the about window once it loads, and logs any failure
 * instead of letting it escape the Loaded handler.
 */
using System.Reflection;
using System.Windows;

namespace Seltavio
{
    /// <summary>
    /// WindowAboutSoft.xaml 的交互逻辑
    /// </summary>
    public partial class WindowAboutSoft : Window
    {
        public WindowAboutSoft()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBlockVersion.Text = "版本：" + Assembly.GetExecutingAssembly().GetName().Version!.ToString();
            }
            catch (Exception ex)
            {
                // The log entry reads as type, method, exception type and message, e.g.
                // "Seltavio.WindowAboutSoft.Window_Loaded- System.NullReferenceException：…".
                new Log().Error("" + MethodBase.GetCurrentMethod()!.DeclaringType!.FullName + "." + MethodBase.GetCurrentMethod()!.Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
