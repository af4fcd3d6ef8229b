/*
 * Exchanges XML-over-TCP packets with pumps, either directly or relayed through a RAC unit, and
 * reads or writes the RAC's communication settings. Outgoing packets are built by MakeCmdBytes,
 * and each send registers a waiter in _waitingCommands under a key derived from the command.
 * ParseRecvData checks the CRC and parses the XML, then either completes the matching waiter or
 * routes the data to a TSSPump, binding unknown devices or offering the add-pump dialog. The mode
 * recorded by the last received packet (nMode) decides how SendTcpCmd frames a pump command, so a
 * packet must arrive before pump commands can be sent. The RAC settings methods switch soft key
 * mode 1 before reading or writing settings and send the release value afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Xml;
using System.Xml.Linq;


namespace usp
{
	class TSSClient
	{
		private const string NULL_STR = "";
		/// <summary>
		/// Fields inside RAC setting values such as LAN, RF and SERVER are comma-separated.
		/// </summary>
		private const char SPLIT_CHAR = ',';
		private const string XML_DEFINITION = "<?xml version=\"1.0\"?>";
		/// <summary>
		/// Must be connected before SendTcpCmd or SendRacCmd is called, because both write straight
		/// to its stream.
		/// </summary>
		internal TcpClient? Tcp { get; set; }
		/// <summary>
		/// Pumps bound to this connection; in CMD mode all pump data goes to the first entry.
		/// </summary>
		internal List<TSSPump> lstTSSPump;
		internal readonly List<byte> recvBuffer = new List<byte>();
		/// <summary>
		/// Holds the whole last packet decoded as UTF-8, including the four CRC characters, and is
		/// set even when the packet is later rejected.
		/// </summary>
		internal string RecvMessage { get; private set; }
		/// <summary>
		/// Shared by every client: device IDs whose add-pump dialog was declined or timed out are
		/// ignored for the rest of the process.
		/// </summary>
		internal static List<string> CancelList = new List<string>();

		/// <summary>
		/// Last DEVID seen per RAC channel from LIFECHK, index 0 for CH1 up to index 8 for CH9,
		/// including the placeholder "X".
		/// </summary>
		private readonly string[] ChID = new string[9];
		/// <summary>
		/// Overwritten by the DEVID of each accepted REP/EVT packet; in RAC mode this is the RAC's
		/// own ID, which SendRacCmd and SendTcpCmd use as the outer DEVID.
		/// </summary>
		internal string DeviceID;
		/// <summary>
		/// 0 until a packet arrives, 1 after a CMD packet, 2 after a RAC_CMD/RAC_DAT packet;
		/// SendTcpCmd refuses to send while it is 0.
		/// </summary>
		internal int nMode = 0;
		/// <summary>
		/// Packet sequence counter shared by NextSeq and SendTcpCmd, kept in the range 0 to 126.
		/// </summary>
		private byte _bSeq = 0;
		private int _nRacSeq = 0;
		/// <summary>
		/// Pending replies by key: "CCSSSS" in hex for direct pump commands, "XCH{ch}_CCSSSS" for
		/// relayed ones, or the bare RAC command name; a second send with the same key replaces the
		/// earlier entry.
		/// </summary>
		private readonly ConcurrentDictionary<string, TaskCompletionSource<TSSRecvData?>> _waitingCommands = new();
		/// <summary>
		/// Allows only one add-pump dialog at a time; CheckNewPump skips, rather than waits, when
		/// it is taken.
		/// </summary>
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

		/// <summary>
		/// 通信環境設定の表示文字列を組み立てるバッファ
		/// </summary>
		private struct SettingText
		{
			/// <summary>
			/// Passed by ref through AppendNetSetting so every setting is appended to one builder.
			/// </summary>
			public StringBuilder sb;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tcp"></param>
		internal TSSClient(TcpClient? tcp = null)
		{
			Tcp = tcp;
			lstTSSPump = new List<TSSPump>();
		}

		/// <summary>
		/// コマンド文字列をバイト配列にして返す
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		internal static byte[] MakeCmdBytes(string str)
		{
			// XML定義文＋データ部をCRC計算
			byte[] utf8 = Encoding.UTF8.GetBytes(XML_DEFINITION + str);
			// The CRC covers the XML declaration plus the body. For a body "<REQ></REQ>" of 11
			// bytes, utf8 is 21 + 11 = 32 bytes and the frame is 38 bytes: STX at 0, data at 1–32,
			// CRC text at 33–36 and ETX at 37.
			ushort crc = CaltetiaCtrls.CcittCrc.CalcCrc(utf8, utf8.Length, CaltetiaCtrls.CcittCrc.START_XMODEM);
			// CRCをアルファベット大文字の16進文字列にする
			byte[] crcbin = Encoding.UTF8.GetBytes(crc.ToString("X4"));
			// バイナリ化時はSTX＋データ＋CRC＋ETX
			byte[] cmdb = new byte[utf8.Length + 6];
			cmdb[0] = 0x02;
			Array.Copy(utf8, 0, cmdb, 1, utf8.Length);
			Array.Copy(crcbin, 0, cmdb, utf8.Length + 1, 4);
			cmdb[utf8.Length + 5] = 0x03;
			return cmdb;
		}

		/// <summary>
		/// ポンプクラスから一致するPumpIDを持つクラスを探して返す
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		internal TSSPump FindPumpClass(string id, string? ch = null)
		{
			// Only a 24-character id is compared by DeviceID or by its last 10 characters (index
			// 14–23) against PumpID; for other lengths str stays null and only the channel and IP
			// checks can match.
			string? str = id.Length is 24 ? id.Substring(14, 10) : null;
			// Searches the global pump list rather than lstTSSPump, and returns the first pump
			// matching on ID, then channel, then client IP, so a channel match on an earlier pump
			// wins over an ID match on a later one.
			foreach (SPump pp in SPump.PumpList) {
				var p = pp as TSSPump;
				if (p is not null) {
					if (str != null && (p.DeviceID == id || p.PumpItem.PumpID == str))
						return p;
					if (ch != null && p.CH == ch)
						return p;
					if (p.ClientIP == id)
						return p;
				}
			}
			// Callers test for null to decide between binding an existing pump and offering
			// CheckNewPump.
			return null;
		}

		/// <summary>
		/// ポンプからの受信データを処理する
		/// ヘッダから自ポンプのデータなのかRACからのブロードキャストなのかを特定して処理を分析する
		/// </summary>
		/// <param name="packet"></param>
		internal void ParseRecvData(byte[] packet)
		{
			RecvMessage = Encoding.UTF8.GetString(packet);
			int pktlen = packet.Length;
			// At least four bytes are needed for the trailing CRC text.
			if (pktlen < 4) {
				CaltetiaCtrls.CaltetiaEnv.Log(string.Format("受信データ長が不足しています. 受信バイト:{0}", pktlen));
				return;
			}
			// CRCチェック
			string crc1 = CaltetiaCtrls.CcittCrc.CalcCrc(packet, 0, pktlen - 4, CaltetiaCtrls.CcittCrc.START_XMODEM).ToString("X4");
			string crc0 = Encoding.UTF8.GetString(packet, pktlen - 4, 4);
			if (crc1 != crc0) {
				CaltetiaCtrls.CaltetiaEnv.Log(string.Format("CRCエラー. 受信バイト:{0}, 計算CRC:{1}, 受信CRC:{2}", pktlen, crc1, crc0));
				return;
			}
			// CRCを除いた部分をログ出力
			string xmldata = Encoding.UTF8.GetString(packet, 0, pktlen - 4);
			CaltetiaCtrls.CaltetiaEnv.Log(string.Format("[Recv:{0:D4}] {1}", pktlen, xmldata));

			// XML解析
			XDocument pkt;
			try {
				pkt = XDocument.Parse(xmldata);
			} catch (XmlException ex) {
				CaltetiaCtrls.CaltetiaEnv.Log("XML解析エラー " + ex.Message);
				return;
			}
			// ルートタグでメッセージの内容とフォーマットを判断
			XElement? root = pkt.Root;
			// A successful Parse guarantees a root element, so root is set here.
			var top = root.Name.ToString();
			if (top != "REP" && top != "EVT") {
				CaltetiaCtrls.CaltetiaEnv.Log("サポートされていないROOTタグです: " + top);
				return;
			}
			// RAC識別用にデバイスID取り出し
			XElement? dev_id = root.Element("DEVID");
			if (dev_id is null) {
				CaltetiaCtrls.CaltetiaEnv.Log("デバイスIDが指定されていません");
				return;
			}
			// DeviceID follows every accepted packet, even before the CMD/RAC branch is chosen.
			if (dev_id.Value != DeviceID) DeviceID = dev_id.Value;

			// コマンドタグ必須部取り出し
			XElement? cmd = root.Element("CMD");       // パンタグラフ
			XElement? rac_cmd = root.Element("RAC_CMD");  // RAC BRG
			XElement? rac_dat = root.Element("RAC_DAT");

			// CMD is tested first, so a packet carrying CMD is handled in direct mode even if RAC
			// tags are present; a packet with neither form is ignored without logging.
			if (cmd != null) {
				// パンタグラフ
				nMode = 1;
				byte[] cat;
				try {
					cat = Convert.FromBase64String(cmd.Value);
				} catch (Exception ex) {
					CaltetiaCtrls.CaltetiaEnv.Log(ex.Message + " b64変換エラー文字列: " + cmd.Value);
					return;
				}
				if (cat.Length < 4) {
					CaltetiaCtrls.CaltetiaEnv.Log("コマンドデータ長が不足しています: " + cmd.Value);
					return;
				}
				// Layout matches SendTcpCmd: [0] sequence, [1] command, [2..3] sub-command
				// big-endian. For {05, 12, 00, 34} in hex the key is "120034".
				byte catCmd = cat[1];
				ushort catSub = (ushort)((cat[2] << 8) | cat[3]);
				string catCmdId = string.Format("{0:X2}{1:X4}", catCmd, catSub);
				TSSRecvData catx = new TSSRecvData(cat);

				// Only a REP completes a waiter, and it receives the data even when it is invalid.
				// An EVT, or a REP nobody waits for, goes down the pump path instead.
				if (top == "REP" && _waitingCommands.TryRemove(catCmdId, out var tcs)) {
					tcs.SetResult(catx);
				} else {
					if (!catx.IsValid) {
						CaltetiaCtrls.CaltetiaEnv.Log("[" + top + "] RcvCmd:" + catCmdId + ", Err:" + catx.ErrMessage);
						return;
					}
					
					// 再接続時・新規Pump検出時に通信情報が空のPumpが存在した場合はそのままProcessCommandに送る
					// それ以外は独自処理。devidをキーにしてPump探し（新規の場合SPump.SetPumpID()でセットされる準備が終わったポンプのみ引っかかる）
					TSSPump? tssp = null;
					// Once any pump is bound, every CMD packet goes to the first pump regardless
					// of its DEVID.
					if (lstTSSPump.Count > 0) {
						tssp = lstTSSPump[0];
					} else {
						// On the first packet, look up a prepared pump by DEVID and bind it.
						// Otherwise CheckNewPump runs without being awaited, so this packet is
						// dropped while the dialog is open.
						tssp = FindPumpClass(DeviceID);
						if (tssp != null) {
							tssp.tssc = this;
							tssp.SetPumpID(DeviceID);
							tssp.PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
							lstTSSPump.Add(tssp);
						} else {
							CheckNewPump(DeviceID);
							return;
						}
					}
					tssp?.RecvCmdData(cat);
					return;
				}
			} else if (rac_cmd != null && rac_dat != null) {
				// RAC BRG（新RAC）
				nMode = 2;
				// An invalid RAC_DAT is dropped silently, before the command name is even looked
				// at.
				TSSRecvData racx = new TSSRecvData(rac_dat);
				if (!racx.IsValid) {
					return;
				}
				string cmdName = rac_cmd.Value;
				// A relayed pump reply nests a pump REP (DEVID and base64 CMD) inside RAC_DAT,
				// with the channel in PMPCH.
				if (cmdName == "BRGPMPDAT" && top == "REP") {
					CaltetiaCtrls.CaltetiaEnv.Log("RAC: <REP> BRGPMPDAT");
					string? ch = rac_dat.Element("PMPCH")?.Value;
					var rep = rac_dat.Element("REP");
					XElement? did = rep.Element("DEVID");
					if (did is null) {
						CaltetiaCtrls.CaltetiaEnv.Log("Pump の DEVICE IDが見つかりません");
						return;
					}
					XElement ppp = rep.Element("CMD");
					byte[] catx;
					try {
						catx = Convert.FromBase64String(ppp.Value);
					} catch (Exception ex) {
						CaltetiaCtrls.CaltetiaEnv.Log(ex.Message + " b64変換エラー文字列: " + ppp.Value);
						return;
					}
					CaltetiaCtrls.CaltetiaEnv.Log("Pump ch:" + ch + ", devid:" + did.Value + ", Cmd:" + ppp.Value);

					CaltetiaCtrls.CaltetiaEnv.Log("BIN: " + BitConverter.ToString(catx));
					if (catx.Length < 4) {
						CaltetiaCtrls.CaltetiaEnv.Log("コマンドデータ長が不足しています: " + ppp.Value);
						return;
					}
					byte catCmd = catx[1];
					ushort catSub = (ushort)((catx[2] << 8) | catx[3]);
					// The channel is part of the key so identical commands on different channels
					// don't collide. Channel "3", command 0x12 and sub 0x0034 give "XCH3_120034",
					// the key SendTcpCmd registered.
					string catCmdId = string.Format("XCH{0}_{1:X2}{2:X4}", ch, catCmd, catSub);
					CaltetiaCtrls.CaltetiaEnv.Log("WaitCommand: " + catCmdId);
					TSSRecvData catxx = new TSSRecvData(catx);
					// Relayed pump data with no waiter is discarded; it is not passed to a pump.
					if (_waitingCommands.TryRemove(catCmdId, out var tcs))
						tcs.SetResult(catxx);
					return;
				} else if (cmdName == "LIFECHK") {
					// LIFECHK lists channels CH1..CH9, each with the DEVID attached there, or "X"
					// for an empty channel.
					for (int i = 0; i < 9; i++) {
						if (rac_dat.Element("CH" + (i + 1).ToString()) is XElement ch) {
							if (ch.Element("DEVID") is XElement did) {
								string devid;
								devid = ChID[i] = did.Value;
								if (devid == "X") continue;
								TSSPump? tssp = FindPumpClass(devid, ch.Name.ToString());
								// Binding happens only once per device ID; later LIFECHK packets
								// just forward the channel XML.
								if (lstTSSPump.Find(x => x.DeviceID == devid) is null) {
									if (tssp != null) {
										tssp.tssc = this;
										tssp.SetPumpID(devid);
										tssp.CH = ch.Name.ToString();
										tssp.PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
										lstTSSPump.Add(tssp);
									} else {
										CheckNewPump(devid);
									}
								}
								// The channel element is forwarded on every LIFECHK, including the
								// one that first binds the pump.
								tssp?.RecvXmlData(ch);
							}
						}
					}
					return;
				}
				// その他のRACコマンドの応答
				if (_waitingCommands.TryRemove(cmdName, out var racTcs))
					racTcs.SetResult(racx);
				return;
			}
		}

		/// <summary>
		/// 未知のポンプが現れた際にポンプ追加ダイアログを出して新規登録する
		/// </summary>
		/// <param name="devid"></param>
		/// <returns></returns>
		private async Task CheckNewPump(string devid)
		{
			if (CancelList.Contains(devid)) {
				CaltetiaCtrls.CaltetiaEnv.Log("接続キャンセルリストに存在するIDのため処理を終了: " + devid);
				return;
			}
			// WaitAsync(0) tries once without waiting. If another dialog holds the semaphore, this
			// device is skipped now and offered again on a later packet.
			if (!_semaphore.WaitAsync(0).Result) return;

			try {
				var dialog = new TSSAddPumpDlg(devid);
				// True only if the user confirmed within the dialog's timeout.
				if (await ShowDialogAsync(dialog) == true) {
					TSSPump tssp = new TSSPump();
					tssp.SetPumpID(devid);
					tssp.PumpItem.PortType = 1; // tcp
					tssp.PumpItem.PortName = "TCP";
					tssp.DefaultAgentName = dialog.SelectedAgent;
					tssp.Init();	// これをしないとPump.Portがnullになる
					// Adding the pump to the global list lets FindPumpClass find it on the next
					// packet, which then binds it to a client.
					TSSPump.PumpList.Add(tssp);
					TSSPump.MainWin.Caltetia.OnTimer += (sx, ev) => { 
						tssp.OnTimer();
					};
					TSSPump.MainWin.PumpInfoList.Add(tssp.PumpItem);
				} else {
					// A decline or a timeout both put the device on the shared cancel list.
					CancelList.Add(devid);
				}
			} catch (Exception ex) {
				CaltetiaCtrls.CaltetiaEnv.Log("ポンプ追加処理でエラーが発生しました: " + ex.Message);
			} finally {
				// Released in finally so a failed registration doesn't block later dialogs.
				_semaphore.Release();
			};
		}

		/// <summary>
		/// Shows the dialog modelessly and resolves with its DlgResult when it closes, or false
		/// after 10 seconds; the dialog must be a TSSAddPumpDlg for the cast in the Closed handler.
		/// </summary>
		private async Task<bool> ShowDialogAsync(Window dialog)
		{
			using var cts = new System.Threading.CancellationTokenSource();

			var tcs = new TaskCompletionSource<bool>();
			dialog.Closed += (s, e) => tcs.TrySetResult(((TSSAddPumpDlg)dialog).DlgResult);

			var delayTask = Task.Delay(TimeSpan.FromSeconds(10), cts.Token); // 10秒でタイムアウト

			dialog.Show();
			// Closing on timeout still raises Closed, but the false result has already been
			// chosen.
			if (await Task.WhenAny(tcs.Task, delayTask) == delayTask) {
				// タイムアウト時はダイアログを強制終了
				dialog.Close();
				return false; // デフォルト値を返す
			} else {
				// Cancels the pending delay once the dialog has answered first.
				cts.Cancel(); // タイマーをキャンセル
				return await tcs.Task; // ダイアログの結果を返す
			}
		}

		/// <summary>
		/// クライアントの次のシーケンス番号を計算して返す
		/// </summary>
		/// <returns></returns>
		internal byte NextSeq()
		{
			// Counts 1, 2 … 126, then wraps to 0: when 126 becomes 127 the counter is reset and 0
			// is returned.
			if (++_bSeq <= 126)
				return _bSeq;
			_bSeq = 0;
			return _bSeq;
		}

		/// <summary>
		/// 次のRACシーケンス番号を返す（4文字でカウントアップ）
		/// </summary>
		/// <returns></returns>
		internal string NextRacSeq()
		{
			// Returns "0001" through "9999", then wraps to "0000".
			if (++_nRacSeq > 9999)
				_nRacSeq = 0;
			return _nRacSeq.ToString("0000");
		}

		/// <summary>
		/// TCPでソケットが確立している機種へのコマンド送信
		/// </summary>
		/// <param name="pump"></param>
		/// <param name="cmd"></param>
		/// <param name="subcmd"></param>
		/// <param name="param"></param>
		internal async Task<TSSRecvData?> SendTcpCmd(TSSPump pump, byte cmd, ushort subcmd, byte[]? param = null)
		{
			if (pump == null) {
				CaltetiaCtrls.CaltetiaEnv.Log("SendTcpCmd: Pumpクラスが作成されていません");
				return null;
			}
			int paramLength = param == null ? 0 : param.Length;
			byte[] tcpCmd = new byte[4 + paramLength];
			// Uses the same wrap as NextSeq on the shared counter, so both advance one sequence.
			tcpCmd[0] = ++_bSeq > 126 ? _bSeq = 0 : _bSeq;  // 126で0に戻る
			tcpCmd[1] = cmd;
			// Sub-command is sent big-endian: 0x1234 becomes 0x12, 0x34.
			tcpCmd[2] = (byte)((subcmd >> 8) & 0xff);   // MSB
			tcpCmd[3] = (byte)(subcmd & 0xff);          // LSB
			if (paramLength > 0)
				Array.Copy(param, 0, tcpCmd, 4, paramLength);

			// Same format as the key ParseRecvData builds from a reply.
			string cmdId = string.Format("{0:X2}{1:X4}", cmd, subcmd);
			string xmlpkt = "<REQ><DEVID>" + pump.DeviceID + "</DEVID><CMD>" + Convert.ToBase64String(tcpCmd) + "</CMD></REQ>";
			byte[] cmdpkt;
			// The mode comes from the last received packet; with no packet yet (mode 0) nothing is
			// sent.
			if (nMode == 1) {
				// パンタグラフ機種
				cmdpkt = MakeCmdBytes(xmlpkt);
			} else if (nMode == 2) {
				// RAC経由のBRG機種。CHを取り出してコマンドに付与する
				string ch = pump.CH.Substring(2, 1);
				// The pump REQ is wrapped inside RAC_DAT, and the outer DEVID is the RAC's own ID.
				cmdpkt = MakeCmdBytes("<REQ><DEVID>" + DeviceID + "</DEVID><SEQ_NO>"+ NextRacSeq() + "</SEQ_NO><RAC_CMD>BRGPMPDAT</RAC_CMD><RAC_DAT><PMPCH>" + ch + "</PMPCH>" + xmlpkt + "</RAC_DAT></REQ>");
				cmdId = "XCH" + ch + "_" + cmdId;	// 応答受信の待ち合わせ辞書に登録するキー
			} else {
				CaltetiaCtrls.CaltetiaEnv.Log(string.Format("Pumpクラスの動作モード指定エラー {0}", nMode));
				return null;
			}
			CaltetiaCtrls.CaltetiaEnv.Log("SendTcpCmd: " + cmdId + "-" + xmlpkt);

						// 応答が来たら入るイベント
			var tcs = new TaskCompletionSource<TSSRecvData?>();
			// Registered before writing so a reply that arrives quickly still finds its waiter.
			_waitingCommands[cmdId] = tcs;

			await Tcp.GetStream().WriteAsync(cmdpkt, 0, cmdpkt.Length);

			// 5秒待っても応答がない場合はタイムアウト
			var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
			// Returns null on timeout; a reply that arrives but is invalid is returned as it is.
			if (await Task.WhenAny(tcs.Task, timeoutTask) == tcs.Task) {
				// 正常な応答が来た場合
				return await tcs.Task;
			} else {
				// タイムアウト
				_waitingCommands.TryRemove(cmdId, out _);
				return null;
			}
		}

		/// <summary>
		/// RACのコマンド送信
		/// cmd      : "GETCONFIG" 等のコマンド本体
		/// param  : XML の <RAC_DAT> 部分に入る文字列
		/// </summary>
		internal async Task<TSSRecvData?> SendRacCmd(string cmd, string param)
		{
			// The waiter key is the bare command name, so only one request per RAC command can be
			// waiting at a time.
			string xmlpkt = "<REQ><DEVID>" + DeviceID + "</DEVID><SEQ_NO>" + NextRacSeq() + "</SEQ_NO><RAC_CMD>" + cmd + "</RAC_CMD><RAC_DAT>" + param + "</RAC_DAT></REQ>";
			byte[] cmdpkt = MakeCmdBytes(xmlpkt);

			var tcs = new TaskCompletionSource<TSSRecvData?>();
			_waitingCommands[cmd] = tcs;

			await Tcp.GetStream().WriteAsync(cmdpkt, 0, cmdpkt.Length);

			// 5秒待っても応答がない場合、通信エラー
			var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
			if (await Task.WhenAny(tcs.Task, timeoutTask) == tcs.Task) {
				return await tcs.Task;
			} else {
				// タイムアウト
				_waitingCommands.TryRemove(cmd, out _);
				return null;
			}
		}

		/// <summary>
		/// RAC由来の通信環境設定情報を表示する
		/// </summary>
		/// <returns></returns>
		internal async Task GetRacSetting()
		{
			SettingText a;
			a.sb = new StringBuilder(4000);

			// Reads the currently selected setting before entering soft key mode; the reply has
			// the same element layout as GETCONFIG.
			TSSRecvData? x = await SendRacCmd("GETCONNO", "");
			if (x == null || !x.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log("RACの通信環境設定番号の取得に失敗しました");
				return;
			}
			a.sb.AppendLine("[RAC選択中の通信環境設定]");
			AppendNetSetting(x.XmlData, ref a);
			
			// Soft key mode 1 is entered before reading the header and settings, and from here
			// each return first sends the release value.
			if (!await RacCmdSoftKey(1)) return; // 取得モード

			// 通信環境設定情報を順次読み出し
			x = await SendRacCmd("GETCONHED", "");
			if (x == null || !x.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log("RACの通信環境設定ヘッダの取得に失敗しました");
				await RacCmdSoftKey(0);
				return;
			}
			XElement? effset = x.XmlData.Element("EFFSET");
			// EFFSET is one "1"/"0" flag per setting; its count drives the loop, and setting
			// numbers are sent as i + 1 in two digits. "1,0,1" reads settings 01, 02 and 03.
			string[] avail = effset.Value.Split(SPLIT_CHAR);
			a.sb.Append("通信環境設定: ");
			for (int i = 0; i < avail.Length; i++) {
				a.sb.Append(EnableText(avail[i]));
			}
			a.sb.AppendLine("\r\n=====\r\n");
			for (int i=0; i < avail.Length; i++) {
				// 設定No（1～10）
				x = await SendRacCmd("GETCONFIG", string.Format("<SETNO>{0:D2}</SETNO>", i + 1));
				if (x == null || !x.IsValid) {
					CaltetiaCtrls.CaltetiaEnv.Log(string.Format("RACの通信環境設定 {0:D2} の取得に失敗しました", i + 1));
					// A setting that fails to read is logged and left out of the report; the rest
					// are still read.
					continue;
				}
				a.sb.AppendLine(string.Format("[RAC通信環境設定{0:D2}] {1}", i + 1, EnableText(avail[i])));
				AppendNetSetting(x.XmlData, ref a);
			}

			await RacCmdSoftKey(0); // 取得モード解除
			var dlg = new RecvMessageDlg(a.sb.ToString());
			dlg.Title = "RAC通信環境情報";
			// The report is shown modally after soft key mode has been released.
			dlg.ShowDialog();
		}

		/// <summary>
		/// 通信環境設定のXMLを表示用の文字列にして追加する
		/// </summary>
		private static void AppendNetSetting(XElement? el, ref SettingText a)
		{
			// Field positions: SETNAME name at index 1; LAN/WLAN enable, IP, mask, gateway; RF
			// mode, channel, SSID, encryption code; SERVER host, port, periodic flag, event flag,
			// interval, wait in msec.
			XElement? setno = el.Element("SETNO");
			XElement? setname = el.Element("SETNAME");
			XElement? lan = el.Element("LAN");
			XElement? wlan = el.Element("WLAN");
			XElement? rf = el.Element("RF");
			XElement? server = el.Element("SERVER");

			a.sb.AppendLine("No.: " + setno.Value);
			var s = setname.Value.Split(SPLIT_CHAR);
			a.sb.AppendLine("設定名称: " + s[1]);
			s = lan.Value.Split(SPLIT_CHAR);
			a.sb.AppendLine("有線LAN: " + EnableText(s[0]) + s[1] + "/" + s[2] + " GW:" + s[3]);
			s = wlan.Value.Split(SPLIT_CHAR);
			a.sb.AppendLine("無線LAN: " + EnableText(s[0]) + s[1] + "/" + s[2] + " GW:" + s[3]);
			s = rf.Value.Split(SPLIT_CHAR);
			string strenc = EncryptText(s[3]);
			// The RF mode field is shown as 802.11b only when it is "1".
			a.sb.AppendLine("無線設定: " + (s[0] == "1" ? "802.11b" : "-") + " CH:" + s[1] + " SSID:" + s[2] + " 暗号化:" + strenc);
			s = server.Value.Split(SPLIT_CHAR);
			a.sb.AppendLine("接続先サーバ: " + s[0] + ":" + s[1]);
			a.sb.AppendLine("定期通知: " + OnOffText(s[2]));
			a.sb.AppendLine("イベント通知: " + OnOffText(s[3]));
			a.sb.AppendLine("定期通知間隔: " + s[4]);
			a.sb.AppendLine("受信待ち期間: " + s[5] + "msec");

			a.sb.AppendLine("=====");
		}

		internal static string OnOffText(string x)
		{
			return x == "1" ? "ON"
				: x == "0" ? "OFF"
				: "-";
		}

		/// <summary>
		/// The trailing space lets the label prefix the value that follows it in the same line.
		/// </summary>
		internal static string EnableText(string x)
		{
			return x == "1" ? "有効 "
				: x == "0" ? "無効 "
				: "-";
		}

		internal static string EncryptText(string x)
		{
			// Maps the RAC's two-letter encryption codes to display names, and anything else to
			// "?".
			return x == "OP" ? "Open"
				: x == "E1" ? "WEP1"
				: x == "E2" ? "WEP2"
				: x == "E3" ? "WEP3"
				: x == "E4" ? "WEP4"
				: x == "AT" ? "WPA/TKIP"
				: x == "AA" ? "WPA/AES"
				: x == "BT" ? "WPA2/TKIP"
				: x == "BA" ? "WPA2/AES"
				: "?";
		}

		private async Task<bool> RacCmdSoftKey(int n)
		{
			// 1 sends "1", 2 sends "2", and any other value, including the 0 used to leave the
			// mode, sends "F".
			string racdat = "<SKY>" + (n == 1 ? "1" : n == 2 ? "2" : "F") + "</SKY>";
			TSSRecvData? resp = await SendRacCmd("SETSKY", racdat);
			if (resp == null) {
				CaltetiaCtrls.CaltetiaEnv.Log("通信がタイムアウトしました（ソフトキー切替コマンド）");
				return false;
			}
			if (!resp.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log("ソフトキーの切り替えに失敗しました " + racdat);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs the same read sequence as GetRacSetting but returns structured entries. It returns
		/// null if entering the mode or reading the header fails; settings that fail to read are
		/// skipped, so the list can be shorter than EFFSET.
		/// </summary>
		internal async Task<List<TssNetInfo>?> GetRacNetList()
		{
			// 取得モード
			if (!await RacCmdSoftKey(1)) return null;

			TSSRecvData? r = await SendRacCmd("GETCONHED", "");
			if (r == null || !r.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log("RACの通信環境設定ヘッダの取得に失敗しました");
				await RacCmdSoftKey(0);
				return null;
			}
			XElement? effset = r.XmlData.Element("EFFSET");
			string[] avail = effset.Value.Split(SPLIT_CHAR);
			// 全設定からNetInfoリストを作る
			var netList = new List<TssNetInfo>();
			for (int i = 0; i < avail.Length; i++) {
				r = await SendRacCmd("GETCONFIG", string.Format("<SETNO>{0:D2}</SETNO>", i + 1));
				if (r == null || !r.IsValid) {
					CaltetiaCtrls.CaltetiaEnv.Log(string.Format("RACの通信環境設定 {0:D2} の取得に失敗しました", i + 1));
					continue;
				}
				XElement dat = r.XmlData;
				TssNetInfo ni = new TssNetInfo();
				string[] sar;
				ni.IsProfEnable = avail[i] == "1";
				// A non-numeric SETNO gives 0.
				ni.No = int.TryParse(dat.Element("SETNO").Value, out int ino) ? ino : 0;
				sar = dat.Element("SETNAME").Value.Split(SPLIT_CHAR);
				ni.Name = sar[1];
				sar = dat.Element("LAN").Value.Split(SPLIT_CHAR);
				ni.IsLanEnable = sar[0] == "1";
				ni.LanIP = sar[1];
				ni.LanMask = sar[2];
				ni.LanGW = sar[3];
				sar = dat.Element("WLAN").Value.Split(SPLIT_CHAR);
				ni.IsWifiEnable = sar[0] == "1";
				ni.WifiIP = sar[1];
				ni.WifiMask = sar[2];
				ni.WifiGW = sar[3];
				sar = dat.Element("RF").Value.Split(SPLIT_CHAR);
				ni.WifiSet1 = sar[0] == "1" ? 1 : 0;
				ni.Ssid = sar[2];
				// Index of the RAC code in WifiEncList, or -1 when no entry has that key.
				ni.WifiSet2 = TssNetInfo.WifiEncList.FindIndex(0, w => w.RacKey == sar[3]);
				sar = dat.Element("SERVER").Value.Split(SPLIT_CHAR);
				ni.ServerIP = sar[0];
				ni.ServerPort = int.TryParse(sar[1], out int sport) ? sport : 0;
				ni.IsPeriodicNotify = sar[2] == "1";
				ni.IsEventNotify = sar[3] == "1";
				ni.PeriodicInterval = int.TryParse(sar[4], out int intv) ? intv : 0;
				ni.WaitTimeOut = int.TryParse(sar[5], out int waitTO) ? waitTO : 0;
				netList.Add(ni);
			}
			await RacCmdSoftKey(0);
			return netList;
		}

		internal async Task SetRacNetInfo(TssNetInfo tni)
		{
			// Builds SETCONFIG in the same field order GetRacNetList parses. FlagText supplies the
			// trailing comma, so an enabled LAN reads "1,ip,mask,gw". WifiSet2 must be a valid
			// index into WifiEncList. Periodic on, event off, interval 10 and wait 30000 give a
			// SERVER tail of "1,0,10,30000".
			string r4000temp = "<SETNO>" + tni.No.ToString("D2") + "</SETNO>"
				+ "<SETNAME>0," + tni.Name + "</SETNAME>"
				+ "<LAN>" + FlagText(tni.IsLanEnable) + tni.LanIP + "," + tni.LanMask + "," + tni.LanGW + "</LAN>"
				+ "<WLAN>" + FlagText(tni.IsWifiEnable) + tni.WifiIP + "," + tni.WifiMask + "," + tni.WifiGW + "</WLAN>"
				+ "<RF>1,AT,"
				+ tni.Ssid + "," + TssNetInfo.WifiEncList[tni.WifiSet2].RacKey + "," + Cal.Str2HexAsc(tni.EncryptKey) + "</RF>"
				+ string.Format("<SERVER>{0},{1},{2}{3}{4},{5}</SERVER>"
					, tni.ServerIP
					, tni.ServerPort
					, FlagText(tni.IsPeriodicNotify)
					, FlagText(tni.IsEventNotify)
					, tni.PeriodicInterval
					, tni.WaitTimeOut);
			System.Diagnostics.Trace.WriteLine(r4000temp);
			// 1)取得モード（SETSKY= VAL 1）
			if (!await RacCmdSoftKey(1)) return;

			// 2)RACに通信環境設定を保存（SETCONFIG）
			TSSRecvData? r = await SendRacCmd("SETCONFIG", r4000temp);
			if (r == null || !r.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log(string.Format("RACの通信環境設定 {0:D2} の書き込みに失敗しました", tni.No));
				await RacCmdSoftKey(0);
				return;
			}

			// 3)それにしたがって設定情報ヘッダ（EFFSET）を更新（SETCONHED）
			r = await SendRacCmd("GETCONHED", "");
			if (r == null || !r.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log("RACの通信環境設定ヘッダの取得に失敗しました");
				await RacCmdSoftKey(0);
				return;
			}
			XElement? effset = r.XmlData.Element("EFFSET");
			string[] avail = effset.Value.Split(SPLIT_CHAR);
			int setNo = tni.No;
			// No is 1-based and the header is rewritten only when that flag isn't already set. For
			// No 3 and EFFSET "1,0,0", "1,0,1" is sent; the SETCONHED reply is not checked.
			if (avail != null && avail.Length >= setNo && avail[setNo - 1] != "1") {
				avail[setNo - 1] = "1";
				await SendRacCmd("SETCONHED", "<EFFSET>" + string.Join(",", avail) + "</EFFSET>");
			}

			// 4)取得モード解除（SETSKY= VAL 0）
			await RacCmdSoftKey(0);
		}


		/// <summary>
		/// 機種接続に使用する通信環境設定をRAC経由で設定する
		/// </summary>
		internal async Task SetRacSetting()
		{
			// Writes a fixed setting to slot 03, using the same field layout as SetRacNetInfo.
			string r4000temp = "<SETNO>03</SETNO>" +
					"<SETNAME>0,ORH3</SETNAME>" +
					"<LAN>1,192.168.234.200,255.255.255.0,192.168.234.1</LAN>" +
					"<WLAN>1,192.168.234.201,255.255.255.0,192.168.234.1</WLAN>" +
					"<RF>1,AT,masuika,BA," + Cal.Str2HexAsc("WIFI_KEY_PLACEHOLDER") + "</RF>" +
					"<SERVER>192.168.234.30,50000,1,1,10,30000</SERVER>";
			
			if (!await RacCmdSoftKey(1)) return; // 取得モード
			TSSRecvData? resp = await SendRacCmd("SETCONFIG", r4000temp);
			// A failed write is only logged, and soft key mode is still released.
			if (resp == null || !resp.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log("RACの通信環境設定の書き込みに失敗しました");
			}
			await RacCmdSoftKey(0);     // 設定モード解除（RACは3分後に自動で通信モードに戻る）
		}

		/// <summary>
		/// RACの通信環境設定番号を指定する
		/// </summary>
		/// <param name="n">設定番号</param>
		/// <returns></returns>
		internal async Task SetRacLanNumber(int n)
		{
			// Numbers outside 1–10 return without sending anything.
			if (n<1 || n>10) return;
			if (!await RacCmdSoftKey(1)) return; // 取得モード

			TSSRecvData? t = await SendRacCmd("GETCONHED", "");
			if (t == null || !t.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log("RACの通信環境設定ヘッダの取得に失敗しました");
				await RacCmdSoftKey(0);
				return;
			}
			XElement? effset = t.XmlData.Element("EFFSET");
			string[] avail = effset.Value.Split(SPLIT_CHAR);
			// Enables the chosen setting in the header first, only when its flag isn't already
			// "1".
			if (avail != null && avail.Length >= n && avail[n - 1] != "1") {
				avail[n - 1] = "1";
				t = await SendRacCmd("SETCONHED", "<EFFSET>" + string.Join(",", avail) + "</EFFSET>");
				if (t == null || !t.IsValid) {
					CaltetiaCtrls.CaltetiaEnv.Log("RACの通信環境設定ヘッダの書き込みに失敗しました");
				}
			}

			await RacCmdSoftKey(0);     // 設定モード解除（RACは3分後に自動で通信モードに戻る）

			// 設定番号セット
			t = await SendRacCmd("SETCONNO", string.Format("<SETNO>{0:D2}</SETNO>", n));
			if (t == null || !t.IsValid) {
				CaltetiaCtrls.CaltetiaEnv.Log("RACの通信環境設定番号の書き込みに失敗しました");
			}
		}

		internal static string FlagText(bool b)
		{
			// The trailing comma lets the flag be placed directly before the next field.
			return b ? "1," : "0,";
		}
	}
}
