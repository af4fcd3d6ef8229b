/*
 * Handles start-up, window placement and shutdown for a single-instance WPF app. AppStartup must
 * run first: it takes a named mutex, sets the settings folder and path used by the load and save
 * methods, and parses the first configuration file found. InitWindow then starts the window
 * off-screen, restores saved bounds after loading, saves them on closing, and registers the handle
 * in the shared-memory app list so WM_PC_FORM can show or hide it. AppExit removes that
 * registration, releases the mutex and closes tracing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Xml.Serialization;

namespace CaltetiaCtrls
{
    public static class CaltetiaStartup
    {
        static string _appDataFolder;
        static string _settingFilePath;
        static Mutex _mutex;
        /// <summary>
        /// Handle of the window last passed to InitWindow; AppExit removes only this one from the
        /// shared list.
        /// </summary>
        static nint _hwnd;
        /// <summary>
        /// Parking coordinate. LoadWindowSettings ignores saved positions at or below it, and
        /// SaveWindowSettings skips saving while the window still sits there.
        /// </summary>
        const int OUT_OF_SCREEN = -32000;
        static readonly XmlSerializer _serializer = new XmlSerializer(typeof(AppSettings));

        public static bool AppStartup(string app, params string[] confFiles)
        {
            // The mutex is requested as owned; if the name already exists, this returns false
            // before any path is set.
            _mutex = new Mutex(true, CaltetiaEnv.MutexName(app), out bool isNew);
            if (!isNew)
                return false;

            // 設定ファイル取得
            _appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CaltetiaEnv.CALTETIA_GROUP, app);
            _settingFilePath = Path.Combine(_appDataFolder, "settings.xml");

            var files = CaltetiaEnv.GetConfPathAndDirectories(confFiles);
            if (files == null || files.Count == 0)
            {
                var msg = "設定ファイル " + string.Join(",", confFiles) + " が見つかりません";
                CaltetiaEnv.Log(msg);
                MessageBox.Show(msg, "初期化エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Only files[0] is parsed; any other candidates are just logged.
            if (files.Count > 1)
            {
                CaltetiaEnv.Log("設定ファイルが複数見つかりました");
                foreach (var f in files)
                    CaltetiaEnv.Log(f);
            }

            CaltetiaEnv.Log("設定ファイル: " + files[0]);
            CaltetiaEnv.ParseConfFile(files[0]);
            return true;
        }

        public static bool InitWindow(Window window)
        {
            // Parking at OUT_OF_SCREEN keeps the window out of view until LoadWindowSettings moves
            // it, half a second after Loaded.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = OUT_OF_SCREEN;
            window.Top = OUT_OF_SCREEN;
            window.Visibility = CaltetiaEnv.IsStartByPaperChart && !CaltetiaEnv.IsVisible ? Visibility.Hidden : Visibility.Visible;

            window.Loaded += async (obj, args) =>
            {
                await Task.Delay(500);
                LoadWindowSettings(window);
            };
            window.Closing += (obj, args) =>
            {
                SaveWindowSettings(window);
            };
            window.SourceInitialized += (obj, args) =>
            {
                // ハンドルが出来たら共有メモリのモジュール一覧に登録し、MmfApp の Show/Hide に応える
                _hwnd = new WindowInteropHelper(window).Handle;
                // Every message other than WM_PC_FORM is left unhandled, so WPF still processes
                // it.
                HwndSource.FromHwnd(_hwnd).AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    if (msg == MmfApp.WM_PC_FORM)
                    {
                        // wParam 1 で表示、0 で非表示
                        if (wParam == (IntPtr)1) window.Show(); else window.Hide();
                        handled = true;
                    }
                    return IntPtr.Zero;
                });
                MemMap.ReadAppList();
                MemMap.AddMmfApp(new MmfApp(_hwnd, CaltetiaEnv.AppName));
            };
            window.Show();

            return true;
        }

        public static void AppExit()
        {
            // 他のプロセスの登録を消さないよう、読み直してから自分を外す
            MemMap.ReadAppList();
            MemMap.RemoveMmfApp(_hwnd);
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
            Trace.Flush();
            Trace.Close();
        }

        /// <summary>
        /// Never returns null: a missing file, an unset path or a read error each yield a new
        /// AppSettings with zero values.
        /// </summary>
        public static AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_settingFilePath))
                {
                    using (var s = new StreamReader(_settingFilePath))
                    {
                        return (AppSettings)_serializer.Deserialize(s);
                    }
                }
            }
            catch (Exception ex)
            {
                CaltetiaEnv.Log("設定の読み込みに失敗しました。初期値を使用します。: " + ex.Message);
            }

            return new AppSettings();
        }

        /// <summary>
        /// Errors are logged, not thrown. The whole file is overwritten, and it is the same file
        /// SaveWindowSettings writes.
        /// </summary>
        public static void SaveSettings(AppSettings settings)
        {
            try
            {
                if (!Directory.Exists(_appDataFolder))
                    Directory.CreateDirectory(_appDataFolder);
                using (var s = new StreamWriter(_settingFilePath))
                {
                    _serializer.Serialize(s, settings);
                }
            }
            catch (Exception ex)
            {
                CaltetiaEnv.Log("設定の保存に失敗しました: " + ex.Message);
            }
        }

        public static void LoadWindowSettings(Window window)
        {
            // s stays null when the file is missing or unreadable, which sends the window to the
            // default position.
            AppSettings s = null;
            if (File.Exists(_settingFilePath))
            {
                try
                {
                    using (var r = new StreamReader(_settingFilePath))
                    {
                        s = (AppSettings)_serializer.Deserialize(r);
                    }
                }
                catch (Exception ex)
                {
                    CaltetiaEnv.Log("設定の読み込みに失敗しました。初期値を使用します。: " + ex.Message);
                }
            }

            var ws = WindowState.Normal;
            // Saved bounds are used only when they lie past the off-screen marker and overlap the
            // virtual desktop, so a window saved on a monitor that is gone falls back to 120,120.
            if (s != null && s.WindowLeft > OUT_OF_SCREEN && s.WindowTop > OUT_OF_SCREEN)
            {
                // Example: on a desktop spanning 0 to 1920 across, a saved Left of 2000 fails
                // WindowLeft < right and falls back.
                var left = SystemParameters.VirtualScreenLeft;
                var right = left + SystemParameters.VirtualScreenWidth;
                var top = SystemParameters.VirtualScreenTop;
                var bottom = top + SystemParameters.VirtualScreenHeight;
                var visible =
                    s.WindowRight > left &&
                    s.WindowLeft < right &&
                    s.WindowBottom > top &&
                    s.WindowTop < bottom;
                if (visible)
                {
                    window.Left = s.WindowLeft;
                    window.Top = s.WindowTop;
                    window.Width = s.WindowWidth;
                    window.Height = s.WindowHeight;
                    // The stored int is cast back, so a window saved maximized or minimized
                    // reopens that way if visible.
                    ws = (WindowState)s.WindowState;
                }
                else
                {
                    window.Left = 120;
                    window.Top = 120;
                }
            }
            else
            {
                // With no readable settings the window goes to 120,120 too.
                window.Left = 120;
                window.Top = 120;
                CaltetiaEnv.Log("Setting 情報が NULL のため、アプリの規定値で表示します");
            }

            // A hidden window is only moved; its state is not changed.
            if (window.IsVisible)
            {
                window.WindowState = ws;
            }
        }

        public static void SaveWindowSettings(Window window)
        {
            // This stops a session that never showed or moved the window from overwriting good
            // saved bounds with the parking coordinate.
            if (!window.IsVisible || window.Left == OUT_OF_SCREEN || window.Top == OUT_OF_SCREEN)
            {
                CaltetiaEnv.Log("SaveWindowSettings: ウィンドウが非表示状態のため、位置・サイズは保存しない");
                return;
            }

            // Rebuilds the path from _appDataFolder if AppStartup did not set it.
            if (string.IsNullOrEmpty(_settingFilePath))
                _settingFilePath = Path.Combine(_appDataFolder, "settings.xml");

            var s = new AppSettings();

            // window.RestoreBounds は WindowState が Maximized の時のみ有効なので
            if (window.WindowState == WindowState.Normal)
            {
                s.WindowLeft = window.Left;
                s.WindowTop = window.Top;
                s.WindowWidth = window.Width;
                s.WindowHeight = window.Height;
                s.WindowState = (int)window.WindowState;
            }
            else if (window.WindowState == WindowState.Maximized)
            {
                // RestoreBounds gives the normal-size rectangle, so a window reopened maximized
                // still has real bounds to restore to.
                var b = window.RestoreBounds;
                s.WindowLeft = b.Left;
                s.WindowTop = b.Top;
                s.WindowWidth = b.Width;
                s.WindowHeight = b.Height;
                s.WindowState = (int)window.WindowState;
            }
            else
            {
                s.WindowLeft = window.Left;
                s.WindowTop = window.Top;
                s.WindowWidth = window.Width;
                s.WindowHeight = window.Height;
                s.WindowState = (int)window.WindowState;
            }


            try
            {
                if (!Directory.Exists(_appDataFolder))
                    Directory.CreateDirectory(_appDataFolder);
                
                using (var w = new StreamWriter(_settingFilePath))
                {
                    _serializer.Serialize(w, s);
                }
            }
            catch (Exception ex)
            {
                CaltetiaEnv.Log("ウィンドウ位置設定の保存に失敗しました: " + ex.Message);
            }
        }

        public static void ActivateExistingWindow()
        {
            var current = Process.GetCurrentProcess();
            // Restores the first other same-named process that has a main window, using ShowWindow
            // with 9, and brings it forward.
            foreach (Process p in Process.GetProcessesByName(current.ProcessName))
            {
                if (p.Id == current.Id)
                    continue;

                var hWnd = p.MainWindowHandle;
                if (hWnd != IntPtr.Zero)
                {
                    Win32Api.ShowWindow(hWnd, 9);
                    Win32Api.SetForegroundWindow(hWnd);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// XmlSerializer writes the five settable properties. WindowRight and WindowBottom are
    /// read-only values derived for the visibility test in LoadWindowSettings.
    /// </summary>
    [Serializable]
    public class AppSettings
    {
        public double WindowLeft { get; set; }

        public double WindowTop { get; set; }

        public double WindowWidth { get; set; }

        public double WindowHeight { get; set; }

        public int WindowState { get; set; }

        public double WindowRight => WindowLeft + WindowWidth;

        public double WindowBottom => WindowTop + WindowHeight;
    }
}
