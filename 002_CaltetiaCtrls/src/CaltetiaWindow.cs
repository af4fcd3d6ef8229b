/*
 * Base window that creates the shared CaltetiaCtrl once its handle exists, hands it to a
 * BaseControl, and routes serial and socket receive callbacks into one decoding path that shows
 * text on that control. SetBaseControl must come after OnLoaded, because it copies the static
 * Caltetia reference at the moment it is called.
 */
using System.Net.Sockets;
using System.Text;
using System.Windows;

namespace CaltetiaCtrls
{
  /// <summary>
  /// モジュールのウィンドウの基底クラス
  /// </summary>
  public class CaltetiaWindow : Window
  {
    /// <summary>
    /// Static, so every window shares it; each OnLoaded replaces the previous instance.
    /// </summary>
    public static CaltetiaCtrl Caltetia;
    public BaseControl BaseCtrl;

    public CaltetiaWindow() {
      Loaded += OnLoaded;
    }

    /// <summary>
    /// ウィンドウハンドルが出来てから CaltetiaCtrl を生成する
    /// </summary>
    public virtual void OnLoaded(object sender, RoutedEventArgs e) {
      Caltetia = new CaltetiaCtrl(this);
      Caltetia.ParsePortName();
      // paperChart から起動されたときは非表示なので、自分でモニタリングを開始する
      if (CaltetiaEnv.IsStartByPaperChart)
        Dispatcher.BeginInvoke(new System.Action(() => MonitorStart()));
    }

    public void SetBaseControl(BaseControl ctrl) {
      BaseCtrl = ctrl;
      BaseCtrl.Caltetia = Caltetia;
      BaseCtrl.MonitorStart = () => MonitorStart();
      BaseCtrl.MonitorStop = () => MonitorStop();
    }

    public virtual bool MonitorStart() {
      // For non-COM module types the && short-circuits, so CommMonStart is not called and false is
      // returned.
      return Caltetia.ModuleType == CaltetiaCtrl.MOD_TYPE.COM && Caltetia.CommMonStart();
    }

    public virtual bool MonitorStop() {
      return Caltetia.ModuleType == CaltetiaCtrl.MOD_TYPE.COM && Caltetia.CommMonStop();
    }

    internal void DataRecvComm(byte[] data, int len, CaltetiaComm comm) {
      DataRecv(data, len);
    }

    internal void DataRecvSock(byte[] data, int len, TcpClient tcp) {
      DataRecv(data, len);
    }

    /// <summary>
    /// 受信データを表示する（UTF-8 でなければ Shift_JIS）
    /// </summary>
    public virtual void DataRecv(byte[] data, int len) {
      // Only the first len bytes are checked and decoded.
      var enc = CaltetiaEnv.CheckUTF8(data, len) ? Encoding.UTF8 : CaltetiaEnv.SJIS;
      BaseCtrl?.SetRecvText(enc.GetString(data, 0, len));
    }
  }
}
