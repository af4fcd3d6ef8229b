/*
 * Keeps one outbound TCP connection alive in a background loop started by Start. The loop connects
 * with a timeout, wraps the socket in an HL7Session and relays its events, then waits for either a
 * disconnect or cancellation before tearing the session down and trying again. Retry waits start
 * at InitialRetryDelayMs, double after each failed or ended connection up to MaxRetryDelayMs, and
 * are reset when a connect succeeds. The live session is shared through _session: SendHL7Async
 * reads it, and the loop or StopAsync clears it before shutting that session down. Progress is
 * reported through StatusChanged.
 */
using CaltetiaCtrls;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ObneRen
{
    /// <summary>
    /// TcpClient。リトライ・切断検知付き
    /// </summary>
    public sealed class HL7ClientHost : IDisposable
    {
        private readonly string _host;
        private readonly int _port;

        private CancellationTokenSource _cts;
        private Task _loopTask;

        private HL7Session _session;

        /// <summary>
        /// All three values are in milliseconds. With the defaults, waits between repeated failed
        /// attempts run 1000, 2000, 4000, 8000, 16000, then 30000 each time after that.
        /// </summary>
        public int ConnectTimeoutMs { get; set; } = 10000;
        public int InitialRetryDelayMs { get; set; } = 1000;
        public int MaxRetryDelayMs { get; set; } = 30000;
        public HL7Session HL7Session => _session;

        public event EventHandler<HostStatusEventArgs> StatusChanged;
        public event EventHandler<HL7RecvEventArgs> HL7Received;
        public event EventHandler<byte[]> Received;

        private readonly object _gate = new object();

        public HL7ClientHost(string host, int port)
        {
            _host = host; _port = port;
        }

        public void Start()
        {
            lock (_gate)
            {
                // While the loop is still running, Start does nothing, so repeated calls never
                // open a second connection. A finished loop is replaced, along with a fresh token
                // source.
                if (_loopTask != null && !_loopTask.IsCompleted) return;

                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
            }
        }

        public async Task StopAsync()
        {
            Task t;
            lock (_gate) { t = _loopTask; }
            if (t == null) return;

            // Cancelling the token makes the loop leave its connect, wait or backoff. Awaiting the
            // loop task then ensures the loop has exited before the session is torn down here.
            try { _cts?.Cancel(); } catch { }
            try { await t.ConfigureAwait(false); }
            catch (OperationCanceledException ex)
            {
                CaltetiaEnv.Log("StopAsync 正常:" + ex.Message);
            }
            catch (Exception ex)
            {
                CaltetiaEnv.Log("StopAsync エラー:" + ex.Message);
            }
            // On cancellation the loop breaks without disposing its session, so any session still
            // held in _session is shut down and disposed here.
            var s = _session; _session = null;
            if (s != null)
            {
                try { await s.ShutdownAsync().ConfigureAwait(false); } catch (OperationCanceledException) { }
                s.Dispose();
            }
            // The loop raises Stopped as it exits, and StopAsync raises it again here, so handlers
            // can see Stopped twice.
            RaiseStatus(HostStatus.Stopped, "Stopped");
        }

        /// <summary>
        /// 接続中に HL7 メッセージ（文字列）を送る
        /// </summary>
        public async Task SendHL7Async(string hl7)
        {
            // _session is read once into a local so that the null check and the send act on the
            // same session even if the loop clears the field meanwhile.
            var s = _session;
            if (s == null) throw new InvalidOperationException("Not connected.");
            await s.SendHL7Async(hl7, CancellationToken.None).ConfigureAwait(false);
        }

        // ---- ここから private ----
        static Task WaitCancellationAsync(CancellationToken ct)
        {
            // The returned task completes successfully, never faulted or cancelled, once ct is
            // cancelled. This lets Task.WhenAny treat cancellation as just another completion.
            var tcs = new TaskCompletionSource<bool>();
            if (ct.IsCancellationRequested) { tcs.TrySetResult(true); return tcs.Task; }
            ct.Register(() => tcs.TrySetResult(true));
            return tcs.Task;
        }

        static async Task ConnectAsyncCancelable(TcpClient tcp, string host, int port, CancellationToken ct, int timeoutMs)
        {
            // Races the connect against a Delay bound to ct. If the delay wins, by timeout or by
            // cancellation, the socket is closed to abandon the pending connect, and cancellation
            // is reported as OperationCanceledException in preference to TimeoutException.
            var connectTask = tcp.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(timeoutMs, ct);
            var first = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
            if (first == connectTask) { await connectTask.ConfigureAwait(false); return; }

            try { tcp.Close(); } catch { }
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"Connect timeout ({timeoutMs}ms)");
        }

        async Task RunLoopAsync(CancellationToken ct)
        {
            int delay = InitialRetryDelayMs;

            while (!ct.IsCancellationRequested)
            {
                RaiseStatus(HostStatus.Connecting, $"Connecting {_host}:{_port} ...");

                TcpClient tcp = null;
                try
                {
                    tcp = new TcpClient();

                    await ConnectAsyncCancelable(tcp, _host, _port, ct, ConnectTimeoutMs).ConfigureAwait(false);
                    // ct can be cancelled just after the connect wins the race. Breaking here
                    // leaves tcp to the finally block, which closes it because no session was
                    // stored.
                    if (ct.IsCancellationRequested) break;

                    delay = InitialRetryDelayMs;

                    var session = new HL7Session(tcp);
                    session.HL7Received += (s, e) => HL7Received?.Invoke(this, e);
                    session.Received += (s, data) => Received?.Invoke(this, data);

                    // Completed by the session's Disconnected event so that the loop can wait on
                    // it together with cancellation.
                    var disconnectedTcs = new TaskCompletionSource<bool>();
                    session.Disconnected += (s, remote) =>
                    {
                        RaiseStatus(HostStatus.Disconnected, "Disconnected: " + remote);
                        disconnectedTcs.TrySetResult(true);
                    };

                    _session = session;
                    // Raised once the session is set, so SendHL7Async works from the Connected handler on.
                    RaiseStatus(HostStatus.Connected, $"Connected to {_host}:{_port}");
                    session.Start();

                    // Cancellation breaks without shutting the session down, leaving that to
                    // StopAsync. A disconnect falls through to shut down and dispose the session,
                    // then to the backoff wait below.
                    await Task.WhenAny(disconnectedTcs.Task, WaitCancellationAsync(ct)).ConfigureAwait(false);
                    if (ct.IsCancellationRequested) break;

                    var s = _session; _session = null;
                    if (s != null)
                    {
                        try { await s.ShutdownAsync().ConfigureAwait(false); } catch { }
                        s.Dispose();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (TimeoutException tex) { RaiseStatus(HostStatus.Retrying, $"Timeout. Retry in {delay}ms. ({tex.Message})"); }
                catch (SocketException sx) { RaiseStatus(HostStatus.Retrying, $"Socket error. Retry in {delay}ms. ({sx.Message})"); }
                catch (Exception ex) { RaiseStatus(HostStatus.Faulted, $"Error. Retry in {delay}ms. ({ex.Message})"); }
                finally
                {
                    // The socket is closed only when no session holds it: after a failed connect,
                    // an error before _session was set, or a finished teardown. A session still
                    // stored in _session keeps its TcpClient open.
                    if (_session == null) { try { tcp?.Close(); } catch { } }
                }

                var wait = Task.Delay(delay);
                // Even after a clean disconnect, the loop waits delay before reconnecting. The
                // Delay itself ignores ct, but racing it with the cancellation task lets StopAsync
                // end the wait at once.
                await Task.WhenAny(wait, WaitCancellationAsync(ct)).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;

                // Doubling is capped by MaxRetryDelayMs; for example, with the defaults 16000 * 2
                // = 32000 becomes 30000.
                delay = Math.Min(delay * 2, MaxRetryDelayMs);
            }

            RaiseStatus(HostStatus.Stopped, "Stopped");
        }

        private void RaiseStatus(HostStatus st, string msg)
            => StatusChanged?.Invoke(this, new HostStatusEventArgs(st, msg));

		public void Dispose()
		{
			// StopAsync is started but not awaited, so Dispose returns before the loop and session
			// have finished stopping.
			this.StopAsync();
		}
	}
}
