/*
 * Hosts a WPF window that loads a sectioned configuration file, fills the static pump, agent and
 * sequence lists on SPump, and shows each pump as a row in a list view. The constructor sets
 * SPump's static control and window references before Window_Loaded parses the file, applies the
 * Tci and interval settings, and hooks every pump's OnTimer to one shared 500 ms timer. A TCP
 * server is started only when some pump is set to the TCP port type, and it is stopped when the
 * window closes. When started by paperChart, the window drops its Close menu item and closes
 * itself once monitoring ends. Beside the window sit an IP address validation rule, fixed pump
 * constants and byte helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Configuration;
using System.Xml.Serialization;

using CaltetiaCtrls;
using static CaltetiaCtrls.CaltetiaEnv;
using static CaltetiaCtrls.Win32Api;
using static CaltetiaCtrls.CaltetiaCtrl;

namespace usp
{
    /// <summary>
    /// Treats blank input as valid unless NotEmpty is set, and otherwise accepts text only when
    /// TssNetInfo.CheckIpAddress returns a non-null result.
    /// </summary>
    public class IPaddrValidationRule : ValidationRule
    {
        private const string errMessage = "正しいIPアドレスを入力してください";
        public bool NotEmpty { get; set; }

        public IPaddrValidationRule()
        {
            NotEmpty = false;
        }

        public override ValidationResult Validate(object obj, System.Globalization.CultureInfo cultureInfo)
        {
            // A null obj gives a null str, so it takes the blank-input branch like an empty or
            // all-space string.
            var str = obj?.ToString().Trim();
            if (string.IsNullOrEmpty(str))
            {
                if (!NotEmpty) return ValidationResult.ValidResult;
                else return new ValidationResult(false, errMessage);
            }
            if (TssNetInfo.CheckIpAddress(str) != null)
            {
                return ValidationResult.ValidResult;
            }
            else
            {
                return new ValidationResult(false, errMessage);
            }
        }
    }
    /// <summary>
    /// usp.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        // 起動時の初期化ファイルのデータ [キー, 設定文字列]
        internal Dictionary<string, string> InitData { get => _initData; }
        /// <summary>
        /// Bound as the list view's ItemsSource in the constructor, so each PumpItem that
        /// Window_Loaded adds shows up as a row.
        /// </summary>
        public ObservableCollection<PumpInfo> PumpInfoList;
        // ポンプの状態を一括して制御するためのTCPサーバー
        TSSServer _tssServerr;
        Dictionary<string, string> _initData;

        internal CaltetiaCtrls.CaltetiaCtrl Caltetia { get => _caltetia; }

        private readonly CaltetiaCtrls.CaltetiaCtrl _caltetia;

        /// <summary>
        /// Used only when neither port key parses; Window_Loaded overwrites it with the chosen port
        /// so RestartConnection rebinds to the same one.
        /// </summary>
        private int _listenPort = 50000;

        public MainWindow()
        {
            InitializeComponent();
            // The SPump statics are set here, before Window_Loaded creates any pump, so pumps can
            // reach the control and this window.
            _caltetia = new CaltetiaCtrls.CaltetiaCtrl(this);
            SPump.caltetia = _caltetia;
            SPump.MainWin = this;

            this.Title = "シリンジポンプ データ収集モジュール for paperChart";
            this.AllowDrop = true;

            this.PumpInfoList = new ObservableCollection<PumpInfo> { };
            this.PumpListView.ItemsSource = PumpInfoList;

            this.MainSBar.DataContext = SPump.Patient;
        }

        // 初期化情報の色情報データがあれば，変更する
        private void PumpColorFromAppConf(string item)
        {
            // Reads the app setting named item and parses it as a color such as "Red" or
            // "#FF0000", then replaces the application resource of the same key with a solid
            // brush; a value that fails to parse is only traced and the old resource stays.
            var colorData = System.Configuration.ConfigurationManager.AppSettings[item];
            if (colorData != null)
            {
                try
                {
                    var col = (Color)ColorConverter.ConvertFromString(colorData);
                    Application.Current.Resources[item] = new SolidColorBrush(col);
                }
                catch
                {
                    Trace.WriteLine("AppSettingからデータ変換エラー:" + colorData);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window handle is read in Loaded because WindowInteropHelper returns a zero
            // handle until the window's source exists.
            CaltetiaEnv.MyHwnd = new WindowInteropHelper(this).Handle;
            this.MyHwndSBItem.Content = _caltetia.MyHandle.ToString("X8");
            this.CaltetiaHwndSBItem.Content = _caltetia.NvHandle.ToString("X8");
            if (CaltetiaEnv.IsStartByPaperChart)
            {
                _caltetia.SendNumData(new CaltetiaNumData("usp", 512u, 0.0, 0), DateTime.Now);
            }
            _initData = new Dictionary<string, string>();
            // 設定を更新，読み込む
            SPump.AgentList = new List<CaltetiaAgent>();
            SPump.PumpList = new List<SPump>();
            EN_CONF_ITEM item = EN_CONF_ITEM.SYSTEM;
            foreach (var line in File.ReadAllLines(CaltetiaEnv.Conf["ConfFilePath"], Const.SJIS))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Lines starting with "//" or "#" are skipped, and a trailing "//" comment is cut
                // off, so "TcpPort=50001 // x" becomes "TcpPort=50001".
                int idx = line.IndexOf("//");
                if (idx == 0 || line[0] == '#') continue;
                string txt = (idx > 0) ? line.Substring(0, idx) : line;
                txt  = txt.Trim();
                var txtU = txt.ToUpper();
                // Section headers match without regard to case; an unknown header switches to
                // NONE, so each of its lines goes to the default branch and pops a message box.
                if (txtU == "[SYSTEM]" || txtU == "[SETTING]") item = EN_CONF_ITEM.SYSTEM;
                else if (txtU == "[DRUG]" || txtU == "[AGENT]") item = EN_CONF_ITEM.AGENT;
                else if (txtU == "[PUMP]") item = EN_CONF_ITEM.PUMP;
                else if (txtU == "[SEQ]") item = EN_CONF_ITEM.SEQ;
                else if (txtU.StartsWith("[")) item = EN_CONF_ITEM.NONE;
                else
                {
                    switch (item)
                    {
                        case EN_CONF_ITEM.SYSTEM:
                            {
                                // Splitting at the first '=' only lets values contain '=': "A =
                                // b=c" gives key "A" and value "b=c". Lines without '=' are
                                // ignored, and a repeated key keeps its last value.
                                var kv = txt.Split(new[] { '=' }, 2);
                                if (kv.Length <= 1) break;
                                _initData[kv[0].Trim()] = kv[1].Trim();  // キー名にスペースは入れない
                                break;
                            }
                        case EN_CONF_ITEM.AGENT:
                            SPump.AgentList.Add(new CaltetiaAgent(txt));
                            break;
                        case EN_CONF_ITEM.PUMP:
                            var pump = SPump.CheckPumpType(txt);
                            // A line whose pump type is not recognised is skipped without being
                            // added.
                            if (pump is null) continue;
                            SPump.PumpList.Add(pump);
                            break;
                        case EN_CONF_ITEM.SEQ:
                            SPump.AgentSeqList.Add(new AgentSequence(txt));
                            break;
                        default:
                            MessageBox.Show(txt, "other mode");
                            break;
                    }
                }
            }
            // TCI情報の指定があったとき
            if (_initData.TryGetValue("TciAgent", out string tciID))
            {
                SPump.TciAgentName = tciID;
            }
            // The value is set only when it parses as an integer, so a bad entry leaves SPump's
            // existing TciAverage in place.
            if (_initData.TryGetValue("TciAverage", out var tciAve) && int.TryParse(tciAve, out var intvl))
            {
                SPump.TciAverage = intvl;
            }
            if (_initData.TryGetValue("TciParam", out var tciParam))
            {
                // The split makes at most 5 parts, so any further commas stay in the fifth part;
                // fewer than 4 parts leaves TciParamName unchanged, and 4 parts keep the default
                // fifth (the Ct agent).
                var xx = tciParam.Split(new[] { ',' }, 5);
                if (xx.Length >= 4)
                {
                    xx.CopyTo(SPump.TciParamName, 0);
                }
            }
            // 連続投与プロトコルの指定があったとき
            if (SPump.AgentSeqList.Count > 0)
            {
                // The empty sequence is appended as an end marker only when at least one [SEQ]
                // line was read.
                SPump.AgentSeqList.Add(new AgentSequence());       // 終了マーカー
            }
            if (_initData.TryGetValue("ReqInterval", out var reqIntval) && int.TryParse(reqIntval, out var reqIntv2))
            {
                // The configured number is doubled before it is stored, so ReqInterval=3 sets
                // RequestInterval to 6.
                SPump.RequestInterval = reqIntv2 * 2;
            }
            if (_initData.TryGetValue("ExtendedMode", out var extendMode) && int.TryParse(extendMode, out var extX))
            {
                SPump.ExtendedMode = extX;
            }
            // 記録対象のシリンジポンプは，見つけたときに，ViewListに始めから張り付けておく
            foreach (var pump in SPump.PumpList)
            {
                pump.Init();
                PumpInfoList.Add(pump.PumpItem);
                // Each lambda captures its own loop variable, so every timer tick calls OnTimer
                // once for each configured pump.
                _caltetia.OnTimer += (sx, ev) => { pump.OnTimer(); };
            }

            // TCP/IP接続が存在すれば，サーバーとして接続を開始する（常駐的に起動）
            if (SPump.PumpList.Any( c => c.PumpItem.PortType == (int)PumpInfo.EN_TYPE.TCP))
            {
                int port = _listenPort;
                // Keys are tried in order and the first one that exists and parses wins. A present
                // but unparsable key sets port to 0, so "TPSSPort=abc" with no TcpPort ends in the
                // error branch; with neither key present, port stays 50000.
                foreach (var key in new string[] { "TPSSPort", "TcpPort" })
                {
                    if (_initData.ContainsKey(key) && int.TryParse(_initData[key], out port))
                    {
                        break;
                    }
                }
                if (port > 0)
                {
                    _tssServerr = new TSSServer();
                    // The chosen port is stored back in _listenPort for later restarts.
                    _tssServerr.Start(_listenPort = port);
                }
                else
                {
                    MessageBox.Show("TerumoSSシリーズで TCP接続を行うには，TPSSPortの設定を行ってください", "設定エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning here skips the timer, the paperChart close handling and the random
                    // seed.
                    return;
                }
            }
            // paperChartから起動のときなど，定期的に監視を行う
            _caltetia.SetTimer(500, true);   // 500ms

            if (CaltetiaEnv.IsStartByPaperChart)
            {
                var ptr = GetSystemMenu(CaltetiaEnv.MyHwnd, 0);      // タイトルバーのメニュー情報を得る
                // Flag 0 is MF_BYCOMMAND, so 0xF060 is matched as a menu command id rather than a
                // position.
                RemoveMenu(ptr, 0xF060, 0x0);   // メニューから「閉じる」項目を削除する
                _caltetia.OnTimer += (sx, ev) => {
                    if (!CaltetiaCtrls.CaltetiaCtrl.IsCaltetiaMonitoring())
                    {
                        // Checked on every tick, so the window closes within about one timer
                        // interval after monitoring stops.
                        this.Close();       // paperChartが起動していなければ終了する。常駐監視はしない。
                    }
                };
            }
            // The tick count is truncated to int, and the result serves only as the seed.
            SPump.InitRand((int)DateTime.Now.Ticks);
            this.CaltetiaHwndSBItem.Content = _caltetia.NvHandle.ToString("X8");
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The server exists only when a TCP pump was configured, hence the null-conditional
            // call.
            _tssServerr?.Stop();
            base.OnClosing(e);
            CaltetiaEnv.Log("OnClosing 処理を行います");
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            CaltetiaEnv.Log("OnClosed 処理を行います");
            // Shutting the application down here ends the process even if other windows are still
            // open.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Reuses the port chosen at load; awaiting the delay lets the caller's thread keep running
        /// during the 8 seconds.
        /// </summary>
        internal async Task RestartConnection()
        {
            // Stop and start TCP server after 8 seconds to allow ports to rebind
            CaltetiaEnv.Log("Stopping TSS Server...");
            _tssServerr.Stop();
            await Task.Delay(8000);
            _tssServerr.Start(_listenPort);
            CaltetiaEnv.Log("TSS Server restarted.");
        }

        /// <summary>
        /// 終了時にウィンドウの位置を保存してもらうための情報を提供する
        /// </summary>
        /// <param name="rc">位置情報</param>
        /// <returns>状態</returns>
        internal int GetWindowPosition(out Rect rc)
        {
            // When the window is maximized or minimized, RestoreBounds supplies its normal-state
            // bounds, so the saved rectangle can always be restored. Returns 2 when maximized,
            // which SetWindowPosition compares against WindowState.Maximized; a minimized window
            // returns 0 and comes back in normal state.
            rc = this.WindowState == WindowState.Normal ? new Rect(this.Left, this.Top, Width, Height) : this.RestoreBounds;
            return (this.WindowState == WindowState.Maximized) ? 2 : 0;
        }

        /// <summary>
        /// 保存したウィンドウの位置を復帰する
        /// </summary>
        /// <param name="rc">復帰先の領域情報</param>
        /// <param name="state">現在画面の状態</param>
        internal void SetWindowPosition(Rect rc, int state)
        {
            CaltetiaEnv.Log($"Restore Window: ({this.Left},{this.Top}) -> ({rc.Left},{rc.Top})");
            // 選択された領域が仮想スクリーン内である場合
            if (rc.Right > SystemParameters.VirtualScreenLeft &&
                rc.Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
                rc.Bottom > SystemParameters.VirtualScreenTop &&
                rc.Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight
                )
            {
                // The test passes when the rectangle overlaps the virtual screen at all, so a
                // window partly off-screen is still restored where it was.
                this.Left = rc.Left;
                this.Top = rc.Top;
                this.Width = rc.Width;
                this.Height = rc.Height;
            }
            else // ウィンドウが未定義であるとき
            {
                // A rectangle entirely outside every screen falls back to a centered 640x480
                // window.
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                this.Width = 640;
                this.Height = 480;
            }
            // Only the value 2 restores the maximized state; any other value leaves the window in
            // its current state.
            if (state == (int)WindowState.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void ListViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            var info = item.DataContext as PumpInfo;
            // The menu is rebuilt from the row's pump each time it opens, so it reflects that
            // pump's current state.
            item.ContextMenu = info.PumpClass.MakePumpContextMenu();
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            var pl = item.DataContext as PumpInfo;
            // Double-click opens the same pump window as a left-button release.
            pl.PumpClass.Show();
        }

        private void ListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            var pl = item.DataContext as PumpInfo;
            pl.PumpClass.Show();
        }

        /// <summary>
        /// Sections of the configuration file; NONE collects lines under unrecognised headers.
        /// </summary>
        enum EN_CONF_ITEM { NONE, SYSTEM, AGENT, PUMP, SEQ };
    }
    internal static class UspConst
    {
        internal const byte TE371 = 55;
        internal const byte TE352 = 53;
        internal const byte TE332 = 51;
        internal const byte TE161 = 16;
        internal const byte TE131 = 19;
        internal const byte TENONE = 0;
        /// <summary>
        /// Formats three values with one decimal each: (2, 1.5, 0.83) gives "Ct: 2.0, Cp: 1.5, Ce:
        /// 0.8".
        /// </summary>
        internal const string TCI_PAR_FMT = "Ct: {0:f1}, Cp: {1:f1}, Ce: {2:f1}";

        internal static readonly string[] TE3x_Mode = new[] { "ml/hr", "μg/kg/min", "mg/kg/hr", "mg/kg/hr + PFS" };

        internal static readonly List<string> AgentUnitList = new List<string> { "ml/hr", "μg/kg/min", "mg/kg/hr", "mg/kg/min", "μg/kg/hr", "mg/hr", "μg/hr" };
        /// <summary>
        /// Display steps for a dose, from whole units down to thousandths.
        /// </summary>
        internal static readonly List<string> AgentFormatList = new List<string> { "1", "0.1", "0.01", "0.001" };
    }

    /// <summary>
    /// windowsのBinaryExtensionクラスを参考にして内部定義
    /// </summary>
    internal static class IntegerExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static byte Hibyte(this int x)
        {
            // Returns bits 8 to 15, so 0x1234 gives 0x12; higher bits are ignored.
            return (byte)((x >> 8) & 0xFF);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static byte Lobyte(this int x)
        {
            // Returns the lowest 8 bits, so 0x1234 gives 0x34.
            return (byte)(x & 0xFF);
        }

    }
}
