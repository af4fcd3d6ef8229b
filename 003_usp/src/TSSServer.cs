/*
 * Accepts pump and rack TCP connections and gives each one a TSSClient with two background loops.
 * One loop splits the stream into STX/ETX packets and parses each on the UI thread. The other
 * polls the device until a pump is bound to it. When a connection ends, the client is dropped and
 * its pumps are marked disconnected.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;

namespace usp
{
	/// <summary>
	/// ネットワーク型ポンプ（RAC含む）が接続してくるTCPサーバー
	/// </summary>
	class TSSServer
	{
		private const byte STX = 0x02, ETX = 0x03;
		private TcpListener _listener;
		private readonly List<TSSClient> _clients = new List<TSSClient>();

		/// <summary>
		/// 待ち受け開始
		/// </summary>
		/// <param name="port"></param>
		internal void Start(int port)
		{
			_listener = new TcpListener(IPAddress.Any, port);
			_listener.Start();
			CaltetiaCtrls.CaltetiaEnv.Log("TSSServer: 待ち受け開始 port " + port);
			// Started without awaiting; the loop ends when Stop makes AcceptTcpClientAsync throw.
			_ = AcceptAsync(_listener);
		}

		/// <summary>
		/// 待ち受けと全接続を閉じる
		/// </summary>
		internal void Stop()
		{
			_listener?.Stop();
			foreach (var c in _clients)
				c.Tcp?.Close();
			_clients.Clear();
		}

		private async Task AcceptAsync(TcpListener listener)
		{
			while (true) {
				TcpClient tcp;
				try {
					tcp = await listener.AcceptTcpClientAsync();
				} catch (Exception) {
					return;     // Stop()
				}
				CaltetiaCtrls.CaltetiaEnv.Log("TSSServer: 接続 " + tcp.Client.RemoteEndPoint);
				var c = new TSSClient(tcp);
				_clients.Add(c);
				_ = RecvAsync(c);
				_ = PollAsync(c);
			}
		}

		/// <summary>
		/// STXからETXまでをパケット（データ＋CRC）としてUIスレッドのParseRecvDataに渡す
		/// </summary>
		private async Task RecvAsync(TSSClient c)
		{
			var buf = new byte[4096];
			try {
				var ns = c.Tcp.GetStream();
				int len;
				while ((len = await ns.ReadAsync(buf, 0, buf.Length)) > 0) {
					for (int i = 0; i < len; i++) {
						if (buf[i] == STX) {
							// recvBuffer survives between reads, so a packet split across reads is
							// joined. STX and ETX are left out of the packet, and stray bytes
							// before an STX are cleared by it.
							c.recvBuffer.Clear();
						} else if (buf[i] == ETX) {
							byte[] packet = c.recvBuffer.ToArray();
							c.recvBuffer.Clear();
							// Invoke blocks this loop until the UI thread has parsed the packet,
							// which keeps packets in order.
							Application.Current.Dispatcher.Invoke(() => c.ParseRecvData(packet));
						} else {
							c.recvBuffer.Add(buf[i]);
						}
					}
				}
			} catch (Exception ex) {
				CaltetiaCtrls.CaltetiaEnv.Log("TSSServer: 受信エラー " + ex.Message);
			}
			CaltetiaCtrls.CaltetiaEnv.Log("TSSServer: 切断 " + c.DeviceID);
			c.Tcp.Close();
			_clients.Remove(c);
			// 閉じたクライアントはポンプから外す．再接続すると ParseRecvData が結び付け直す
			foreach (var p in c.lstTSSPump) {
				p.tssc = null;
				p.Disconnected();
			}
		}

		/// <summary>
		/// 接続時にデバイスIDを要求し，ポンプが決まるまで基本動作状態を要求する（応答でポンプを登録する）
		/// </summary>
		private async Task PollAsync(TSSClient c)
		{
			try {
				await Send(c, "<REQ><DEVID></DEVID></REQ>");
				while (true) {
					await Task.Delay(2000);
					// Polling ends once RecvAsync or Stop removes the client.
					if (!_clients.Contains(c)) return;
					// The four bytes are the sequence, command 0x01 and subcommand 0x0000, which
					// form the basic-status request.
					if (c.DeviceID != null && c.lstTSSPump.Count == 0 && c.nMode != 2)
						await Send(c, "<REQ><DEVID>" + c.DeviceID + "</DEVID><CMD>" + Convert.ToBase64String(new byte[] { c.NextSeq(), 0x01, 0x00, 0x00 }) + "</CMD></REQ>");
				}
			} catch (Exception ex) {
				CaltetiaCtrls.CaltetiaEnv.Log("TSSServer: 送信エラー " + ex.Message);
			}
		}

		private static Task Send(TSSClient c, string xml)
		{
			byte[] cmdpkt = TSSClient.MakeCmdBytes(xml);
			return c.Tcp.GetStream().WriteAsync(cmdpkt, 0, cmdpkt.Length);
		}
	}
}
