/*
 * Wraps one accepted TcpClient and reads it on a background task. The byte stream is cut into MLLP
 * frames (VT, body, FS CR), and each frame is decoded with HL7Encoding and raised as HL7Received.
 * Every chunk read is also raised as raw bytes through Received. Start launches the loop once, and
 * StopAsync cancels it and waits for it to end. Cancelling closes the socket, so a pending read
 * ends. Whenever the loop ends, Disconnected is raised with the remote endpoint text. Sending
 * wraps a string in the same framing, so replies such as ACKs go back on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CaltetiaCtrls;

namespace ObneRen
{
    /// <summary>
    /// クライアント接続（切れたら終了するセッション）
    /// - 受信ループで MLLP（VT..FS CR）を検出 → HL7Received を発行する
    /// - NetworkStream は "所有しない"（TcpClient が所有）→ 閉じない
    /// </summary>
    public sealed class HL7Session : IDisposable
    {
        public TcpClient TcpClient => _tcp;
        public event EventHandler<HL7RecvEventArgs>? HL7Received;
        public event EventHandler<string>? Disconnected;
        /// <summary>
        /// 生データ取得用
        /// </summary>
        public event EventHandler<byte[]?>? Received;
        /// <summary>
        /// Static, so one encoding is shared by every session, for decoding received frames and for
        /// encoding sent ones.
        /// </summary>
        public static Encoding HL7Encoding = Encoding.UTF8;

        private readonly TcpClient _tcp;
        /// <summary>
        /// Guards _cts and _recvTask, so concurrent Start and StopAsync calls see a consistent
        /// pair.
        /// </summary>
        private readonly object _gate = new object();

        private CancellationTokenSource? _cts;
        private Task? _recvTask;

        private const byte VT = 0x0B;
        private const byte FS = 0x1C;
        private const byte CR = 0x0D;

        public HL7Session(TcpClient tcp)
        {
            _tcp = tcp ?? throw new ArgumentNullException(nameof(tcp));
        }

        public void Start()
        {
            lock (_gate)
            {
                // A second Start while the loop is still running is ignored. After the loop has
                // ended, a fresh token source and loop are created.
                if (_recvTask != null && !_recvTask.IsCompleted)
                    return;

                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                _recvTask = Task.Run(() => RecvLoopAsync(_cts.Token));
            }
        }

        public async Task StopAsync()
        {
            Task? recvTask;
            lock (_gate)
                recvTask = _recvTask;

            if (recvTask == null)
                return;

            // Cancelling runs the registration made in RecvLoopAsync, which closes the TcpClient
            // so the pending read ends.
            try { _cts?.Cancel(); } catch { }

            // 受信ループが終わるまで待つ（RecvLoopAsync 内の finally で Disconnected を呼ぶ想定）
            try { await recvTask.ConfigureAwait(false); }
            catch { /* 例外はRecvLoop側で拾う */ }
        }

        /// <summary>
        /// 強制終了したい場合（StopAsync が止まらない時の保険）
        /// 必要なら使って。通常は StopAsync でOK。
        /// </summary>
        public async Task ShutdownAsync()
        {
            await StopAsync().ConfigureAwait(false);

            // Closes the client after the loop has been stopped; exceptions from Close are
            // ignored.
            try { _tcp.Close(); } catch { }
        }

        public void Dispose()
        {
            // Cancels and closes without waiting for the receive loop. A running loop then ends by
            // itself and still raises Disconnected from its finally block.
            try { _cts?.Cancel(); } catch { }
            try { _tcp.Close(); } catch { }
            _cts?.Dispose();
        }

        public async Task SendHL7Async(string hl7, CancellationToken ct)
        {
            var ns = _tcp.GetStream();
            await SendHL7FrameAsync(ns, hl7, HL7Encoding, ct).ConfigureAwait(false);
        }

        public async Task SendHL7Async(string hl7)
        {
            var ns = _tcp.GetStream();
            await SendHL7FrameAsync(ns, hl7, HL7Encoding, CancellationToken.None).ConfigureAwait(false);
        }

        // ============================================================
        // Receive loop
        // ============================================================

        private async Task RecvLoopAsync(CancellationToken ct)
        {
            NetworkStream ns;
            string remote;
            try
            {
                ns = _tcp.GetStream();   // ←ここで NetworkStream
                remote = _tcp.Client.RemoteEndPoint.ToString();  // 閉じた後は読めないので先に取る
            }
            catch (ObjectDisposedException)
            {
                return; // すでに閉じている
            }
            // .NET Framework の ReadAsync はトークンでは止まらないので、キャンセルでソケットを閉じて読み込みを終わらせる
            ct.Register(() => { try { _tcp.Close(); } catch { } });
            var buf = new byte[8192];
            // hl7recv holds the current frame body. It lives outside the read loop together with
            // inFrame and lastWasFS, so a frame split across several reads, even between FS and
            // CR, is joined.
            var hl7recv = new List<byte>(32 * 1024);

            bool inFrame = false;
            bool lastWasFS = false;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // n is the number of bytes read, and zero means the peer closed its side.
                    int n = await ns.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false);
                    if (n == 0)
                        break; // EOF: 相手が切断

                    // --- raw receive (RAW-only) ---
                    if (Received != null)
                    {
                        // A copy is passed because buf is overwritten by the next read.
                        byte[] raw = new byte[n];
                        Buffer.BlockCopy(buf, 0, raw, 0, n);
                        Received.Invoke(this, raw);
                    }
                    // --- HL7 MLLP receive (HL7-only) ---
                    if (HL7Received != null)
                    {
                        // The framing state only advances while HL7Received has subscribers; bytes
                        // read while it has none are not parsed.
                        for (int i = 0; i < n; i++)
                        {
                            byte b = buf[i];

                            // Outside a frame, every byte up to the next VT is dropped. Inside a
                            // frame, a VT is ordinary data.
                            if (!inFrame)
                            {
                                if (b == VT)
                                {
                                    inFrame = true;
                                    hl7recv.Clear();
                                    lastWasFS = false;
                                }
                                continue;
                            }

                            // inFrame == true
                            if (lastWasFS)
                            {
                                // Example: VT 'A' FS 'B' FS CR produces the body A, FS, B. Only an
                                // FS directly followed by CR ends the message.
                                if (b == CR)
                                {
                                    // 1メッセージ完成
                                    var hl7 = HL7Encoding.GetString(hl7recv.ToArray());

                                    // Raised synchronously on the loop task, so reading resumes
                                    // only after the handlers return, or after an async handler
                                    // reaches its first pending await.
                                    HL7Received.Invoke(this, new HL7RecvEventArgs(hl7, this));

                                    inFrame = false;
                                    lastWasFS = false;
                                    hl7recv.Clear();
                                    continue;
                                }
                                else
                                {
                                    // FS の直後に CR じゃなかった → FS をデータ扱いで入れて、今回のbを入れる
                                    hl7recv.Add(FS);
                                    lastWasFS = false;
                                    // 次のb処理に落とす
                                }
                            }

                            // まだ終端でなければ、普通に詰める
                            if (b == FS)
                            {
                                // The FS is not stored yet; the next byte decides whether it is
                                // the terminator or data.
                                lastWasFS = true; // 終端候補
                            }
                            else
                            {
                                hl7recv.Add(b);
                            }
                        }
                    }
                    // inFrame中にEOFになったケースは「中途半端」なので捨てる（安全側）
                }
            }
            catch (OperationCanceledException ex)
            {
                // StopAsync / Cancel
                CaltetiaEnv.Log($"{ex.Message}");
            }
            catch (ObjectDisposedException ex)
            {
                // 閉じられた
                CaltetiaEnv.Log($"{ex.Message}");
            }
            catch (System.IO.IOException ex)
            {
                // 切断・リセット等
                CaltetiaEnv.Log($"{ex.Message}");
            }
            catch (SocketException ex)
            {
                CaltetiaEnv.Log($"{ex.Message}");
            }
            catch (Exception ex)
            {
                CaltetiaEnv.Log($"{ex.Message}");
            }
            finally
            {
                // remote is always set here, because the early return happens before the try. The
                // event fires once per loop run, whether EOF or any caught exception ended it.
                Disconnected?.Invoke(this, remote); // 1回だけ通知
            }
        }

        // ============================================================
        // Send with MLLP framing: VT ... FS CR
        // ============================================================

        /// <summary>
        /// HL7本文を MLLP フレーミングして送信（VT .. FS CR）
        /// </summary>
        /// <param name="ns">NetworkStream</param>
        /// <param name="hl7">HL7本文（"MSH|..."）</param>
        /// <param name="enc">エンコーディング（通常UTF8）</param>
        /// <param name="ct">キャンセル</param>
        public static async Task SendHL7FrameAsync(NetworkStream ns, string hl7, Encoding enc, CancellationToken ct)
        {
            // Example: a 5-byte body gives an 8-byte frame, with VT at 0, the body at 1 to 5, FS
            // at 6 and CR at 7.
            var body = enc.GetBytes(hl7);

            // 送信するバッファを組み立て（小さめなので new でもOK）
            var frame = new byte[1 + body.Length + 2];
            frame[0] = VT;
            Buffer.BlockCopy(body, 0, frame, 1, body.Length);
            frame[1 + body.Length] = FS;
            frame[1 + body.Length + 1] = CR;

            await ns.WriteAsync(frame, 0, frame.Length, ct).ConfigureAwait(false);
            await ns.FlushAsync(ct).ConfigureAwait(false);
        }
    }
}
