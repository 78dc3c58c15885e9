/*
 * Shows a short message in a small window that closes itself. After Time seconds, 2 unless given,
 * a hold timer fires once and hands over to a fast fade timer, which lowers Opacity step by step
 * until the window closes.
 */
using System.Windows;
using System.Windows.Threading;

namespace Seltavio
{
    public partial class WindowTip : Window
    {
        private DispatcherTimer _timer;
        private DispatcherTimer _fadeOutTimer;
        private readonly string Msg;
        /// <summary>
        /// Hold time in seconds before fading starts; the two-argument constructor overrides it.
        /// </summary>
        private int Time = 2;

        public WindowTip(string msg)
        {
            InitializeComponent();
            try
            {
                Msg = msg;
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        public WindowTip(string msg, int time)
        {
            InitializeComponent();
            try
            {
                Msg = msg;
                Time = time;
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The message and timer are set up on Loaded, so the hold starts when the window
                // appears rather than when it is constructed.
                labelTip.Content = Msg;
                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromSeconds(Time);
                _timer.Tick += TimerTick;
                _timer.Start();
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void TimerTick(object sender, EventArgs e)
        {
            try
            {
                // The hold timer is stopped once the fade starts, so this tick runs only once. The
                // fade asks for 1 ms, but DispatcherTimer ticks only as fast as the dispatcher
                // processes them.
                _fadeOutTimer = new DispatcherTimer();
                _fadeOutTimer.Interval = TimeSpan.FromMilliseconds(1);
                _fadeOutTimer.Tick += FadeOut;
                _fadeOutTimer.Start();
                _timer.Stop();
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void FadeOut(object sender, EventArgs e)
        {
            try
            {
                // Each tick removes 0.05, so from full opacity the window closes after about 14 or
                // 15 ticks, once it falls below 0.3.
                Opacity -= 0.05;
                if (Opacity < .3)
                {
                    _fadeOutTimer.Stop();
                    Close();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                // The window is closed even on error, so a failing fade does not leave the tip on
                // screen.
                Close();
            }
        }
    }

}
