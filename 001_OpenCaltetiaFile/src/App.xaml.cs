namespace OpenCaltetiaFile
{
    using System.Windows;
    using CaltetiaCtrls;

    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 二重起動または設定ファイルなしなら終了
            if (!CaltetiaStartup.AppStartup("OpenCaltetiaFile"))
            {
                Shutdown();
                return;
            }
            // Hooked only after a successful start: after a refused start AppExit would release
            // a mutex this instance does not own.
            Exit += (obj, args) => CaltetiaStartup.AppExit();
            CaltetiaStartup.InitWindow(new MainWindow());
        }
    }
}
