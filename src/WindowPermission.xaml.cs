/*
 * Shows a membership-permission message in a small window with an upgrade button. The constructors
 * take the message and an optional title, keep them in the public fields, and apply them when the
 * window loads.
 */
using System;
using System.Reflection;
using System.Windows;

namespace Seltavio
{
    /// <summary>
    /// WindowPermission.xaml 的交互逻辑
    /// </summary>
    public partial class WindowPermission : Window
    {
        public string _str = string.Empty;
        public string _title = "会员权限";
        /// <summary>
        /// The single-argument form keeps the default value of _title.
        /// </summary>
        public WindowPermission(string str)
        {
            InitializeComponent();
            try
            {
                _str = str;
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        public WindowPermission(string str,string title)
        {
            InitializeComponent();
            try
            {
                _str = str;
                _title = title;
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Copies the stored text and title onto the window. Because the fields are public, changes
        /// made to them after construction but before the window loads still take effect.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBlockTip.Text = _str;
                this.Title = _title;
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ButtonUpgrade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each click creates a new SeltavioApp and calls its Upgrade. An exception is only
                // logged, and the window stays open.
                SeltavioApp fbtan = new SeltavioApp();
                fbtan.Upgrade();
            }
            catch (Exception ex)
            {
                new Log().Error("" + MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
