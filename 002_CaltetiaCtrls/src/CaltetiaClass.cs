/*
 * Connects a WPF window to a viewer process. It chooses a serial or TCP transport from startup
 * settings held in CaltetiaEnv, opens and monitors the serial port, and passes received bytes to
 * the window's dispatcher thread. Outbound data is packed as text or binary frames and handed to
 * the viewer window with a synchronous WM_COPYDATA message tagged by command kind. A System.Timers
 * timer raises OnTimer on the UI thread, and the helper classes parse item/unit specs,
 * mantissa/exponent decimals, remarks and agent strings used to build the messages. ParsePortName
 * must run before OpenCommPort or CommMonStart, because it is what creates Comm.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Interop;
using System.IO.Ports;
using System.Windows;
using System.ComponentModel;
using System.Timers;
using System.Runtime.InteropServices;

namespace CaltetiaCtrls
{
  /// <summary>
  /// Holds the transport objects, the status properties that WPF binds to and the send methods.
  /// Window handles and startup settings live in static CaltetiaEnv, so every instance reads the
  /// same values.
  /// </summary>
  public class CaltetiaCtrl : INotifyPropertyChanged
  {
    /// <summary>
    /// シリアル通信、TCP通信のインスタンス
    /// メインアプリケーションの Commプロパティへのセットも忘れないこと
    /// </summary>
    public CaltetiaComm Comm { get; set; }
    public CaltetiaSock Sock { get; set; }

    /// <summary>
    /// Used to marshal calls onto the UI thread in TimerElapsed and FireDataRecv*. The
    /// parameterless constructor leaves it null, so those paths need an instance built with a
    /// window.
    /// </summary>
    internal CaltetiaWindow AppWin;

    /// <summary>
    /// ビューワへ送るコマンド種別
    /// </summary>
    private const uint SCM_CMD_NUMERICS = 12;
    /// <summary>
    /// These values go into dwData of COPYDATASTRUCT. SendBinaryData always uses the numerics kind,
    /// SendTextData defaults to remarks, and SendOpenFile uses param.
    /// </summary>
    private const uint SCM_CMD_REMARKS = 21;
    private const uint SCM_CMD_PARAM = 32;

    /// <summary>
    /// タイマーイベントハンドラ（外部から追加）
    /// </summary>
    public event EventHandler<ElapsedEventArgs> OnTimer;
    
    #region タイマー関連
    /// <summary>
    /// PPCクラス内で管理するタイマー（プレファレンスのサンプリング用）
    /// </summary>
    private Timer caltetiaTimer;

    /// <summary>
    /// SetTimer() で指定した Interval は、StartTimer, StopTimer ではクリアされない
    /// KillTimer() をのみクリアする
    /// </summary>
    public void SetTimer(int msec, bool start = false) {
      // The timer is created lazily, and Elapsed is subscribed only at creation, so repeated
      // SetTimer calls change the interval without adding duplicate handlers.
      if (caltetiaTimer == null) {
        caltetiaTimer = new Timer();
        caltetiaTimer.Elapsed += new ElapsedEventHandler(TimerElapsed);
      }
      caltetiaTimer.Interval = msec;
      caltetiaTimer.AutoReset = true;
      // With start false, a stopped timer stays stopped and a running one keeps running at the new
      // interval.
      if (start && !caltetiaTimer.Enabled)
        caltetiaTimer.Start();
    }

    /// <summary>
    /// caltetiaTimer を Enable で開始する。
    /// caltetiaTimer が生成されていない場合は false が返る
    /// </summary>
    /// <returns></returns>
    public bool StartTimer() {
      // Returns false until SetTimer has created the timer, which also applies after KillTimer has
      // cleared it.
      if (caltetiaTimer == null) {
        CaltetiaEnv.Log("StartTimer: Timer is null");
        return false;
      }
      if (!caltetiaTimer.Enabled) {
        caltetiaTimer.Start();
      }
      return true;
    }

    /// <summary>
    /// caltetiaTimer を Enable で終了する
    /// </summary>
    public void StopTimer() {
      if (caltetiaTimer != null) {
        caltetiaTimer.Stop();
      }
    }
    /// <summary>
    /// caltetiaTimer を終了させ、Elapsed Handler の登録を解除する
    /// KillTimer すると、タイマー周期の変更（method SetTimer）ができなくなるので注意
    /// </summary>
    public void KillTimer() {
      // The handler is detached only while the timer is running. The field is cleared in every
      // case, so the next SetTimer builds a new Timer and subscribes again.
      if (caltetiaTimer != null && caltetiaTimer.Enabled) {
        caltetiaTimer.Stop();
        caltetiaTimer.Elapsed -= new ElapsedEventHandler(TimerElapsed);
      }
      caltetiaTimer = null;
    }

    /// <summary>
    /// caltetiaTimer の Elapsed 時に処理するイベントハンドラメソッド
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    /// 受け取って、AppWin に伝達する
    private void TimerElapsed(object sender, ElapsedEventArgs e) {
      // CaltetiaWindow側でセットしたイベントハンドラを呼び出す
      if (OnTimer != null) {
        // Elapsed is raised on a thread-pool thread. OnTimer is called directly only when already
        // on AppWin's thread. Otherwise Dispatcher.Invoke runs it on the UI thread and blocks the
        // timer thread until it returns.
        if (AppWin.CheckAccess())
          OnTimer(sender, e);
        else
          AppWin.Dispatcher.Invoke(OnTimer, sender, e);
      }
    }

    #endregion   // タイマー関連

    #region シリアルポート、ソケット通信
    /// <summary>
    /// Communication Monitor Mode （シリアルポートにデータが来たらイベント発生）
    /// </summary>
    private string message;
    private bool isMonitoring;
    /// <summary>
    /// comm port fail-safe (default are 9600, none, 1, 8)
    /// </summary>
    private static int? defBaudRate;
    /// <summary>
    /// Static, so the values are shared by all instances and set through SetCommDefault. Null means
    /// CaltetiaComm keeps its own setting.
    /// </summary>
    private static Parity? defParity;
    private static StopBits? defStopBits;
    private static int? defDataBits;
    #endregion // シリアルポート、ソケット通信

    #region Convenient property getter
    /// <summary>
    /// NeuroAnalyzer の ハンドルを返す（デザインモードでは 0 が返る）
    /// </summary>
    private IntPtr NvHwnd { get { return CaltetiaEnv.NvHwnd; } }
    private IntPtr MyHwnd { get { return CaltetiaEnv.MyHwnd; } }
    private IntPtr FrameHwnd { get { return CaltetiaEnv.FrameHwnd; } }
    /// <summary>
    /// NeuroAnalyzer ハンドラ （デザインモードでは 0 が返る）
    /// </summary>
    public uint NvHandle { get { return (uint)(int)NvHwnd; } }
    public uint MyHandle { get { return (uint)(int)MyHwnd; } }
    public int StartTime { get { return CaltetiaEnv.StartTime; } }
    /// <summary>
    /// Reports "Caltetia" when CaltetiaEnv says the program was started by the paper chart, and
    /// "Std" otherwise.
    /// </summary>
    public string ExeMode { get { return CaltetiaEnv.IsStartByPaperChart ? "Caltetia" : "Std"; } }
    #endregion

    #region Observable properties (set/get by external)
    private string portInfo = "---";
    private string recvTime = "00:00:00";
    /// <summary>
    /// These setters raise PropertyChanged on every assignment, including when the new value equals
    /// the old one.
    /// </summary>
    public string PortInfo {
      get { return portInfo; }
      set {
        portInfo = value;
        NotifyPropertyChanged("PortInfo");
      }
    }
    public string RecvTime {
      get { return recvTime; }
      set {
        recvTime = value;
        NotifyPropertyChanged("RecvTime");
      }
    }
    public string StatusMessage {
      get => message;
      set {
        message = value;
        NotifyPropertyChanged("StatusMessage");
      }
    }
    public bool IsMonitoring {
      get => isMonitoring;
      set {
        isMonitoring = value;
        NotifyPropertyChanged("IsMonitoring");
      }
    }
    /// <summary>
    /// Comm or Sock の判別用プロパティ
    /// </summary>
    public MOD_TYPE ModuleType { get; private set; }

    /// <summary>
    /// 通信モジュールの種類
    /// </summary>
    public enum MOD_TYPE
    {
      NONE = 0,
      COM = 1,
      TCP_SERVER = 2,
      TCP_CLIENT = 3,
    }
    #endregion Observable properties (set/get by external)

    #region INotifyPropertyChanged メンバ
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// 任意のプロパティを変更したことを通知する
    /// DLL内で宣言した場合、WPF 側で PropertyChanged を検知できないようなので、EXE 側に書く。
    /// </summary>
    /// <param name="propName"></param>
    public void NotifyPropertyChanged(string propName = "") {
      // The default empty name tells WPF bindings that all properties of the object changed.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
    /// <summary>
    /// Raises one PropertyChanged event per name, in the order given.
    /// </summary>
    public void NotifyPropertyChanged(params string[] props) {
      foreach (string s in props)
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s));
    }
    #endregion

    #region コンストラクタとデストラクタ
    /// <summary>
    /// Stores the window's HWND in static CaltetiaEnv.MyHwnd. WindowInteropHelper.Handle is
    /// IntPtr.Zero until the window's native source exists, so constructing before the window is
    /// shown stores zero.
    /// </summary>
    public CaltetiaCtrl(CaltetiaWindow wnd) {
      AppWin = wnd;
      CaltetiaEnv.MyHwnd = new WindowInteropHelper(wnd).Handle;
    }
    /// <summary>
    /// ウィンドウを持たない送信専用（SendTextData などは CaltetiaEnv のハンドルのみ使う）
    /// </summary>
    public CaltetiaCtrl() {
    }
#endregion

    /// <summary>
    /// Positional order is baud rate, parity, stop bits, data bits. Fewer items leave the later
    /// defaults untouched, so SetCommDefault(19200, Parity.Even) sets only two. Each element must
    /// box exactly int, Parity or StopBits, or the unboxing cast throws.
    /// </summary>
    public static void SetCommDefault(params object[] def) {
      if (def.Length > 0)
        defBaudRate = (int)def[0];
      if (def.Length > 1)
        defParity = (Parity)def[1];
      if (def.Length > 2)
        defStopBits = (StopBits)def[2];
      if (def.Length > 3)
        defDataBits = (int)def[3];
    }

    /// <summary>
    /// 起動時の引数リストからポートの種類を調べ、シリアルポートか TCPソケットか判定する
    /// </summary>
    public void ParsePortName() {
      // Branches are tried in this order: a name starting with COM, then ListenPort, then
      // ServerName, then a host:port in the port name. A host name that begins with COM is
      // therefore taken by the COM branch.
      if (!string.IsNullOrEmpty(CaltetiaEnv.CaltetiaPortName) && CaltetiaEnv.CaltetiaPortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) {
        // Comm mode
        string[] sar = CaltetiaEnv.CaltetiaPortName.Split(':');
        // For "COM3:/9600/e/1/8", sar[0] is "COM3" and Substring(3) gives 3. Only numbers 1 to 255
        // are accepted, and a bare "COM" fails TryParse.
        if (int.TryParse(sar[0].Substring(3), out var pnum) && pnum > 0 && pnum < 256) {
          // create Comm module if null
          if (Comm == null) Comm = new CaltetiaComm(this);
          // set defaults
          if (defBaudRate != null) Comm.BaudRate = (int)defBaudRate;
          if (defParity != null) Comm.Parity = (Parity)defParity;
          if (defStopBits != null) Comm.StopBits = (StopBits)defStopBits;
          if (defDataBits != null) Comm.DataBits = (int)defDataBits;
          // get arguments
          Comm.PortName = sar[0].Trim().ToUpper();
          CaltetiaEnv.Log(Comm.PortName + "が指定されました");
          // The second field must start with '/'. Splitting "/9600/e/1/8" on '/' gives "", "9600",
          // "e", "1", "8", so ar[1] holds the baud rate. A non-numeric baud rate keeps the current
          // one.
          if (sar.Length > 1 && sar[1].Length > 1 && sar[1][0] == '/') {
            var ar = sar[1].Split('/');
            if (int.TryParse(ar[1], out var bps))
              Comm.BaudRate = bps;
            if (ar.Length > 2 && ar[2].Length > 0) {
              // Parity is picked by its first letter; anything else, 'n' included, means None.
              // An empty field keeps the current parity.
              Comm.Parity = (ar[2].ToLower()[0]) switch {
                's' => Parity.Space,
                'o' => Parity.Odd,
                'e' => Parity.Even,
                'm' => Parity.Mark,
                _ => Parity.None
              };
            }
            if (ar.Length > 3) {
              string stpbt = ar[3].Trim();
              // Any text other than "1", "1.5" or "2", an empty field included, sets
              // StopBits.None.
              Comm.StopBits = stpbt switch {
                "1" => StopBits.One,
                "1.5" => StopBits.OnePointFive,
                "2" => StopBits.Two,
                _ => StopBits.None
              };
            }
            // Only 6 to 12 is accepted; any other number becomes 8, and non-numeric text keeps the
            // current value.
            if (ar.Length > 4 && int.TryParse(ar[4], out var dbcnt))
              Comm.DataBits = (dbcnt > 5 && dbcnt < 13) ? dbcnt : 8;
          }
          else if (CaltetiaEnv.CaltetiaBaudRate >= 2400) {
            // arguments not specified, but baudrate specified in caltetia file
            Comm.BaudRate = CaltetiaEnv.CaltetiaBaudRate;
          }
          ModuleType = MOD_TYPE.COM;
          // Built from the settings Comm actually holds after parsing, for example
          // "COM3:/9600/e/1/8".
          PortInfo = GetCommParamer();
          return;
        }
        // Reached when the digits after COM are invalid. The early return also skips creating
        // Sock.
        CaltetiaEnv.Log("COMポートの指定が間違っています[" + sar[0] + "]");
        ModuleType = MOD_TYPE.NONE;
        PortInfo = "---";
        return;
      }
      else if (CaltetiaEnv.ListenPort > 0) {
        // A listen port wins over a configured server name.
        ModuleType = MOD_TYPE.TCP_SERVER;
        PortInfo = "Listen:" + CaltetiaEnv.ListenPort;
        CaltetiaEnv.Log("Env [TCP Server mode] " + PortInfo);
      }
      else if (!string.IsNullOrEmpty(CaltetiaEnv.ServerName)) {
        ModuleType = MOD_TYPE.TCP_CLIENT;
        PortInfo = CaltetiaEnv.ServerName + ":" + CaltetiaEnv.ServerPort;
        CaltetiaEnv.Log("Env [TCP Client mode] " + PortInfo);
      }
      else if (!string.IsNullOrEmpty(CaltetiaEnv.CaltetiaPortName) && CaltetiaEnv.CaltetiaPortName.IndexOf(':') > 0) {
        // For "host:5000" the server becomes "host". The port is taken only in the range 2 to
        // 65535; otherwise ServerPort keeps its earlier value. IndexOf > 0 rejects a colon in the
        // first position.
        string[] sar = CaltetiaEnv.CaltetiaPortName.Split(':');
        CaltetiaEnv.ServerName = sar[0].Trim();
        if (sar.Length > 1 && int.TryParse(sar[1].Trim(), out var port) && port > 1 && port < 65536)
          CaltetiaEnv.ServerPort = port;
        ModuleType = MOD_TYPE.TCP_CLIENT;
        PortInfo = CaltetiaEnv.ServerName + ":" + CaltetiaEnv.ServerPort;
        CaltetiaEnv.Log("Env [TCP Client mode] " + PortInfo);
      }
      else {
        CaltetiaEnv.Log("Env ポートが正しく指定されていません");
        ModuleType = MOD_TYPE.NONE;
      }
      // The COM branches return earlier, so Sock is created only for the TCP modes.
      if (ModuleType!= MOD_TYPE.NONE && Sock == null)
        Sock = new CaltetiaSock(this);
    }

    /// <summary>
    /// 指定したシリアルポートをオープンする
    /// 既にオープンしていた場合は false が返る
    /// </summary>
    /// <returns></returns>
    public bool OpenCommPort() {
      // Comm must already exist, which means ParsePortName ran in COM mode. Returns false only
      // when the port is open and Step is past None.
      if (Comm.IsOpen && Comm.Step > CaltetiaComm.CommStep.None) {
        CaltetiaEnv.Log("シリアルポートはすでにオープンされています");
        return false;
      }
      var com_ports = SerialPort.GetPortNames();
      // Array.IndexOf compares case-sensitively, which is why ParsePortName upper-cases the name.
      if (Array.IndexOf(com_ports, Comm.PortName) < 0) {
        string msg = "シリアルポート" + Comm.PortName + "は使用することが出来ません";
        MessageBox.Show(msg, "ポート指定エラー", MessageBoxButton.OK);
        CaltetiaEnv.Log(msg);
        return false;
      }
      // Retries until Open succeeds or the user answers No. Each failure logs and shows a modal
      // box that blocks the calling thread.
      while (!Comm.Open()) {
        string msg = Comm.PortName + "のオープンに失敗しました";
        CaltetiaEnv.Log(msg);
        if (MessageBox.Show(msg + "\r\n再度処理を実行しますか？",
          Comm.PortName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
          return false;
      }
      CaltetiaEnv.Log(Comm.PortName + "をオープンしました");  // event callback "Opened" overshadowed
      Comm.Step = CaltetiaComm.CommStep.Open;
      return true;
    }

    #region Serial port monitor
    /// <summary>
    /// CommPort をモニタリングモードに設定し、ステータスを監視できるようにする
    /// </summary>
    /// <returns></returns>
    public bool CommMonStart() {
      // Short-circuits, so OpenCommPort is not called when Comm is null. The return value equals
      // the new IsMonitoring, whose setter notifies bindings.
      if (Comm != null && OpenCommPort()) {
        Comm.Step = CaltetiaComm.CommStep.Open;
        return (IsMonitoring = true);
      }
      CaltetiaEnv.Log("CommMonStart シリアルポートOpen に失敗しました");
      return (IsMonitoring = false);
    }

    /// <summary>
    /// CommPort をモニタリングモードから解除し、モニタリングを終了する
    /// </summary>
    /// <returns></returns>
    public bool CommMonStop() {
      // Monitoring is marked off first, even when the port is already closed.
      IsMonitoring = false;
      if (Comm != null && Comm.IsOpen) {
        // Pending bytes in both directions are dropped before Close.
        Comm.DiscardInBuffer();
        Comm.DiscardOutBuffer();
        Comm.Close();
        Comm.Step = CaltetiaComm.CommStep.None;
        return true;
      }
      CaltetiaEnv.Log("CommMonStop - シリアルポートはすでに閉じられています");
      return false;
    }

    /// <summary>
    /// COMポートの現在の設定を COMx:/bps/p/s/dbc の形式で返す
    /// </summary>
    /// <returns></returns>
    public string GetCommParamer() {
      // The letters match what ParsePortName reads, so the output can be parsed back. "n" and any
      // unknown letter both map back to None.
      string par2char(Parity par) {
        return par switch {  // C# 8.0
          Parity.Space => "s",
          Parity.Odd => "o",
          Parity.Even => "e",
          Parity.Mark => "m",
          Parity.None => "n",
          _ => "?"
        };
      }
      // StopBits.None prints as "0", which ParsePortName turns back into None through its default
      // case.
      string stopbits2str(StopBits sbits) {
        return sbits switch {
          StopBits.One => "1",
          StopBits.OnePointFive => "1.5",
          StopBits.Two => "2",
          StopBits.None => "0",
          _ => "?"
        };
      }
      // Without a serial module this returns Sock's ServerUri, or null when Sock is also missing.
      if (Comm == null)
        return Sock?.ServerUri;
      return $"{Comm.PortName}:/{Comm.BaudRate:D}/{par2char(Comm.Parity)}/{stopbits2str(Comm.StopBits)}/{Comm.DataBits}";
    }
    #endregion // Serial port monitor
#region scm by serialport

    /// <summary>
    /// Called from the receive thread. Dispatcher.Invoke is synchronous, so that thread waits until
    /// AppWin.DataRecvComm returns and the buffer is not reused during handling.
    /// </summary>
    internal void FireDataRecvComm(byte[] data, int len) {
      if (AppWin.Dispatcher.CheckAccess())
        AppWin.DataRecvComm(data, len, Comm);
      else
        AppWin.Dispatcher.Invoke(delegate () { AppWin.DataRecvComm(data, len, Comm); });
    }
    /// <summary>
    /// Works the same way as FireDataRecvComm, passing along the TcpClient the bytes came from.
    /// </summary>
    internal void FireDataRecvSock(byte[] data, int len, System.Net.Sockets.TcpClient tcp) {
      if (AppWin.Dispatcher.CheckAccess())
        AppWin.DataRecvSock(data, len, tcp);
      else
        AppWin.Dispatcher.Invoke(delegate () { AppWin.DataRecvSock(data, len, tcp); });
    }

    #endregion

    #region Check whether 'PaperChart Viewer' is running
    /// <summary>
    /// MetaChart2 あるいは PaperChartViewer が動作中であるかを調べる
    /// </summary>
    /// <param name="mutex"></param>
    /// <returns></returns>
    public static bool CheckMutex(string mutex = "metaChartIsMonitoring") {
      // OpenMutex returns zero when no mutex of that name can be opened. The handle is closed at
      // once, because only the mutex's existence is tested.
      IntPtr hMutex = Win32Api.OpenMutex(0x001F0001, false, mutex);
      if (hMutex == IntPtr.Zero)
        return false;
      Win32Api.CloseHandle(hMutex);
      return true;
    }
    /// <summary>
    /// PaperChartViewer のアプリケーション名のミューテックスが作られているかチェック
    /// </summary>
    /// <returns>true: PaperChartViewer がモニタリング中</returns>
    public static bool IsCaltetiaMonitoring() {
      return CaltetiaCtrl.CheckMutex("metaChartIsMonitoring");
    }

    #endregion Check whether 'PaperChart Viewer' is running

    #region コマンド送信
    /// <summary>
    /// 文字列を送信する
    /// </summary>
    /// <param name="uCmd"></param>
    /// <returns></returns>
    public bool SendTextData(string text, uint uCmd = SCM_CMD_REMARKS) {
      // Returns false when the viewer handle is unset or no longer names a window. True means only
      // that the message was sent.
      if (NvHwnd == IntPtr.Zero || !Win32Api.IsWindow(NvHwnd)) {
        return false;
      }
      // Length comes from the Shift-JIS byte count, not the character count.
      var btext = Const.SJIS.GetBytes(text);
      int tlen = btext.Length;
      // One extra byte holds the terminating zero, and cbData counts it.
      IntPtr ptr = Marshal.AllocHGlobal(tlen + 1);
      Marshal.Copy(btext, 0, ptr, tlen);
      Marshal.WriteByte(ptr, tlen, 0);  // null-terminated

      Win32Api.COPYDATASTRUCT cs = new() {
        dwData = (IntPtr)uCmd,
        cbData = (uint)(tlen + 1),
        lpData = ptr
      };
      // SendMessage returns only after the viewer has handled WM_COPYDATA, so the buffer can be
      // freed right after.
      Win32Api.SendMessage(NvHwnd, Win32Api.WM_COPYDATA, MyHwnd, ref cs);
      Marshal.FreeHGlobal(ptr);
      return true;
    }
    /// <summary>
    /// 患者属性を送信する
    /// </summary>
    /// <param name="dmg"></param>
    /// <returns></returns>
    public bool SendDemographs(string dmg) {
      // Produces "/demographs/" followed by each entry on its own CRLF-plus-tab line. The array
      // overload repeats this for every element.
      return SendTextData("/demographs/\r\n\t" + dmg, SCM_CMD_REMARKS);
    }
    public bool SendDemographs(string[] arDemographs) {
      var sb = new StringBuilder("/demographs/");
      foreach (string dmg in arDemographs)
        sb.Append("\r\n\t").Append(dmg);
      return SendTextData(sb.ToString(), SCM_CMD_REMARKS);
    }
    /// <summary>
    /// メモを送信する
    /// </summary>
    /// <param name="rem"></param>
    /// <param name="time"></param>
    /// <returns></returns>
    public bool SendRemarks(CaltetiaRemarks rem, DateTime time) {
      string str = string.Format("/remarks/\r\n\t{0}\r\n\t\t(){1}{2},\u0013{3}",
        rem.Remark, rem.RemType, UnixTime.GetUnixTime(time), rem.Comment);
      return SendTextData(str, SCM_CMD_REMARKS);
    }
    public bool SendRemarks(string remk, string comt, string typ, DateTime time) {
      string str = string.Format("/remarks/\r\n\t{0}\r\n\t\t(){1}{2},\u0013{3}",
        remk, typ, UnixTime.GetUnixTime(time), comt);
      return SendTextData(str, SCM_CMD_REMARKS);
    }

    /// <summary>
    /// (self) DOP system のリアルタイム送信用広関数
    /// </summary>
    /// <param name="agent"></param>
    /// <param name="flow"></param>
    /// <param name="injtype"></param>
    /// <returns></returns>
    public bool SendAdministration(CaltetiaAgent agent, double flow, char injtype, DateTime time) {
      // The dose is scaled by AgentFactor, so 5 with a unit starting with μ becomes 5000. The "*"
      // field is a literal.
      double dose = agent.AgentDose * agent.AgentFactor;
      string str = $"/administrations/\r\n\t{agent.AgentParam}\r\n"
        + $"\t\t(){UnixTime.GetUnixTime(time)},{flow},*,{dose},{agent.AgentVolume},{injtype}";
      return SendTextData(str, SCM_CMD_REMARKS);
    }

    /// <summary>
    /// Last weight that was sent. It starts at 0, so the first valid weight is always sent.
    /// </summary>
    private double fPrevWeight;
    /// <summary>
    /// 体重を送信する
    /// </summary>
    /// <param name="bw"></param>
    /// <returns></returns>
    public bool SendBodyWeight(double bw) {
      // Sends only when the weight changed and lies strictly between 0.5 and 200. Repeating the
      // same value returns false. 65 is sent as "65.0".
      if (bw != fPrevWeight && bw > 0.5 && bw < 200.0) {
        fPrevWeight = bw;
        return SendTextData(string.Format("/adm_bw/\r\n\t{0:0.0}", bw), SCM_CMD_REMARKS);
      }
      return false;
    }

    public bool SendOpenFile(string file) {
      // "dir\\rec.dat" becomes "dir\\rec.wna". The path is sent with the param command only when
      // that file exists.
      string wfile = System.IO.Path.ChangeExtension(file, ".wna");
      if (System.IO.File.Exists(wfile))
        return SendTextData(wfile, SCM_CMD_PARAM);
      return false;
    }
    /// <summary>
    /// 共通 Unix 時間を代入できるようにするため、オフセットを省きました
    /// </summary>
    /// <param name="buf"></param>
    /// <param name="offs"></param>
    /// <param name="time"></param>
    /// <returns></returns>
    private int SetUnixTime(byte[] buf, ref int offs, DateTime time) {
      // Times in the future are clamped to now.
      if (time > DateTime.Now)
        time = DateTime.Now;
      int srctime = UnixTime.GetUnixTime(time);
      // Milliseconds since StartTime, or 0 at or before it. With StartTime 1000 and time 1012, rt
      // is 12000, written big-endian as 00 00 2E E0 and followed by the 0xff separator.
      uint rt = (srctime > StartTime) ? (uint)((srctime - StartTime) * 1000) : 0;
      buf[offs++] = (byte)((rt >> 24) & 0xff);
      buf[offs++] = (byte)((rt >> 16) & 0xff);
      buf[offs++] = (byte)((rt >> 8) & 0xff);
      buf[offs++] = (byte)(rt & 0xff);
      buf[offs++] = 0xff;
      return offs;
    }
    private int SetCaltetiaNumData(byte[] buf, ref int offs, CaltetiaNumData pnd) {
      // Paired data writes one entry per non-null slot, joined by 0xff only when a later slot
      // follows. If every slot is null, nothing is written. Unpaired data writes its first
      // non-null slot alone, slot 0 when all are null.
      if (pnd.isPaired) {
        // With Data[0] and Data[2] set and Data[1] null, this writes entry 0, then 0xff, then
        // entry 2.
        for (int i = 0; i < 3; i++) {
          if (pnd.Data[i] != null) {
            AddItemData(ref offs, (byte)i);
            if ((i == 0 && (pnd.Data[1] != null || pnd.Data[2] != null)) || (i == 1 && pnd.Data[2] != null))
              buf[offs++] = 0xff;  // 次が存在するとき
          }
        }
      }
      else
        AddItemData(ref offs, (byte)Math.Max(0, Array.FindIndex(pnd.Data, d => d != null)));
      return offs;
      // Local method //
      int AddItemData(ref int ofx, byte index) {
        // Entry layout is the Shift-JIS item name, an index byte when nonzero, a zero, the unit
        // high and low bytes, the exponent byte and a 3-byte mantissa. That makes each entry 7 or
        // 8 bytes longer than the name.
        byte[] str = Const.SJIS.GetBytes(pnd.Item);
        for (int i = 0; i < str.Length; i++)
          buf[ofx++] = str[i];
        // Index 0 leaves the name unchanged. Indexes 1 and 2 are never zero, so the terminator
        // stays distinct.
        if (index != 0)
          buf[ofx++] = index;
        buf[ofx++] = 0;  // null to indicate end of string
        buf[ofx++] = (byte)((pnd.Unit >> 8) & 0xff);  // unit y-byte
        buf[ofx++] = (byte)(pnd.Unit & 0xff);    // unit x-byte
        CaltetiaFloat pf  = pnd.Data[index];
        // An empty slot or a zero mantissa writes four zero bytes, and the exponent is not kept.
        if (pf == null || pf.Mantissa == 0) {
          buf[ofx++] = 0x00;  // exponent
          buf[ofx++] = 0x00;  // mantissa = 0 (4byte)
          buf[ofx++] = 0x00;
          buf[ofx++] = 0x00;
        }
        else {
          buf[ofx++] = ((byte)((pf.Exponent & 0xFF)));  // exponent
          // The exponent goes out as its low byte, so -2 becomes 0xFE. Only the low 24 bits of the
          // mantissa are written: 12345 gives 00 30 39.
          buf[ofx++] = ((byte)((pf.Mantissa >> 16) & 0xFF));
          buf[ofx++] = ((byte)((pf.Mantissa >> 8) & 0xFF));
          buf[ofx++] = ((byte)((pf.Mantissa) & 0xFF));
        }
        return ofx;
      } // end of local method
    }
    public bool SendBinaryData(byte[] data, int len) {
      if (NvHwnd == IntPtr.Zero || !Win32Api.IsWindow(NvHwnd)) {
        return false;
      }
      // The zero byte after the data is allocated, but cbData is len, so it lies outside the
      // announced size.
      var ptr = Marshal.AllocHGlobal(len + 1);  // alloc = data length + 1
      Marshal.Copy(data, 0, ptr, len);
      Marshal.WriteByte(ptr, len, 0);  // null-terminated

      Win32Api.COPYDATASTRUCT cs = new() {
        dwData = (IntPtr)SCM_CMD_NUMERICS,
        cbData = (uint)len,
        lpData = ptr
      };
      Win32Api.SendMessage(NvHwnd, Win32Api.WM_COPYDATA, MyHwnd, ref cs);
      Marshal.FreeHGlobal(ptr);
      return true;
    }
    /// <summary>
    /// アラーム文字列を送信する
    /// </summary>
    /// <param name="alarm"></param>
    /// <param name="time"></param>
    /// <returns></returns>
    public bool SendAlarm(string alarm, DateTime time) {
      // Null, empty or whitespace-only text sends nothing.
      if (string.IsNullOrWhiteSpace(alarm))
        return false;
      var balarm = Const.SJIS.GetBytes(alarm);
      int alen = balarm.Length;
      // The frame needs 1 type byte, 5 time bytes, the text and 1 terminator, which is alen + 7,
      // within the alen + 16 allocated.
      var dbuf = new byte[alen + 16];
      int dofs = 0;
      // Leading record-type byte: 0x4 here, while SendNumData writes 0x1.
      dbuf[dofs++] = 0x4;
      SetUnixTime(dbuf, ref dofs, time);
      Buffer.BlockCopy(balarm, 0, dbuf, dofs, alen);
      dofs += alen;
      dbuf[dofs++] = 0;  // null to indicate end of string
      return SendBinaryData(dbuf, dofs);
    }
    /// <summary>
    /// 数値モニタデータを送信する
    /// Command.SCM_CMD_NUMERIC
    /// </summary>
    /// <param name="pnd"></param>
    /// <param name="time"></param>
    /// <returns></returns>
    public bool SendNumData(CaltetiaNumData pnd, DateTime time) {
      // 256 bytes hold the 6-byte header plus up to three entries, each 8 bytes longer than the
      // item name, plus their separators.
      var dbuf = new byte[256];
      int dofs = 0;
      dbuf[dofs++] = 0x1;
      SetUnixTime(dbuf, ref dofs, time);
      SetCaltetiaNumData(dbuf, ref dofs, pnd);
      return SendBinaryData(dbuf, dofs);
    }
    public bool SendNumData(CaltetiaNumData[] arPnd, DateTime time) {
      int ndcnt = arPnd.Length;
      if (ndcnt < 1) return false;
      // Allows 128 bytes per element. Elements after the first are preceded by a 0xff separator,
      // and all of them share one time stamp.
      var dbuf = new byte[128 * ndcnt];
      int dofs = 0;
      dbuf[dofs++] = 0x1;
      SetUnixTime(dbuf, ref dofs, time);
      SetCaltetiaNumData(dbuf, ref dofs, arPnd[0]);
      for (int i = 1; i < ndcnt; i++) {
        dbuf[dofs++] = 0xff;
        SetCaltetiaNumData(dbuf, ref dofs, arPnd[i]);
      }
      return SendBinaryData(dbuf, dofs);
    }
    public bool SendMenuID(int nCmd) {
      if (FrameHwnd == IntPtr.Zero || !Win32Api.IsWindow(FrameHwnd)) {
        return false;
      }
      const uint WM_COMMAND = 0x0111;
      // Posts a menu-style command: wParam carries the ID and lParam is zero. Returns false when
      // the frame handle is unset or stale.
      Win32Api.SendMessage(FrameHwnd, WM_COMMAND, (IntPtr)nCmd, IntPtr.Zero);
      return true;
    }
    /// <summary>
    /// Same as the instance overload, but with a caller-supplied window instead of the frame
    /// handle.
    /// </summary>
    public static bool SendMenuID(IntPtr handle, int nCmd) {
      if (handle == IntPtr.Zero || !Win32Api.IsWindow(handle)) {
        return false;
      }
      const uint WM_COMMAND = 0x0111;
      Win32Api.SendMessage(handle, WM_COMMAND, (IntPtr)nCmd, IntPtr.Zero);
      return true;
    }
#endregion
    /// <summary>
    /// Close ボタンを除去
    /// </summary>
    /// <param name="handle"></param>
    public static void DisableCloseMenu(IntPtr handle) {
      // GetSystemMenu with 0 returns the window's current system menu, and SC_CLOSE is removed
      // from it.
      Win32Api.RemoveMenu(Win32Api.GetSystemMenu(handle, 0), Win32Api.SC_CLOSE, 0);
    }
    public void DisableCloseMenu() {
      DisableCloseMenu(MyHwnd);
    }
    /// <summary>
    /// Last hot-key ID passed to SetHotKey. RemoveHotKey uses it when no ID is given.
    /// </summary>
    private int nHotKey;
    /// <summary>
    /// ホットキーを登録する（MOD_KEY, VIRTUAL_KEY で指定）
    /// </summary>
    /// <param name="ID"></param>
    /// <param name="MOD_KEY"></param>
    /// <param name="KEY"></param>
    /// <returns></returns>
    /// <remarks></remarks>
    public bool SetHotKey(int ID, int MOD_KEY, int KEY) {
      // The ID is stored before registration, so it is recorded even when RegisterHotKey fails.
      return Win32Api.RegisterHotKey(MyHwnd, nHotKey = ID, MOD_KEY, KEY) != 0;
    }
    /// <summary>
    /// ホットキーを登録する（MOD_KEY, 16進文字列 で指定）
    /// </summary>
    /// <param name="id"></param>
    /// <param name="modkey"></param>
    /// <param name="str"></param>
    /// <returns></returns>
    public bool SetHotKey(int id, int modkey, string str) {
      // Only a lowercase "0x" prefix is accepted; "0x7B" registers key code 123. Anything else
      // returns false without registering.
      if (str.StartsWith("0x")
          && int.TryParse(str.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out var vk))
        return Win32Api.RegisterHotKey(MyHwnd, nHotKey = id, modkey, vk) != 0;
      return false;
    }
    /// <summary>
    /// ホットキーを解除する
    /// </summary>
    /// <param name="id"></param>
    public void RemoveHotKey(int id = 0) {
      // Does nothing until some ID above 0 has been stored. The default ID 0 unregisters the last
      // stored one.
      if (nHotKey > 0)
        Win32Api.UnregisterHotKey(MyHwnd, id > 0 ? id : nHotKey);
    }
  }

  /// <summary>
  /// One item code and unit with up to three decimal slots. isPaired decides whether
  /// SetCaltetiaNumData writes every filled slot or only the first.
  /// </summary>
  public class CaltetiaNumData
  {
    public string Item { get; private set; }
    public uint Unit { get; private set; }
    public CaltetiaFloat[] Data { get; } = new CaltetiaFloat[3] { null, null, null };
    /// <summary>
    /// These shortcuts read slot 0 only and return 0 when it is empty.
    /// </summary>
    public int Mantissa => Data[0] == null ? 0 : Data[0].Mantissa;
    public int Exponent => Data[0] == null ? 0 : Data[0].Exponent;
    public bool isPaired = false;

    /// <summary>
    /// ２つないし３つのデータを持った CaltetiaNumData
    /// </summary>
    /// <param name="item"></param>
    /// <param name="unit"></param>
    /// <param name="src"></param>
    /// <param name="index"></param>
    public CaltetiaNumData(string item, uint unit, CaltetiaFloat src, int index = 0) {
      SetItemCode(item, unit);
      isPaired = false;
      // An index outside 0 to 2 falls back to slot 0.
      if (index < 0 || index > 2) index = 0;
      Data[index] = src;
    }
    /// <summary>
    /// Leaves isPaired at its initializer, false.
    /// </summary>
    public CaltetiaNumData(string item, uint unit, double x, int index = 0) {
      SetItemCode(item, unit);
      if (index < 0 || index > 2) index = 0;
      Data[index] = new CaltetiaFloat(x);
    }
    public CaltetiaNumData(string item, uint unit, double?[] xx) {
      SetItemCode(item, unit);
      // Paired whenever the array has more than one element, even if xx[1] is null. xx[0] is read
      // unconditionally, so the array needs at least one element.
      isPaired = xx.Length > 1;
      if (xx[0] != null)
        Data[0] = new CaltetiaFloat(xx[0].Value);
      if (xx.Length > 1 && xx[1] != null) {
        isPaired = true;
        Data[1] = new CaltetiaFloat(xx[1].Value);
      }
      if (xx.Length > 2 && xx[2] != null) {
        Data[2] = new CaltetiaFloat(xx[2].Value);
      }
    }
    public CaltetiaNumData(string item, uint unit, string vstr, int index = 0) {
      SetItemCode(item, unit);
      if (index < 0 || index > 2) index = 0;
      Data[index] = new CaltetiaFloat(vstr);
    }
    public CaltetiaNumData(string item, uint unit, string[] ar) {
      SetItemCode(item, unit);
      // Always paired. Blank strings leave their slot null, and elements after the third are
      // ignored.
      isPaired = true;
      for (int i = 0; i < 3 && i < ar.Length; i++) {
        if (!string.IsNullOrWhiteSpace(ar[i]))
          Data[i] = new CaltetiaFloat(ar[i]);
      }
    }

    private void SetItemCode(string item, uint unit) {
      Item = item;
      Unit = unit;
    }
  }

  /// <summary>
  /// Parses "item,unit,function", with ':' also accepted as a separator. Splitting into at most
  /// three parts leaves any further separators inside the function text.
  /// </summary>
  public class CaltetiaItemUnit
  {
    public string Item { get; }
    public uint Unit { get { return _unit; } }
    public string Text { get; }
    public int TransMode;
    private uint _unit;
    private double _fa, _fb;
    private int _dcp;

    public override string ToString() {
      return Text;
    }
    public CaltetiaItemUnit(string s) {
      Text = s;
      string[] a = s.Split(new char[] { ',', ':' }, 3);
      Item = a[0].Trim();
      // A unit starting with "0x" is parsed as hex, and a parse failure leaves 0. Other names go
      // through Const.UnitCode. A missing or blank unit gives 0x200.
      if (a.Length > 1 && !string.IsNullOrWhiteSpace(a[1])) {
        string U = a[1].Trim();
        if (U.StartsWith("0x")) {
          _ = uint.TryParse(U.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out _unit);
        }
        else {
          _unit = Const.UnitCode(U);
        }
      }
      else
        _unit = 0x200;
      if (a.Length > 2) {  // linear transformation function
        string[] func = a[2].Split('|');
        // Expects "LI|a|b" with "LI" anywhere in the first part. An a that is zero or unparsable
        // leaves TransMode 0, so Trans returns its input unchanged.
        if (func.Length > 1 && func[0].IndexOf("LI") >=0) {
          double.TryParse(func[1], out _fa);
          if (_fa != 0.0) {
            TransMode = 1;
            if (func.Length > 2) {
              string sFb = func[2];
              _ = double.TryParse(sFb, out _fb);
              // Counts the digits after the point in b as written: "0.50" gives 2. A point in the
              // first position, as in ".5", gives 0.
              _dcp = (sFb.IndexOf('.') > 0) ? sFb.Length - sFb.IndexOf('.') - 1 : 0;
            }
          }
        }
      }
    }
    public double Trans(double x) {
      if (TransMode == 0)
        return x;
      double y = _fa * x + _fb;
      // With "LI|2|0.5", x = 1.234 gives 2.968, rounded to 1 decimal as 3.0. When b has no
      // decimals, the result is not rounded.
      return _dcp != 0 ? Math.Round(y, _dcp, MidpointRounding.AwayFromZero) : y;
    }

    public double Trans(string str) {
      // Unparsable text returns 0.0 without applying the transform.
      return double.TryParse(str, out var x) ? Trans(x) : 0.0;
    }
  }

  /// <summary>
  /// Holds a decimal as Mantissa × 10^Exponent, which is the form SetCaltetiaNumData writes.
  /// </summary>
  public class CaltetiaFloat
  {
    public int Mantissa { get; private set; }
    public int Exponent { get; private set; }
    public double Value { get => Mantissa * Math.Pow(10.0, Exponent); }
    public CaltetiaFloat(int mantissa, int exponent) {
      Mantissa = mantissa;
      Exponent = exponent;
    }
    public CaltetiaFloat(double x) {
      Exponent = 0;
      if (x != 0.0) {
        // Whole numbers keep exponent 0, so 120.0 becomes 120 and 0.
        if (x % 1.0 == 0.0) {
          Mantissa = (int)x;
          return;
        }
        // Multiplies by 10 until the value is whole, its magnitude reaches 1,000,000, or the
        // exponent hits -10. 36.5 becomes 365 with exponent -1.
        do {
          x = x * 10;
          Exponent--;
        } while ((x % 1.0 != 0.0) && (x < 1000000) && (x > -1000000) && (Exponent > -10));
        // Truncation toward zero drops any fraction left when the loop stops on a limit.
        Mantissa = (int)Math.Truncate(x);
      }
      else
        Mantissa = 0;
    }
    public CaltetiaFloat(string vstr) {
      string vs = vstr.Trim();
      // The exponent is minus the number of digits after the point. "12.34" has dp 2 and length 5,
      // giving -2 and mantissa 1234, and "-1.5" gives -15 and -1. Unparsable text leaves the
      // mantissa at 0.
      int dp = vs.IndexOf('.');
      int mantissa;
      if (dp == -1) {
        Exponent = 0;
        int.TryParse(vs, out mantissa);
      }
      else {
        Exponent = dp - vs.Length + 1;
        int.TryParse(vs.Remove(dp, 1), out mantissa);
      }
      Mantissa = mantissa;
    }
    /// <summary>
    /// コピーコンストラクタ
    /// </summary>
    /// <param name="src"></param>
    public CaltetiaFloat(CaltetiaFloat src) {
      Mantissa = src.Mantissa;
      Exponent = src.Exponent;
    }
  }

  /// <summary>
  /// Immutable. RemType is optional and may be null, which SendRemarks writes as nothing.
  /// </summary>
  public class CaltetiaRemarks
  {
    public string Remark { get; }
    public string Comment { get; }
    public string RemType { get; }
    public CaltetiaRemarks(string remark, string comment, string remtype = null) {
      Remark = remark;
      Comment = comment;
      RemType = remtype;
    }
  }

  /// <summary>
  /// Parses "code?name,dose,volume,unit,precision" and derives the unit code, factor, concentration
  /// and the parameter string that SendAdministration sends.
  /// </summary>
  public class CaltetiaAgent
  {
    private string _codeName;
    public string AgentName { get; set; }
    public double AgentDose { get; set; }
    public double AgentVolume { get; set; }
    public double AgentConcentration { get; set; }
    public string AgentCode { get; set; }
    public string AgentUnitName { get; set; }
    public uint AgentUnitCode { get; set; }
    public string AgentPrecision { get; set; }
    public string AgentParam { get; set; }
    public double AgentFactor { get; private set; }

    public CaltetiaAgent() {}

    public CaltetiaAgent(string str) {
      Init(str);
    }
    /// <summary>
    /// Also copies the private _codeName, so calling RecalcAgent on the copy rebuilds the same
    /// AgentParam.
    /// </summary>
    public CaltetiaAgent(CaltetiaAgent pa) {
      AgentName = pa.AgentName;
      AgentDose = pa.AgentDose;
      AgentVolume = pa.AgentVolume;
      AgentConcentration = pa.AgentConcentration;
      AgentCode = pa.AgentCode;
      AgentUnitName = pa.AgentUnitName;
      AgentUnitCode = pa.AgentUnitCode;
      AgentPrecision = pa.AgentPrecision;
      AgentParam = pa.AgentParam;
      AgentFactor = pa.AgentFactor;
      _codeName = pa._codeName;
    }

    public override string ToString() {
      return AgentName;
    }
    private void Init(string str) {
      AgentDose = AgentVolume = 0.0;
      AgentFactor = 1.0;  // otherwise multiplied by zero yields zero!!
      string[] arg = str.Split(',');
      // "D01?Drug" yields code "D01" and name "Drug". Without '?', the whole field is the name and
      // the code is null.
      string[] k_n = arg[0].Split('?');
      if (k_n.Length > 1) {
        AgentCode = k_n[0];
        AgentName = k_n[1];
      }
      else {
        AgentName = arg[0];
        AgentCode = null;
      }
      // The full first field, '?' included, starts AgentParam.
      _codeName = arg[0];
      if (arg.Length > 1) {
        // Unparsable dose or volume becomes 0.
        AgentDose = (double.TryParse(arg[1], out double val)) ? val : 0.0;
      }
      if (arg.Length > 2) {
        AgentVolume = (double.TryParse(arg[2], out double val)) ? val : 0.0;
      }
      if (arg.Length > 3) {
        AgentUnitName = arg[3];
      }
      if (arg.Length > 4) {
        AgentPrecision = arg[4];
      }
      RecalcAgent();
    }
    /// <summary>
    /// Call this after changing the unit name, dose, volume or precision so the derived fields
    /// follow.
    /// </summary>
    public void RecalcAgent() {
      if (!string.IsNullOrEmpty(AgentUnitName)) {
        AgentUnitCode = Const.UnitCode(AgentUnitName);
        // Only when the first lookup returns 0 is a "/hr" or "/h" suffix rewritten to "/hour" and
        // looked up again.
        if (AgentUnitCode == 0) { // UnitCode not found
          if (AgentUnitName.EndsWith("/hr"))
            AgentUnitCode = Const.UnitCode(AgentUnitName.Replace("/hr", "/hour"));
          else if (AgentUnitName.EndsWith("/h"))
            AgentUnitCode = Const.UnitCode(AgentUnitName.Replace("/h", "/hour"));
        }
      }
      // Units beginning with μ get factor 1000; all others get 1.
      AgentFactor = (!string.IsNullOrEmpty(AgentUnitName) && AgentUnitName.StartsWith("μ")) ? 1000 : 1;  // convert ug to mg
      // Dose × 100 / volume, so dose 50 in volume 50 gives 100. A zero volume gives 0.
      AgentConcentration = (AgentVolume != 0.0) ? ((AgentDose * 100.0) / AgentVolume) : 0;
      // For "D01?Drug", unit "mg/hour" and precision "0.1", this gives
      // "D01?Drug,,,BP,mg/hour,0.1".
      AgentParam = _codeName + ",,,BP," + AgentUnitName + "," + AgentPrecision;
    }
  }
}
