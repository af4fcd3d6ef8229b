/*
 * Starts the pump window only after the shared startup check passes. It restores the window's
 * saved bounds and state, and writes them back to user settings when the window closes.
 */
namespace usp
{
    using System.Windows;
    using CaltetiaCtrls;

    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 二重起動または設定ファイルなしなら終了
            if (!CaltetiaStartup.AppStartup("usp"))
            {
                Shutdown();
                return;
            }
            // Hooked only after a successful start, as AppExit releases the mutex AppStartup took.
            Exit += (obj, args) => CaltetiaStartup.AppExit();
            var st = usp.Properties.Settings.Default;
            var mw = new MainWindow();
            mw.SetWindowPosition(new Rect(st.WindowLeft, st.WindowTop, st.WindowWidth, st.WindowHeight), st.WindowState);
            // Runs on each close, so the bounds and state recorded here are what the next start
            // restores.
            mw.Closing += (obj, args) =>
            {
                st.WindowState = mw.GetWindowPosition(out Rect rc);
                st.WindowLeft = rc.Left;
                st.WindowTop = rc.Top;
                st.WindowWidth = rc.Width;
                st.WindowHeight = rc.Height;
                st.Save();
            };
            mw.Show();
        }
    }
}
