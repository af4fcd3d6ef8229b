/*
 * Listens on a TCP endpoint and turns each accepted connection into an HL7Session, stored in
 * _sessions under a new Guid. Each session's HL7Received and Received events are relayed with the
 * server as sender, and disconnects are reported through ClientDisconnected. The accept loop polls
 * Pending every 200 ms instead of blocking in accept, so cancelling the token ends it within about
 * one poll. StopAsync cancels the loop, stops the sessions and stops the listener, while
 * ShutdownAsync also shuts down, disposes and forgets every remaining session.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CaltetiaCtrls;

namespace ObneRen
{
    /// <summary>
    /// TcpListener ベースのサーバー。接続ごとに HL7Session を生成し、受信イベントを中継する。
    /// </summary>
    public sealed class HL7ServerHost : IDisposable
    {
        private readonly TcpListener _listener;
        private CancellationTokenSource _cts;
        private Task _acceptTask;

        /// <summary>
        /// Entries are added by the accept loop and removed by each session's Disconnected handler,
        /// so the map is written from more than one place.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, HL7Session> _sessions = new ConcurrentDictionary<Guid, HL7Session>();

        public event EventHandler<HL7RecvEventArgs> HL7Received;
        public event EventHandler<string> ClientDisconnected;
        public event EventHandler<byte[]> Received;

        public HL7ServerHost(IPAddress ip, int port)
        {
            _listener = new TcpListener(ip, port);
        }

        public void Start()
        {
            // The previous token source is replaced, so Start after StopAsync begins a new accept
            // loop with a fresh token.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            _listener.Start();
            _acceptTask = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public async Task StopAsync()
        {
            // Returns at once if Start was never called.
            if (_cts == null) return;

            _cts.Cancel();

            if (_acceptTask != null)
            {
                try { await _acceptTask.ConfigureAwait(false); } catch { }
            }

            // Sessions are only stopped here and stay in the dictionary unless their Disconnected
            // handler removes them. ShutdownAsync is what disposes and clears them.
            foreach (var kv in _sessions)
                await kv.Value.StopAsync().ConfigureAwait(false);

            try { _listener.Stop(); } catch { }
        }

        public async Task ShutdownAsync()
        {
            await StopAsync().ConfigureAwait(false);
            foreach (var s in _sessions.Values)
            {
                try { await s.ShutdownAsync().ConfigureAwait(false); } catch { }
                s.Dispose();
            }
            _sessions.Clear();
        }

        static Task WaitCancellationAsync(CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (ct.IsCancellationRequested) { tcs.TrySetResult(true); return tcs.Task; }
            ct.Register(() => tcs.TrySetResult(true));
            return tcs.Task;
        }

        async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Checking Pending keeps the loop out of a blocking AcceptTcpClient, so
                // cancellation is noticed within about 200 ms. When a connection is pending, the
                // synchronous accept returns promptly.
                if (!_listener.Pending())
                {
                    await Task.WhenAny(Task.Delay(200), WaitCancellationAsync(ct)).ConfigureAwait(false);
                    continue;
                }

                TcpClient client = null;
                try
                {
                    client = _listener.AcceptTcpClient(); // 同期メソッドを使用

                    var session = new HL7Session(client);
                    var id = Guid.NewGuid();
                    session.HL7Received += (s, e) => HL7Received?.Invoke(this, e);
                    session.Disconnected += (s, remote) => {
                        _sessions.TryRemove(id, out _);     // 切断したセッションは一覧から外す
                        ClientDisconnected?.Invoke(this, remote);
                    };
                    session.Received += (s, data) => Received?.Invoke(this, data);

                    // The session is registered before Start, so a Disconnected raised during or
                    // after Start finds its entry to remove.
                    _sessions[id] = session;
                    session.Start();
                }
                catch (SocketException)
                {
                    // リスナー中止などの通常イベント
                    if (ct.IsCancellationRequested) break;
                    // A socket error after cancellation ends the loop. Otherwise any half-accepted
                    // client is closed and polling continues.
                    try { client?.Close(); } catch { }
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    if (ct.IsCancellationRequested) break;
                    try { client?.Close(); } catch { }
                    continue;
                }
                catch
                {
                    // Any other failure, for example while creating the session, closes the client
                    // and keeps the loop accepting.
                    try { client?.Close(); } catch { }
                    continue;
                }
            }
        }

        public void Dispose()
        {
            // ShutdownAsync is started without being awaited, so Dispose returns before the
            // sessions and the listener are released.
            try { this.ShutdownAsync(); } catch { }
        }
    }
}
