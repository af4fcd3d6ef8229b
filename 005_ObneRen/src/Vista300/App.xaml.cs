/*
 * Gates start-up on CaltetiaStartup.AppStartup: when it refuses, the application shuts down;
 * otherwise it hooks the exit cleanup and opens MainWindow through CaltetiaStartup.InitWindow.
 */
using System.Windows;
using CaltetiaCtrls;

namespace Vista300 {
    public partial class App : Application {
        private void Application_Startup(object sender, StartupEventArgs e) {
            // 二重起動または設定ファイル (Vista300.txt) なしなら終了
            if (!CaltetiaStartup.AppStartup("Vista300")) {
                Shutdown();
                // Returning here stops the Exit handler and the window from being set up after
                // Shutdown has been asked for.
                return;
            }
            // AppExit は AppStartup が取ったミューテックスを解放するので、起動できたときだけ登録する
            Exit += (obj, args) => CaltetiaStartup.AppExit();
            CaltetiaStartup.InitWindow(new MainWindow());
        }
    }
}
