/*
 * Allows one running instance through a named mutex, shows the main window off-screen, and half a
 * second after it loads restores its saved position, size and state from an XML file under the
 * user's roaming application data folder. When the window closes, its normal bounds and state are
 * written back to that file. Read or write failures are logged, and the window then falls back to
 * fixed coordinates. On exit the mutex is released only when this instance acquired it.
 */
namespace ViewCaltetiaModule
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Xml.Serialization;
    using CaltetiaCtrls;

    public partial class App : Application
    {
        private const string AppName = "ViewCaltetiaModule";
        private Mutex _mutex;
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(AppSettings));
        private string _appDataFolder;
        private string _settingFilePath;
        /// <summary>
        /// Serves both as the initial off-screen window position and as the value meaning a saved
        /// position should not be used or saved.
        /// </summary>
        private const int OUT_OF_SCREEN = -32000;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 二重起動抑止
            bool createdNew;
            // With initiallyOwned set to true, this thread owns the mutex only when createdNew
            // comes back true.
            _mutex = new Mutex(true, CaltetiaEnv.MutexName(AppName), out createdNew);
            if (!createdNew)
            {
                // A second instance does not own the mutex, so it disposes it without releasing
                // and clears the field so OnExit skips ReleaseMutex.
                _mutex.Dispose();
                _mutex = null;
                Application.Current.Shutdown();
                return;
            }

            _appDataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ExampleLab", AppName);
            _settingFilePath = System.IO.Path.Combine(_appDataFolder, "settings.xml");
            // The window starts visible but parked at OUT_OF_SCREEN, so IsVisible is true when
            // LoadWindowSettings later applies the window state.
            var mw = new MainWindow
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = OUT_OF_SCREEN,
                Top = OUT_OF_SCREEN,
                Visibility = Visibility.Visible
            };
            mw.Loaded += async (obj, args) =>
            {
                // Until this delay ends the window stays at OUT_OF_SCREEN; a close within that
                // time hits the check in SaveWindowSettings, so the stored settings are left as
                // they were.
                await Task.Delay(500);
                LoadWindowSettings(mw);
                return;
            };
            mw.Closing += (obj, args) =>
            {
                SaveWindowSettings(mw);
                return;
            };
            mw.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ミューテックス解放
            if (_mutex != null)
            {
                // ReleaseMutex must run on the owning thread, which is the UI thread that created
                // the mutex at startup.
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// ウインドウの位置・サイズを復元する。
        /// </summary>
        private void LoadWindowSettings(Window window)
        {
            AppSettings settings = null;

            if (System.IO.File.Exists(_settingFilePath))
            {
                try
                {
                    using (var reader = new StreamReader(_settingFilePath))
                    {
                        settings = (AppSettings)_serializer.Deserialize(reader);
                    }
                }
                catch (Exception ex)
                {
                    CaltetiaEnv.Log("設定の読み込みに失敗しました。初期値を使用します。: " + ex.Message);
                }
            }

            WindowState ws = WindowState.Normal;
            // A missing file, a failed read, or a saved Left or Top at or below OUT_OF_SCREEN all
            // count as having no usable settings.
            if ( settings != null && settings.WindowLeft > OUT_OF_SCREEN && settings.WindowTop > OUT_OF_SCREEN )
            {
                // The saved rectangle is restored only if it overlaps the virtual desktop; e.g.
                // with VirtualScreenLeft 0 and width 1920, a saved Left of 2000 fails and the
                // window goes to 120,120.
                if ( settings.WindowRight > SystemParameters.VirtualScreenLeft &&
                     settings.WindowLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
                     settings.WindowBottom > SystemParameters.VirtualScreenTop &&
                     settings.WindowTop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
                {
                    window.Left = settings.WindowLeft;
                    window.Top = settings.WindowTop;
                    window.Width = settings.WindowWidth;
                    window.Height = settings.WindowHeight;
                    ws = (WindowState)settings.WindowState;
                }
                else
                {
                    // 保存位置が画面外の場合も規定値で表示する
                    window.Left = 120;
                    window.Top = 120;
                }
            }
            else
            {
                // 設定情報が NULL の場合、アプリの規定値で表示する
                window.Left = 120;
                window.Top = 120;
                CaltetiaEnv.Log("Setting 情報が NULL のため、アプリの規定値で表示します");
            }

            // The state is set after the bounds, so un-maximizing a restored window returns to the
            // saved normal bounds.
            if ( window.IsVisible )
            {
                window.WindowState = ws;
            }
            return;
        }

        /// <summary>
        /// ウインドウの位置・サイズを保存する。
        /// </summary>
        private void SaveWindowSettings(Window window)
        {
            // ウィンドウが非表示状態の場合は保存しない
            if ( !window.IsVisible || window.Left == OUT_OF_SCREEN || window.Top == OUT_OF_SCREEN)
            {
                CaltetiaEnv.Log("SaveWindowSettings: ウィンドウが非表示状態のため、位置・サイズは保存しない");
                return;
            }

            // The path is normally set at startup; this rebuilds it from _appDataFolder if it is
            // empty.
            if (string.IsNullOrEmpty(_settingFilePath))
            {
                _settingFilePath = System.IO.Path.Combine(_appDataFolder, "settings.xml");
            }

            var settings = new AppSettings();

            // When maximized, Left/Top/Width/Height describe the maximized window, so
            // RestoreBounds supplies the normal bounds, and the Maximized state is stored
            // alongside them.
            if (window.WindowState == WindowState.Maximized)
            {
                var rect = window.RestoreBounds;
                settings.WindowLeft = rect.Left;
                settings.WindowTop = rect.Top;
                settings.WindowWidth = rect.Width;
                settings.WindowHeight = rect.Height;
                settings.WindowState = (int)window.WindowState;
            }
            else
            {
                settings.WindowLeft = window.Left;
                settings.WindowTop = window.Top;
                settings.WindowWidth = window.Width;
                settings.WindowHeight = window.Height;
                settings.WindowState = (int)window.WindowState;
            }

            try
            {
                // The folder may not exist before the first save, and the StreamWriter would fail
                // without it.
                if (!Directory.Exists(_appDataFolder))
                {
                    Directory.CreateDirectory(_appDataFolder);
                }

                // StreamWriter replaces any existing file contents, so only the latest settings
                // are kept.
                using (var writer = new StreamWriter(_settingFilePath))
                {
                    _serializer.Serialize(writer, settings);
                }
            }
            catch (Exception ex)
            {
                CaltetiaEnv.Log("ウィンドウ位置設定の保存に失敗しました: " + ex.Message);
            }
        }
    }
}
