/*
 * Drives a JMS syringe pump over a serial port: it probes for the pump, then polls it for status
 * and turns each reply into pump state, flow, accumulated volume, weight and dose text. Init opens
 * the port and sends the first probe. OnTimer then repeats the probe, alternating two device
 * codes, until RecvDone accepts a reply and moves the state to DETECT; after that OnTimer sends
 * status requests at each RequestInterval. OnDataRecv rebuilds STX/length/ETX/BCC frames from the
 * byte stream and passes each one to RecvDone. The shared _pumpReqCmd frame is changed by
 * CheckPump and RecvDone and sent as it stands. ElapseTime, which RecvDone clears on every reply,
 * acts as the timeout counter.
 */
using CaltetiaCtrls;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace usp
{
    /// <summary>
    /// Logique d'interaction pour JMSPump.xaml
    /// </summary>
    public partial class JMSPump : SPump
    {
        /// <summary>
        /// Bit masks for the low byte of the pump status word at reply index 15, in the same order
        /// as the first eight labels of the status list in GetDispItem.
        /// </summary>
        const uint JMSPSTAT_POWERON = (1 << 0);
        const uint JMSPSTAT_POWEROFF = (1 << 1);
        const uint JMSPSTAT_INJSTOP = (1 << 2);
        const uint JMSPSTAT_INJSTART = (1 << 3);
        const uint JMSPSTAT_FFWDSUM = (1 << 4);
        const uint JMSPSTAT_FFWDNSUM = (1 << 5);
        const uint JMSPSTAT_BOLUS = (1 << 6);
        const uint JMSPSTAT_MODWAIT = (1 << 7);

        /// <summary>
        /// Always 8 characters after the constructor; its ASCII bytes fill request indices 3 to 10.
        /// </summary>
        private string _pumpID;
        private byte[] _pumpIDCode;
        /// <summary>
        /// The 16-byte request frame. CheckPump and RecvDone rewrite index 2, index 13 and the BCC
        /// at index 15, so the BCC must be recomputed after each such change.
        /// </summary>
        private byte[] _pumpReqCmd;
        /// <summary>
        /// Copy of the last accepted status reply. It stays null until the pump is detected and one
        /// status frame arrives, and its readers check for that.
        /// </summary>
        private byte[] _replyData;
        /// <summary>
        /// Starts at 0, so the first probe uses 0x12 and later probes alternate with 0x52.
        /// </summary>
        private byte _preDeviceCode;
        /// <summary>
        /// _tmpBuf holds one raw read, while _rcvBuf gathers a single frame that may span several
        /// reads.
        /// </summary>
        private readonly byte[] _tmpBuf = new byte[BufSize];
        private readonly byte[] _rcvBuf = new byte[BufSize];
        private const int BufSize = 128;
        /// <summary>
        /// Next write index in _rcvBuf; 0 means no frame is open.
        /// </summary>
        private int _rcvOffs;
        private int _rcvSize;
        /// <summary>
        /// Index where ETX is expected, which is the length byte plus 2.
        /// </summary>
        private int _msgLen;
        /// <summary>
        /// Last text given to PumpTciInfo, so the property is set only when the text changes.
        /// </summary>
        private string _preStatus;

        public bool IsSeqStarted => false;

        const string JmsDefPumpID = "00000000";

        const byte STX = 0x02, ETX = 0x03;

        /// <summary>
        /// Short IDs are left-padded with zeros, so "123" becomes "00000" + "123" = "00000123".
        /// Longer IDs keep their first 8 characters, and a blank ID takes the default.
        /// </summary>
        public JMSPump(string id = JmsDefPumpID)
        {
            InitializeComponent();
            if (string.IsNullOrWhiteSpace(id))
            {
                _pumpID = JmsDefPumpID;
            }
            else
            {
                int len = id.Length;
                if (len == 8)
                    _pumpID = id;
                else if (len > 8)
                    _pumpID = id.Substring(0, 8);
                else if (len < 8)
                    _pumpID = JmsDefPumpID.Substring(id.Length) + id;
            }

            SetPumpType(EN_PUMPTYPE.JMS, "JMS", _pumpID);

            _pumpIDCode = System.Text.Encoding.ASCII.GetBytes(_pumpID);

            // Layout: STX, length 12, device code, 8 ID bytes, indices 11 to 13, ETX, and then a
            // BCC over indices 2 to 13.
            _pumpReqCmd = new byte[16];
            _pumpReqCmd[0] = STX;
            _pumpReqCmd[1] = 12;
            _pumpReqCmd[2] = 0x12;
            Array.Copy(_pumpIDCode, 0, _pumpReqCmd, 3, 8);
            _pumpReqCmd[11] = 0x00;
            _pumpReqCmd[12] = 0x08;
            _pumpReqCmd[13] = 1;
            _pumpReqCmd[14] = ETX;
            _pumpReqCmd[15] = CalcBcc(_pumpReqCmd);

            this.DataContext = this;
            // The agent box is set on Loaded, when the XAML controls exist.
            this.Loaded += (o, e)
                => AgentCbx.SelectedItem = CurrentAgent;
        }


        /// <summary>
        /// The receive handler is attached before Open, so a reply to the first probe, sent here,
        /// reaches OnDataRecv. Later probes come from OnTimer.
        /// </summary>
        internal override void Init()
        {
            base.Init();
            ComPort = new PumpComPort(PortParam, 115200, Parity.None, StopBits.One, 8);
            ComPort.ReadBufferSize = 256;
            ComPort.DataReceived += OnDataRecv;

            if (Open())
            {
                CheckPump();
            }
        }

        internal override bool Open()
        {
            // PORTOPEN is the state in which CheckPump and OnTimer keep probing.
            if (ComPort.Open())
            {
                this.PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                return true;
            }
            else
            {
                this.PumpItem.PumpStat = EN_PSTAT.NOPORT;
                this.PumpItem.SetPumpStatErr();
                return false;
            }
        }

        internal override void Disconnected()
        {
            if (ComPort.IsOpen)
                ComPort.Close();
            // NOPORT makes OnTimer return at once, so polling stops while the state remains
            // NOPORT.
            SetPumpStatFlowAccum(EN_PSTAT.NOPORT, 0, 0);
            SetPumpType(EN_PUMPTYPE.JMS, "JMS", null);
            PumpItem.SetPumpStatErr();
        }

        private bool CheckPump()
        {
            // Sends nothing and returns false unless the state is still PORTOPEN.
            if (PumpStat != EN_PSTAT.PORTOPEN || ComPort == null) return false;

            _preDeviceCode = _pumpReqCmd[2] = (_preDeviceCode == 0x12) ? (byte)0x52 : (byte)0x12;

            // Index 13 is 4 while probing. RecvDone sets it back to 1 once a pump answers.
            _pumpReqCmd[13] = 4;
            _pumpReqCmd[15] = CalcBcc(_pumpReqCmd);

            ComPort.Write(_pumpReqCmd);
            return true;
        }

        /// <summary>
        /// SerialPort raises DataReceived on a worker thread. Frame progress is kept in _rcvOffs
        /// and _msgLen, which carry across events.
        /// </summary>
        private void OnDataRecv(object sender, SerialDataReceivedEventArgs e)
        {
            void readData(int rdsz)
            {
                int rdLen = ComPort.Read(_tmpBuf, 0, rdsz);
                int offs = 0;

                // A new frame can start only at STX; bytes before it are skipped. An _rcvOffs of 2
                // or more means a frame begun in an earlier event is still being filled.
                if (_rcvOffs < 2 && !getHeader()) return;

                while (offs < rdLen)
                {
                    _rcvBuf[_rcvOffs++] = _tmpBuf[offs++];
                    // A frame ends only at an ETX copied past the declared length, so payload
                    // bytes equal to ETX do not cut it short. It ends once the byte after ETX, the
                    // BCC, is copied too, which may come in the next read. E.g. length byte 46
                    // gives _msgLen 48: ETX at index 48, BCC at 49, _rcvSize 50.
                    if (_rcvOffs > _msgLen + 1 && _rcvBuf[_rcvOffs - 2] == ETX)
                    {
                        _rcvSize = _rcvOffs;
                        _rcvOffs = 0;
                        RecvDone(_rcvBuf, _rcvSize);

                        // Bytes left after a finished frame start the search for the next STX.
                        if (offs >= rdLen) return;
                        if (!getHeader()) return;
                    }
                }

                bool getHeader()
                {
                    // A read that ended right after STX leaves _rcvOffs at 1: the length byte
                    // comes first in this read.
                    if (_rcvOffs == 0)
                    {
                        while (_tmpBuf[offs] != STX)
                        {
                            if (++offs >= rdLen) return false;
                        }
                        _rcvBuf[_rcvOffs++] = _tmpBuf[offs++];
                        if (offs >= rdLen) return false;
                    }
                    // STX and the length byte come before the counted bytes, so adding 2 gives the
                    // ETX index.
                    _msgLen = (_rcvBuf[_rcvOffs++] = _tmpBuf[offs++]) + 2;
                    // Accepts length bytes 13 to 57 only, which keeps a frame well inside the
                    // 128-byte receive buffer. On rejection the rest of this read is dropped and
                    // the next read looks for STX again.
                    if (_msgLen > 14 && _msgLen < 60)
                    {
                        return true;
                    }
                    else
                    {
                        _rcvOffs = 0;
                        SetInfoMessage($"受信電文長でエラーが発生しました:{_msgLen - 2}", 0);
                        return false;
                    }
                }
            }

            int btr;
            // Drains the port in chunks no larger than the 128-byte buffers.
            while ((btr = ComPort.BytesToRead) > 0)
                readData(Math.Min(btr, BufSize));
        }
        private void RecvDone(byte[] buf, int len)
        {
            // Any received frame clears the timeout count, even one rejected below.
            ElapseTime = 0;

            // Index 14 is the result status, and only 1 is accepted.
            int res = buf[14];
            if (res != 1)
            {
                SetInfoMessage("不正な応答を受信しました:" + res.ToString("X2"), 2000);
                return;
            }

            // While probing, the device code of the first good reply decides the pump type. It is
            // copied into the request so later polls use that code.
            if (PumpStat == EN_PSTAT.PORTOPEN)
            {
                int ptyp = _pumpReqCmd[2] = buf[2];
                _pumpReqCmd[13] = 1;
                _pumpReqCmd[15] = CalcBcc(_pumpReqCmd);

                if (ptyp == 0x12)
                    SetPumpType(EN_PUMPTYPE.JMSSP120, "SP-120", _pumpID);
                else if (ptyp == 0x52)
                    SetPumpType(EN_PUMPTYPE.JMSSP520, "SP-520", _pumpID);
                else
                    SetPumpType(EN_PUMPTYPE.JMS, "JMP Pump", _pumpID);
                // DETECT ends probing, and OnTimer sends status requests from then on.
                SetPumpStatFlowAccum(EN_PSTAT.DETECT, 0, 0);
            }
            else if (PumpStat >= EN_PSTAT.DETECT)
            {
                // Copied because _rcvBuf is overwritten by the next frame, and published only
                // once filled.
                this._replyData = buf.Take(len).ToArray();

                int ss = buf[15];
                EN_PSTAT pstat = PumpStat;

                // The order sets priority: fast-forward or bolus beats priming, which beats stop,
                // which beats start. If none of bits 2 to 6 is set, the current state is kept.
                if ((ss & (JMSPSTAT_FFWDSUM | JMSPSTAT_BOLUS)) != 0)
                    pstat = EN_PSTAT.FASTFWD;
                else if ((ss & JMSPSTAT_FFWDNSUM) != 0)
                    pstat = EN_PSTAT.PRIMING;
                else if ((ss & JMSPSTAT_INJSTOP) != 0)
                    pstat = EN_PSTAT.STOP;
                else if ((ss & JMSPSTAT_INJSTART) != 0)
                    pstat = EN_PSTAT.INJECT;

                // 16-bit little-endian values in tenths; for example bytes 0x2C, 0x01 give 300,
                // which becomes 30.0.
                double flow = 0.1 * (buf[28] + (buf[29] << 8));
                double accum = 0.1 * (buf[30] + (buf[31] << 8));

                SetPumpStatFlowAccum(pstat, flow, accum);

                double pw = 0.1 * (buf[22] + (buf[23] << 8));
                // A weight of 0 is ignored, and the property is written only when the value
                // changes.
                if (pw > 0 && pw != PumpWeight)
                    PumpWeight = pw;

                int unit = buf[19];
                // Units 2 and 3 share a name, and 0 or any unknown code gives ml/hr.
                string unitName = unit switch
                {
                    1 => "μg/kg/min",
                    2 => "mg/kg/hr",
                    3 => "mg/kg/hr",
                    _ => "ml/hr",
                };

                if (unit != 0)
                {
                    // For example dose bytes 0xF4, 0x01 give 500 × 0.01 = 5, so the text starts "5
                    // mg/kg/hr, [".
                    double targetValue = 0.1 * (buf[24] + (buf[25] << 8));
                    double targetVol = 0.1 * (buf[26] + (buf[27] << 8));
                    double dose = 0.01 * (buf[20] + (buf[21] << 8));

                    unitName = dose + " " + unitName +
                        ", [" + targetValue + "mg/" + targetVol + "ml]";

                }

                if (unitName != _preStatus)
                    PumpTciInfo = _preStatus = unitName;
            }
        }

        internal override void OnTimer()
        {
            if (PumpStat == EN_PSTAT.NOPORT) return;
            this.PumpItem.UpdatePumpStatStr();

            // Counts ticks since the last reply, because RecvDone resets it.
            ElapseTime++;
            if (PumpStat == EN_PSTAT.PORTOPEN)
            {
                // Probes on even ticks, so each of the two device codes is retried every fourth
                // tick.
                if ((ElapseTime % 2) == 0)
                {
                    ElapseTime = 0;
                    CheckPump();
                }
                return;
            }

            // Relies on the enum placing every polling state at or after DETECT. The timeout is
            // checked only at multiples of RequestInterval: with an interval of 5, requests go out
            // at ticks 5, 10, 15 and 20, and tick 25 disconnects.
            if (PumpStat >= EN_PSTAT.DETECT && ElapseTime % RequestInterval == 0)
            {
                if (ElapseTime > 20)
                {
                    Disconnected();
                    ElapseTime = 0;
                }
                else
                {
                    ComPort.Write(_pumpReqCmd);
                }
            }
        }

        /// <summary>
        /// XOR of data[s] through data[e], with e clamped to the last index. The defaults cover
        /// request indices 2 to 13, leaving out STX, the length byte, ETX and the BCC slot.
        /// </summary>
        private byte CalcBcc(byte[] data, int s = 2, int e = 13)
        {
            int len = data.Length;
            if (e >= len) e = len - 1;
            byte bcc = data[s];
            for (int i = s + 1; i <= e; i++)
                bcc ^= data[i];
            return bcc;
        }

        protected override void SendPumpInfoButton_Click(object sender, RoutedEventArgs e)
        {
            base.SendPumpInfoButton_Click(sender, e);
            // Unit 3 replaces the agent. Units 1 and 2 copy reply indices 24-25 and 26-27, in
            // tenths, into both PumpItem and CurrentAgent, then recompute from the current flow.
            // Unit 0 changes nothing beyond the base handler.
            if (_replyData == null) return;
            int unit = _replyData[19];
            if (unit == 3)
            {
                SetNewAgent(new CaltetiaAgent(SPump.TciAgentName));
            }
            else if (unit == 1 || unit == 2)
            {
                double dose = 0.1 * (_replyData[24] + (_replyData[25] << 8));
                double volume = 0.1 * (_replyData[26] + (_replyData[27] << 8));
                PumpItem.AgentDose = CurrentAgent.AgentDose = dose;
                PumpItem.AgentVolume = CurrentAgent.AgentVolume = volume;
                PumpItem.UnitName = CurrentAgent.AgentUnitName = unit switch
                {
                    2 => "mg/kg/hr",
                    1 => "μg/kg/min",
                    _ => "ml/hr",
                };
                NotifyPropertyChanged("CurrentAgent");
                PumpItem.CalcFromFlow(PumpItem.CFlow);
            }
        }

        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is rebuilt each time it opens, from the state at that moment.
            this.ContextMenu = MakePumpContextMenu();
        }

        internal override string GetRecvMessage()
        {
            // Dash-separated hex, for example bytes 0x02, 0x12 give "02-12"; an empty string
            // before the first reply.
            if (_replyData != null)
                return BitConverter.ToString(_replyData);
            return "";
        }

        internal override List<DispItem> GetDispItem()
        {
            if (_replyData == null)
                return null;
            // Reads fixed offsets up to 47 of the stored reply. Multi-byte fields are
            // little-endian, and a third argument gives the scale. The status and alarm words each
            // join 4 bytes into 32 bits, and their label lists follow bit order, as the JMSPSTAT
            // masks show for status.
            return new List<DispItem>()
            {
                new DispItem("PumpType", _replyData[2] == 0x52 ? "SP-520" : _replyData[2]==0x12 ? "SP-120" : "-- 不明 --"),
                new DispItem("PumpID", PumpItem.PumpID),
                new DispItem("コマンド", _replyData[12].ToString("X2")),
                new DispItem("コマンドID", _replyData[13].ToString("X2")),
                new DispItem("リザルトステータス", _replyData[14].ToString("X2")),
                new DispItem("ポンプステータス", ((_replyData[15] + (_replyData[16] << 8) + (_replyData[17] << 16) + (_replyData[18] << 24) ).Bit2Str("電源ON|電源OFF|注入停止|注入開始|早送り積算あり|早送り積算なし|ボーラス|待機モード|キーロック|夜間モード|タイトレーション|初期設定|日常点検|バッテリ点検|内部設定|テストモード|校正モード|シリンジパラメータ|バッテリシャットダウン"))),
                new DispItem("投与単位", ((int)_replyData[19]).Num2Str("ml/hr|μg/kg/min|mg/kg/h|mg/kg/h+Dip")),
                new DispItem("投与量",     (_replyData[20] + (_replyData[21] << 8)), 0.01),
                new DispItem("体重",     (_replyData[22] + (_replyData[23] << 8)), 0.1),
                new DispItem("薬剤量",    (_replyData[24] + (_replyData[25] << 8)), 0.1),
                new DispItem("薬液量",    (_replyData[26] + (_replyData[27] << 8)), 0.1),
                new DispItem("流量",     (_replyData[28] + (_replyData[29] << 8)), 0.1),
                new DispItem("積算量",    (_replyData[30] + (_replyData[31] << 8)), 0.1),
                new DispItem("予定量",    (_replyData[32] + (_replyData[33] << 8)), 0.1),
                new DispItem("シリンジメーカ", (_replyData[34] + (_replyData[35] << 8)).Num2Str("JMS|テルモ|ニプロ|トップ|DipPFS|指定外1|指定外2|指定外3|PFS")),
                new DispItem("シリンジサイズ", ((int)_replyData[36]).Num2Str("なし|5mL|10mL|20mL|30mL|50mL|100mL|20/50mL")),
                new DispItem("閉塞", (_replyData[37] & 0x07)),
                new DispItem("フランジ検出", (_replyData[37] & 0x10) != 0 ? "有" : "無"),
                new DispItem("押子検出", (_replyData[37] & 0x20) != 0 ? "有" : "無"),
                new DispItem("シリンジ検出", (_replyData[37] & 0x40) != 0 ? "有" : "無"),
                new DispItem("閉塞圧値",     (_replyData[38] + (_replyData[39] << 8)), 0.1),
                new DispItem("閉塞設定",  ((int)_replyData[40]).Num2Str("L|M|H")),

                new DispItem("使用電源", (_replyData[41] == 0 ? "バッテリ駆動" : _replyData[41] == 1 ? "AC/DC駆動" : "不明")),
                new DispItem("バッテリ残量", (_replyData[42] & 0x07)),
                new DispItem("充電中", (_replyData[42] & 0x10) != 0 ? "Yes" : "No"),
                new DispItem("バッテリ残量％", (int)_replyData[43]),
                new DispItem("アラーム状態", ((_replyData[44] + (_replyData[45] << 8) + (_replyData[46] << 16) + (_replyData[47] << 24)).Bit2Str("0|閉塞|残量|終了|バッテリ残量|バッテリ空|シリンジ外れ|押子外れ|フランジ外れ|クラッチ外れ|操作忘れ|再警報|システム①|システム②|システム③|システム④|システム⑤|システム⑥|システム⑦|システム⑧|システム⑨|シリンジ装着不良|流量設定不良|予定流量設定不良|流量＞予定量|予定量終了"))),
            };

        }

    }
}
