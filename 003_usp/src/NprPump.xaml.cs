/*
 * A WPF pump control that talks to the device over a serial port (mode 0) or a TCP client (mode
 * 1). Init builds the transport and calls Open. Each path assembles replies into frames, checks
 * the 16-byte header and its checksum, and hands the frame to RecvDone. RecvDone updates pump
 * state, flow, total, weight and dose text, and keeps the frame in _replyData for GetDispItem,
 * GetRecvMessage and the send-info button. OnTimer counts ticks in ElapseTime, which RecvDone
 * resets; it retries TCP connects and calls Disconnected after a long silence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace usp
{
    /// <summary>
    /// NprPump.xaml の相互作用ロジック
    /// </summary>
    public partial class NprPump : SPump
    {
        /// <summary>
        /// Values run 0 to 2 and 4 to 5; 3 is not assigned.
        /// </summary>
        private enum NPR_DEV_CODE
        {
            FP_N11 = 0,
            FP_N21 = 1,
            FP_N15 = 2,
            EP_N31 = 4,
            EP_N17 = 5,
        }
        /// <summary>
        /// Always reports false for this pump.
        /// </summary>
        public bool IsSeqStarted => false;
        /// <summary>
        /// The last accepted frame, cut to its frame length; null until the first reply arrives.
        /// </summary>
        byte[] _replyData;
        /// <summary>
        /// 0 selects serial and 1 selects TCP. Any other value leaves Init with no transport and
        /// makes Open return false.
        /// </summary>
        readonly int _mode;
        /// <summary>
        /// The last dose text given to PumpTciInfo, so the property is only assigned when the text
        /// changes.
        /// </summary>
        string _preStatus;

        /// <summary>
        /// Set by Init in mode 1 and reused by Open and by the reconnect in OnTimer.
        /// </summary>
        IPEndPoint _ipe;
        internal TcpClient Tcp { get; set; }
        /// <summary>
        /// The serial frame assembly buffer. A frame whose header announces more than 128 bytes is
        /// dropped.
        /// </summary>
        readonly byte[] _rcvBuf = new byte[128];

        public NprPump(int mode = 0)
        {
            InitializeComponent();
            _mode = mode;
            PumpItem.PumpType = EN_PUMPTYPE.NIPRO;
            DataContext = this;
            // Selects CurrentAgent in the combo box only once the control has loaded.
            Loaded += (o, e) => AgentCbx.SelectedItem = CurrentAgent;
        }

        internal override void Init()
        {
            // base.Init runs first, because both branches below read PortParam.
            base.Init();
            if (_mode == 0)
            {
                // Serial link at 19200 baud, no parity, one stop bit, 8 data bits. Replies arrive
                // through OnDataRecv.
                ComPort = new PumpComPort(PortParam, 19200, Parity.None, StopBits.One, 8)
                {
                    ReadBufferSize = 280
                };
                ComPort.DataReceived += OnDataRecv;
                Open();
            }
            else if(_mode == 1)
            {
                // The second colon-separated part is the address. An optional third part is the
                // port; if it is missing or not numeric, 9100 is used.
                string[] ipes = PortParam.Split(':');
                if(IPAddress.TryParse(ipes[1], out IPAddress ipa)) 
                {
                    _ipe = new IPEndPoint(ipa, (ipes.Length > 2 && Int32.TryParse(ipes[2], out int tp)) ? tp : 9100);
                    Tcp = new TcpClient();
                    Open();
                }
                else
                {
					// On a bad address no endpoint is built and Open is not called, so the pump
					// stays unconnected.
					MessageBox.Show("正しいIPアドレスとポート番号を指定してください", "設定エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }

			}
        }

		/// <summary>
		/// Reads one burst from the stream, checks it as a single frame, then calls itself again to
		/// wait for the next burst.
		/// </summary>
		private async Task RecvDataAsync(TcpClient tcp)
		{
            // Only traces a mismatch between the argument and Tcp; reading goes on either way.
            Trace.WriteLineIf(Tcp != tcp, $"ソケット引数に齟齬があります");

            byte[] recvba = null;
            byte[] recv = new byte[1024];

			var ns = tcp.GetStream();
            using (var ms = new System.IO.MemoryStream())
            {
                do
                {
                    int rcsz;
                    try { rcsz = await ns.ReadAsync(recv, 0, recv.Length); }
                    catch (Exception)
                    {
                        // A client that Disconnected already closed is left as it set it.
                        if (Tcp != tcp) return;
                        rcsz = 0;
                    }
                    // A zero-byte read, or a read that failed on a reset link, means the peer
                    // closed the link. A fresh TcpClient is left in Tcp so OnTimer's reconnect
                    // check, which needs a non-null unconnected client, can retry.
                    if(rcsz == 0)
                    {
                        Trace.WriteLine("ネットワーク接続切断");
                        ms.Close();
                        tcp.Close();
                        tcp.Dispose();
                        Tcp = new TcpClient();
                        PumpItem.PumpStat = EN_PSTAT.NOPORT;
                        PumpItem.UpdatePumpStatStr();
                        return;
                    }
                    ms.Write(recv, 0, rcsz);
                } while (ns.DataAvailable); //just in case
                // The bytes of one burst are treated as one frame, with no joining across bursts.
                recvba = ms.ToArray();
                ms.Close();
            }

            if(recvba.Length >= 16)
            {
                int sum = 0;
                // The checksum is the plain sum of bytes 0 to 13, compared with bytes 14 and 15
                // read as a big-endian 16-bit value.
                for (int i = 0; i < 14; i++) sum += recvba[i];
                int rsum = (recvba[14] << 8) + recvba[15];
                if(rsum == sum)
                {
                    // Byte 11 is the data length, so a complete frame is 16 header bytes plus that
                    // many. The whole burst length is passed on, including any trailing bytes.
                    if(recvba.Length >= recvba[11] + 16)
                    {
                        RecvDone(recvba, recvba.Length);
					}
                    else 
                    {
                        Trace.WriteLine($"受信データ ＜ 指定されたデータ長");
                    }
				}
                else 
                {
                    Trace.WriteLine($"チェックサムエラー． 受信:{rsum}, 計算:{sum}");
                }
			}
            else
            {
                Trace.WriteLine($"受信データ ＜ 16バイト:{recvba.Length}");
            }

            // Not awaited: each call awaits its own read, so the chain goes on until a zero read
            // or a read failure ends it.
            RecvDataAsync(tcp);
        }

        internal override bool Open()
        {
            if (_mode == 0)
            {
                // The status becomes PORTOPEN, not DETECT. RecvDone promotes it once the first
                // reply arrives.
                if (ComPort.Open())
                {
                    PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                    return true;
                }
                PumpItem.PumpStat = EN_PSTAT.NOPORT;
                PumpItem.SetPumpStatErr();
                return false;
            }
            else if(_mode == 1)
            {
                // A client is created here if Disconnected cleared Tcp.
                Tcp ??= new TcpClient();
                try 
                {
                    // Blocks the calling thread until the connect succeeds or throws. On success
                    // the receive chain is started on this client.
                    Tcp.Connect(_ipe); //synced connect
                    PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                    RecvDataAsync(Tcp);
                    return true;
				}
                catch (Exception e)
                {
					MessageBox.Show(e.Message, "接続エラー", MessageBoxButton.OK, MessageBoxImage.Error);
					PumpItem.PumpStat = EN_PSTAT.NOPORT;
                    return false;
				}
			}
            else 
            { 
                return false;
            }
        }

        /// <summary>
        /// Closes the transport and resets status and pump type. In mode 1 Tcp becomes null, so
        /// OnTimer's reconnect, which needs a non-null client, stays idle until Open runs again.
        /// </summary>
        internal override void Disconnected()
        {
            if (_mode == 0)
            {
                if (ComPort.IsOpen)
                    ComPort.Close();
            }
            else if(_mode == 1)
            {
                Tcp?.Close();
                Tcp?.Dispose();
                Tcp = null;
            }

			SetPumpStatFlowAccum(EN_PSTAT.NOPORT);
			SetPumpType(EN_PUMPTYPE.NIPRO, "NIPRO");
			PumpItem.SetPumpStatErr();
        }


        /// <summary>
        /// Builds a 16-byte request with an empty data part (byte 11 is 0) and writes it to the
        /// serial port only. Here bytes 0 to 13 sum to 515 (0x0203), so bytes 14 and 15 become 0x02
        /// and 0x03.
        /// </summary>
        private bool CheckPump()
        {
            var data = new byte[]
            {
                 0x40, 0x30, 0x30, 0x30, 0x30, 0x30,
                 0x30, 0x30, 0x30, 0x42, 0x01, 0x00,
                 0x00, 0x00, 0x00, 0x00
            };
            int sum = 0;
            for (int i = 0; i < 14; i++) sum += data[i];
            data[14] = (byte)((sum >> 8) & 0xff);
            data[15] = (byte)(sum & 0xff);
            ComPort.Write(data);
            return true;
        }

        /// <summary>
        /// Drains BytesToRead chunk by chunk. readData appends each chunk to _rcvBuf, with _rcvOffs
        /// counting the bytes held, until a full frame can be handed to RecvDone.
        /// </summary>
        private void OnDataRecv(object sender, SerialDataReceivedEventArgs e)
        {
            void readData(int rdsz)
            {
                var data = new byte[rdsz];
                var total = ComPort.Read(data, 0, rdsz);
                // At a frame start, any chunk whose first byte is not '@', the lead byte CheckPump
                // also sends, is dropped whole.
                if (_rcvOffs == 0 && data[0] != '@')
                {
                    return;
                }

                // Bytes beyond the 128-byte buffer are cut off and lost.
                int copyLen = Math.Min(total, _rcvBuf.Length - _rcvOffs);
                if (copyLen < total)
                    Trace.WriteLine("余剰データ破棄");
                System.Array.Copy(data, 0, _rcvBuf, _rcvOffs, copyLen);
                _rcvOffs += copyLen;

                // Nothing can be checked until the 16-byte header is complete.
                if (_rcvOffs < 16)
                {
                    return;
                }

                int dsum = 0;
                for (int i = 0; i < 14; i++) dsum += _rcvBuf[i];
                int rsum = (_rcvBuf[14] << 8) + _rcvBuf[15];
                // A bad checksum throws away everything gathered, so the next chunk must start a
                // new frame.
                if (rsum != dsum)
                {
                    Trace.WriteLine("チェックサムエラー");
                    Array.Clear(_rcvBuf, 0, _rcvOffs);
                    _rcvOffs = 0;
                    return;
                }
                // For example, byte 11 = 56 gives 72 bytes, the least RecvDone needs to decode the
                // status. 112 gives exactly 128, and anything above that is rejected.
                int dsz = _rcvBuf[11] + 16;
                if (dsz > _rcvBuf.Length)
                {
                    Trace.WriteLine("受信データ長超過");
                    Array.Clear(_rcvBuf, 0, _rcvOffs);
                    _rcvOffs = 0;
                    return;
                }
                if (_rcvOffs < dsz)
                {
                    return;
                }

                RecvDone(_rcvBuf, dsz);
                // Bytes after the frame end are not kept for the next frame; the whole buffer is
                // cleared.
                if (_rcvOffs > dsz)
                    Trace.WriteLine("余剰データ破棄");

                Array.Clear(_rcvBuf, 0, _rcvOffs);
                _rcvOffs = 0;
            }

            int rdsz;
            while ((rdsz = ComPort.BytesToRead) > 0)
            {
                readData(rdsz);
            }
        }

        int _rcvOffs = 0;
        /// <summary>
        /// Resets the silence counter, stores the frame, and decodes the header. For frames of at
        /// least 72 bytes it also decodes the status block.
        /// </summary>
        private void RecvDone(byte[] buf, int len)
        {
            ElapseTime = 0;
            Trace.WriteLine("Recv:" + BitConverter.ToString(buf, 0, len));
            byte code = buf[0];
            // Bytes 1 to 8 are read as ASCII and passed to SetPumpType as the pump's id.
            string mid = Encoding.ASCII.GetString(buf, 1, 8);
            byte comm = buf[9];
            _replyData = buf.Take(len).ToArray();

            // An error reply still replaces _replyData and resets ElapseTime, but it changes no
            // state.
            if (comm == 0xff)
            {
                Trace.WriteLine("エラー応答");
                return;
            }

            // The first good reply after the port opens marks the pump as detected.
            if (PumpStat == EN_PSTAT.PORTOPEN)
            {
                SetPumpType(EN_PUMPTYPE.NPRSP01, "SP-01", mid);
                SetPumpStatFlowAccum(EN_PSTAT.DETECT);
            }

            if(PumpStat >= EN_PSTAT.DETECT && len >= 72)
            {
                var stat = PumpStat;
                // The upper nibble of byte 23 picks the state. Codes other than 1, 2, 3 and 5
                // leave the current state unchanged.
                var s = (buf[23] >> 4) & 0x0f;
                switch (s)
                {
                    case 1:
                        stat = EN_PSTAT.STOP;
                        break;
                    case 2:
                        stat = EN_PSTAT.INJECT;
                        break;
                    case 3:
                        stat = EN_PSTAT.FASTFWD;
                        break;
                    case 5:
                        stat = EN_PSTAT.HOB;
                        break;
                }

                var cflow = Cal.Bin2Dbl(0.01, buf[24], buf[25], buf[26], buf[27]);
                var ctotal = Cal.Bin2Dbl(0.01, buf[28], buf[29], buf[30], buf[31]);
                SetPumpStatFlowAccum(stat, cflow, ctotal);

                var pw = Cal.Bin2Dbl(0.01, buf[59], buf[60]);
                // A zero weight is ignored, and PumpWeight is only assigned when the value
                // differs.
                if (pw > 0 && pw != PumpWeight) PumpWeight = pw;

                var utn = buf[56];
                string un;
                // Unit code 0, and any code not listed, is shown as ml/hr.
                switch (utn)
                {
                    case 1:
                        un = "μg/kg/min";
                        break;
                    case 4:
                        un = "μg/kg/hr(DP)";
                        break;
                    case 3:
                        un = "μg/kg/hr";
                        break;
                    case 2:
                        un = "mg/kg/hr";
                        break;
                    default:
                        un = "ml/hr";
                        break;
                }

                var info = un;
                // For rate units other than ml/hr, the text adds the dose (bytes 57 and 58), drug
                // amount (63 to 66) and solution volume (68 to 71).
                if (utn != 0)
                {
                    var ma = Cal.Bin2Dbl(0.01, buf[63], buf[64], buf[65], buf[66]);
                    var vol = Cal.Bin2Dbl(0.01, buf[68], buf[69], buf[70], buf[71]);
                    var dose = Cal.Bin2Dbl(0.01, buf[57], buf[58]);
                    info = $"{dose} {un}, [{ma}mg/{vol}ml]";
                }
                if (info != _preStatus)
                    PumpTciInfo = _preStatus = info;

                Trace.WriteLine("動作情報通知");
            }
        }

        internal override void OnTimer()
        {
            if (PumpStat > EN_PSTAT.NOPORT) //OPEN及び接続済
            {
                PumpItem.UpdatePumpStatStr();
            }

            // Counts ticks since the last reply, since RecvDone sets it back to 0.
            ElapseTime++;
            // In TCP mode, when below PORTOPEN with an unconnected client, a connect is tried on
            // every 40th tick. A failure leaves ElapseTime running, so the next try comes 40 ticks
            // later.
            if(_mode == 1 && PumpStat < EN_PSTAT.PORTOPEN && Tcp != null && !Tcp.Connected && (ElapseTime % 40) == 0)
            {
                try
                {
					Tcp.Connect(_ipe); //synced connect
					PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                    ElapseTime = 0;
					Trace.WriteLine("接続終了");
					RecvDataAsync(Tcp);
				}
                catch (Exception e)
                {
                    Trace.WriteLine("接続エラー:" + e.Message);
					PumpItem.PumpStat = EN_PSTAT.NOPORT;
                }
			}

            // Silence watchdog for a detected pump. With RequestInterval = 100, the first
            // disconnect fires at tick 2100 with no reply.
            if(PumpStat > EN_PSTAT.PORTOPEN && (ElapseTime % RequestInterval) == 0 && ElapseTime > 2000)
            {
                Disconnected();
                ElapseTime = 0;
            }
        }

		protected override void SendPumpInfoButton_Click(object sender, RoutedEventArgs e)
        {
            base.SendPumpInfoButton_Click(sender, e);
            // Needs the status block, which ends at byte 71.
            if (_replyData == null || _replyData.Length < 72)
                return;
            int u = _replyData[56];
            // Unit code 4 makes a new agent named from TciAgentName; codes 1 to 3 copy amount,
            // volume and unit to both PumpItem and CurrentAgent; code 0 does nothing here.
            if(u == 4)
            {
                SetNewAgent(new CaltetiaCtrls.CaltetiaAgent(TciAgentName));
            }
            else if(u == 1 || u == 2 || u == 3)
            {
				// The drug amount (bytes 63 to 66) and solution volume (68 to 71), as RecvDone
				// reads them.
				var DTm = Cal.Bin2Dbl(0.01, _replyData[63], _replyData[64], _replyData[65], _replyData[66]);
				var VTm = Cal.Bin2Dbl(0.01, _replyData[68], _replyData[69], _replyData[70], _replyData[71]);
                PumpItem.AgentDose = CurrentAgent.AgentDose = DTm;
                PumpItem.AgentVolume = CurrentAgent.AgentVolume = VTm;
                var un = u switch { 1 => "μg/kg/min", 2 => "mg/kg/hr", 3 => "μg/kg/hr", _ => "ml/hr" };
				PumpItem.UnitName = CurrentAgent.AgentUnitName = un;
				NotifyPropertyChanged("CurrentAgent");

                // Recomputes PumpItem's derived values from the current flow with the newly copied
                // agent values.
                PumpItem.CalcFromFlow(PumpItem.CFlow);
			}
        }

		private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
            ContextMenu = MakePumpContextMenu();
		}

		/// <summary>
		/// Returns the last frame as hyphen-separated hex pairs, or an empty string before any
		/// reply.
		/// </summary>
		internal override string GetRecvMessage()
		{
            if(_replyData != null)
            {
                return BitConverter.ToString(_replyData);
            }
            else
            {
                return "";
            }
		}

		internal override List<DispItem> GetDispItem()
        {
            // The last field read is byte 76, so shorter frames give null.
            if(_replyData == null || _replyData.Length <= 76)
                return null;
			// Bytes 52 to 55 form a signed big-endian 32-bit value. 0x00ffffff means no planned
			// volume is set, all 0xff bytes give -1 and mean the feature is absent, and otherwise
			// 1500 is shown as 15.
			var pv = (_replyData[52] << 24) + (_replyData[53] << 16) + (_replyData[54] << 8) + _replyData[55];
            var vol = pv switch
            {
                0x00ffffff => "予定量設定なし",
                -1 => "予定量機能なし",
                _ => (0.01 * pv).ToString(),
            };
			// Three 32-bit alarm words (high, medium, low), each decoded bit by bit against its
			// label list.
			var alm1 = (_replyData[32] << 24) + (_replyData[33] << 16) + (_replyData[34] << 8) + _replyData[35];
			var alm2 = (_replyData[36] << 24) + (_replyData[37] << 16) + (_replyData[38] << 8) + _replyData[39];
			var alm3 = (_replyData[40] << 24) + (_replyData[41] << 16) + (_replyData[42] << 8) + _replyData[43];
			List<DispItem> lst = new();
            lst.Add(new DispItem("機種番号", _replyData[0].ToString("X2")));
            lst.Add(new DispItem("PumpID", PumpItem.PumpID));
            lst.Add(new DispItem("動作モード", _mode == 0 ? $"シリアル" : $"TCP:{PortParam}"));
			lst.Add(new DispItem("コマンド番号", _replyData[9].ToString("X2")));
			lst.Add(new DispItem("要求番号", _replyData[10].ToString("X2")));
			lst.Add(new DispItem("データサイズ", _replyData[11].ToString("X2")));
			lst.Add(new DispItem("データ部CS", ((_replyData[12] << 8) + _replyData[13]).ToString("X4")));
			lst.Add(new DispItem("ヘッダ部CS", ((_replyData[14] << 8) + _replyData[15]).ToString("X4")));
			// Byte 16 supplies the hundreds of the year and byte 17 the units; bytes 18 to 22
			// follow in order.
			lst.Add(new DispItem("ポンプ日時", $"{100 * _replyData[16] + _replyData[17]}/{_replyData[18]}/{_replyData[19]} {_replyData[20]}:{_replyData[21]}:{_replyData[22]}"));

			// Byte 23 is split into nibbles: the upper nibble is a state number and the lower one
			// holds flag bits.
			lst.Add(new DispItem("動作状態", Cal.Num2Str(_replyData[23] >> 4, "--|停止中|動作中|早送り中|警報中|ボーラス|KVO動作|予定量≦流量")));
			lst.Add(new DispItem("動作状態", Cal.Bit2Str(_replyData[23] & 0x0f, "キーロックON|スタンバイ|予定量≦流量")));
			lst.Add(new DispItem("流量", Cal.Bin2DblStr(0.01, _replyData[24], _replyData[25], _replyData[26], _replyData[27])));
			lst.Add(new DispItem("積算量", Cal.Bin2DblStr(0.01, _replyData[28], _replyData[29], _replyData[30], _replyData[31])));
			lst.Add(new DispItem("警報(高)", Cal.Bit2Str(alm1, "終了警報|閉塞警報|押子警報|電池警報|シリンジ警報|システム警報")));
			lst.Add(new DispItem("警報(中)", Cal.Bit2Str(alm2, "-|-")));
			lst.Add(new DispItem("警報(低)", Cal.Bit2Str(alm3, "||||||電池予告|残液予告|輸液完了(KVO)|流量≧予定量|操作忘れ|スタンバイ|シリンジ未装着|閉塞予告")));
			lst.Add(new DispItem("電源情報", Cal.Num2Str(_replyData[44] >> 4, "AC充電中|AC充電完了|DC動作")));
			// Byte 44 holds the power source in its upper nibble and the battery level in its
			// lower one.
			lst.Add(new DispItem("電源情報", Cal.Num2Str(_replyData[44] & 0x0f, "|バッテリー残量0|バッテリー残量1|バッテリー残量2|バッテリー残量3|バッテリー残量4")));
			lst.Add(new DispItem("シリンジサイズ", Cal.Num2Str(_replyData[45], "なし|5mL|10mL|20mL|30mL|DP|50mL")));
			lst.Add(new DispItem("シリンジメーカ", Cal.Num2Str(_replyData[46], "不明|ニプロ|N&A|テルモ|T&A|Aspen|JMS|TOP")));
			lst.Add(new DispItem("シリンジ残量", Cal.Bin2DblStr(0.01, _replyData[47], _replyData[48], _replyData[49], _replyData[50])));
			lst.Add(new DispItem("閉塞設定", Cal.Num2Str(_replyData[51], "|低圧|高圧|自動|自動高")));
			lst.Add(new DispItem("予定量", vol));
			lst.Add(new DispItem("投与単位", Cal.Num2Str(_replyData[56], "ml/hr|μg/kg/min|mg/kg/hr|μg/kg/hr|μg/kg/hr(DP)")));
			lst.Add(new DispItem("投与速度", Cal.Bin2DblStr(0.01, _replyData[57], _replyData[58])));
			lst.Add(new DispItem("体重", Cal.Bin2DblStr(0.01, _replyData[59], _replyData[60])));
			lst.Add(new DispItem("身長", Cal.Bin2DblStr(0.01, _replyData[61], _replyData[62])));
			lst.Add(new DispItem("薬剤量", Cal.Bin2DblStr(0.01, _replyData[63], _replyData[64], _replyData[65], _replyData[66])));
			lst.Add(new DispItem("溶液量", Cal.Bin2DblStr(0.01, _replyData[68], _replyData[69], _replyData[70], _replyData[71])));
			lst.Add(new DispItem("濃度", Cal.Bin2DblStr(0.01, _replyData[73], _replyData[74], _replyData[75], _replyData[76])));

			return lst;
        }
    }
}
