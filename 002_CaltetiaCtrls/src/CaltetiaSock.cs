/*
 * Builds one TCP endpoint URI from a CaltetiaCtrl's module type and CaltetiaEnv settings, fixed at
 * construction.
 */
namespace CaltetiaCtrls
{
  /// <summary>
  /// TCP 通信のインスタンス（ParsePortName で選ばれた接続先を保持する）
  /// </summary>
  public class CaltetiaSock
  {
    /// <summary>
    /// サーバモードは tcp://0.0.0.0:ListenPort、クライアントモードは tcp://ServerName:ServerPort
    /// </summary>
    public string ServerUri { get; }

    public CaltetiaSock(CaltetiaCtrl caltetia) {
      // Any module type other than TCP_SERVER, COM included, gets the client-form URI.
      ServerUri = caltetia.ModuleType == CaltetiaCtrl.MOD_TYPE.TCP_SERVER
        ? "tcp://0.0.0.0:" + CaltetiaEnv.ListenPort
        : "tcp://" + CaltetiaEnv.ServerName + ":" + CaltetiaEnv.ServerPort;
    }
  }
}
