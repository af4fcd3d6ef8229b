using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CaltetiaCtrls;

namespace ObneRen
{
    /// <summary>
    /// HL7受信（TCPサーバ）
    /// - 受信セマンティクス（HL7をClientに送って返事を書く）は持たない
    /// - 受信MLLP(VT..FS CR)だけ抜ける
    /// - コネクション管理/切断検知/公開用イベントを用意
    /// </summary>
    public sealed class HL7Server : IDisposable
    {
        private readonly IPAddress address;
        private readonly int port;

        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private Task? _acceptLoopTask;

        public event EventHandler<HostStatusEventArgs>? StatusChanged;
        public event EventHandler<HL7RecvEventArgs>? HL7Received;
        public event EventHandler<byte[]?>? Received;

        public HL7Server(IPAddress address, int port)
        {
            this.address = address;
            this.port = port;
        }

        public void Start()
        {
            if (_acceptLoopTask != null)
                return;

            _cts = new CancellationTokenSource();
            _acceptLoopTask = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            _cts?.Cancel();
            try { _listener?.Stop(); } catch { }
        }

        public async Task StopAsync()
        {
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }

            var t = _acceptLoopTask;
            if (t != null)
            {
                try
                {
                    // 止まらない実装だとここで固まるので事故防止でタイムアウトを入れておく
                    var finished = await Task.WhenAny(t, Task.Delay(3000)).ConfigureAwait(false);
                    if (finished == t)
                    {
                        // ここに来たら t は完了している
                        await t;
                    }
                    else
                    {
                        CaltetiaEnv.Log($"Server StopAsync timeout");
                    }
                }
                catch
                {
                    // 例外はRecvLoop側で拾う設計ならここは握りつぶしでOK
                }
            }
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();

                while (!ct.IsCancellationRequested)
                {
                    var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);

                    // NoDelay が欲しいなら有効化（HL7は待たされると困ることが多い）
                    try { client.NoDelay = true; } catch { }

                    var session = new HL7Session(client);

                    // ロギング等に必要（セッション側でRemoteEndPointが取れないことがある）
                    ReceivedFromClient(client.Client.RemoteEndPoint, session);

                    session.Disconnected += (s, ev) =>
                    {
                        StatusChanged?.Invoke(this, new HostStatusEventArgs(HostStatus.ClientDisconnected, $"{ev}"));
                    };

                    // 外に見えるのは「受けたメッセージ」だけ（ここはservice層）
                    // 内部状態は隠す：Server/Clientが自由に触らない
                    session.HL7Received += (_, ev2) =>
                    {
                        HL7Received?.Invoke(this, ev2);
                    };

                    session.Received += (_, data) =>
                    {
                        Received?.Invoke(this, data);
                    };

                    session.Start();
                }
            }
            catch (ObjectDisposedException)
            {
                // Stopで正常終了
            }
            catch (SocketException)
            {
                // Stop中はAcceptTcpClientAsyncが例外になることがある
            }
            catch (Exception e)
            {
                StatusChanged?.Invoke(this, new HostStatusEventArgs(HostStatus.Error, e.Message));
            }
        }

        private void ReceivedFromClient(EndPoint? endPoint, HL7Session s)
        {
            StatusChanged?.Invoke(this, new HostStatusEventArgs(HostStatus.ClientConnected, $"<= {endPoint} "));
            Received?.Invoke(this, null);
        }

        public void Dispose()
        {
            try { this.Stop(); } catch { }
            _cts?.Dispose();
            _cts = null;
            _listener = null;
            _acceptLoopTask = null;
        }
    }

    public sealed class HostStatusEventArgs : EventArgs
    {
        public HostStatus Status { get; }
        public string Message { get; }

        public HostStatusEventArgs(HostStatus status, string message)
        {
            Status = status;
            Message = message;
        }
    }

    /// <summary>
    /// HL7受信イベント（モニタ/ログ用）
    /// </summary>
    public sealed class HL7RecvEventArgs : EventArgs
    {
        public string HL7Text { get; }
        public HL7Session HL7session { get; }
        public HL7RecvEventArgs(string hl7, HL7Session session)
        {
            HL7Text = hl7;
            HL7session = session;
        }
    }
}
