/*
 * Drives a serial-connected TE pump. Init opens the port and CheckPump sends an identification
 * frame, and OnTimer re-sends it every second tick with the next candidate code from _TPList until
 * a reply arrives. RecvDone decodes each reply; on the first answer it picks a model-specific
 * TEData handler from the reply's first byte, and after that it forwards replies to that handler,
 * which may ask for a follow-up command. Once identified, OnTimer polls through SendCmdData and
 * calls Disconnected when no reply has reset ElapseTime for more than 20 ticks. Every frame passes
 * through ByteToNibble and NibbleToByte, which turn each byte into two self-checking bytes between
 * STX and ETX.
 */
namespace usp
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.IO.Ports;

    public partial class TEPump : SPump
    {
        /// <summary>
        /// Frame start and end markers, added by ByteToNibble and checked by NibbleToByte; 0xFF in
        /// byte 5 of a decoded reply is also read as an error reply.
        /// </summary>
        private const byte STX = 0xFF;
        private const byte ETX = 0x00;

        /// <summary>
        /// Polling and command template: SendCmdData fills byte 0 with the identified code, byte 5
        /// with the sequence number, byte 6 with 1 and byte 7 with the sub-command.
        /// </summary>
        private readonly byte[] _negoMessage = new byte[] { 0xFF, 0, 0, 0, 0, 0, 1, 0 };
        /// <summary>
        /// Identification frame; CheckPump overwrites byte 0 with the candidate code before each
        /// send.
        /// </summary>
        private readonly byte[] _initNego = new byte[] { 0x37, 0, 0, 0, 0, 0, 1, 0 };
        /// <summary>
        /// Candidate codes tried in this order, wrapping back to 0x37 after 0x13; each value has a
        /// matching case in RecvDone.
        /// </summary>
        private readonly byte[] _TPList = new byte[] { 0x37, 0x35, 0x33, 0x10, 0x13 };

        private byte _tpCode; //通信中TPコード
        private TEData _te;
        private int _nTPListIndex = 0;   //_initNego[0] index
        private byte _bSeq;       //通信中Seqコード

        //-----------------
        public bool IsSeqStarted { get { return false; } }


        //-----------------
        public TEPump() : base()
        {
            InitializeComponent();
            PumpItem.PumpType = EN_PUMPTYPE.TE;
            this.DataContext = this;

            // Selects the current agent in the combo box once the control has loaded.
            this.Loaded += (o, e) =>
            {
                AgentCbx.SelectedItem = CurrentAgent;
            };
        }
        internal override void Init()
        {
            base.Init();
            // Starts at 9600 baud; CheckPump switches to 38400 only while 0x35 is being tried.
            ComPort = new PumpComPort(PortParam, 9600, Parity.None, StopBits.Two, 8);

            ComPort.DataReceived += ComPort.DefDataRecv;
            ComPort.ReadBufferSize = 256;
            ComPort.RecvDone = RecvDone;
            // Probing starts at once rather than waiting for the next OnTimer tick.
            if (Open())
            {
                CheckPump();
            }
        }
        internal override bool Open()
        {
            if (ComPort.Open())
            {
                PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                return true;
            }

            PumpItem.PumpStat = EN_PSTAT.NOPORT;
            PumpItem.SetPumpStatErr();
            return false;
        }
        internal override void Disconnected()
        {
            if (ComPort.IsOpen)
            {
                ComPort.Close();
            }
            // Clearing the code makes SendCmdData refuse to send until a new identification
            // succeeds.
            _tpCode = 0;
            SetPumpStatFlowAccum(EN_PSTAT.NOPORT, 0, 0);
            SetPumpType(EN_PUMPTYPE.TE, "TE", null); //フォームクローズ時対策

            PumpItem.SetPumpStatErr();
        }

        /// <summary>
        /// message for init nego
        /// </summary>
        private bool CheckPump()
        {
            if (PumpStat != EN_PSTAT.PORTOPEN || ComPort == null)
            {
                return false;
            }

            _tpCode = 0;         //通信中TPコードクリア
            // Successive calls send 0x37, 0x35, 0x33, 0x10 and 0x13, then start over, so a pump
            // that ignores one code is tried with the next code on the following probe.
            byte ttc = _initNego[0] = NextTpCode();     //通信中TPコードを設定 (初回)

            ComPort.BaudRate = (ttc == 0x35) ? 38400 : 9600;

            return ComPort.Write(ByteToNibble(_initNego, 0));
        }
        private byte NextTpCode()
        {
            byte value = _TPList[_nTPListIndex];
            _nTPListIndex += 1;

            if (_nTPListIndex >= _TPList.Length)
            {
                _nTPListIndex = 0;
            }
            return value;
        }
        private void RecvDone(byte[] buf, int len)
        {
            // Any received frame, even a malformed one, resets the idle counter that OnTimer uses
            // to detect a lost connection.
            ElapseTime = 0;

            byte[] tatarray = NibbleToByte(buf, len);
            // Eight bytes is the length of the frames this class sends; shorter replies are
            // dropped.
            if (tatarray == null || tatarray.Length < 8)
            {
                Trace.WriteLine("受信データが不正です");
                return;
            }
            byte d = tatarray[5];
            // A sequence byte of 0, or no known code yet, marks an identification reply; byte 0 is
            // stored as the code even in the default case.
            if (d == 0 || _tpCode == 0)  //（初回）
            {
                //--- 機種識別
                byte ttc = _tpCode = tatarray[0];
                switch (ttc)
                {
                    case 0x37:    //37:TE-371/372
                        _te = new TE371Data(this);
                        break;
                    case 0x35:    //35:TE-351/352
                        _te = new TE352Data(this);
                        break;
                    case 0x33:    //33:TE-331/332
                        _te = new TE332Data(this);
                        break;
                    case 0x10:    //10:TE-161
                        _te = new TE161Data(this);
                        break;
                    case 0x13:    //13:TE-131-5
                        _te = new TE131Data(this);
                        break;
                    default:    //error
                        SetPumpType(EN_PUMPTYPE.TE, "TE-???", null);
                        _te = null;
                        Trace.WriteLine("TE識別エラー: " + _tpCode.ToString("X2"));
                        break;
                }
                // Leaving PORTOPEN stops the probing branch of OnTimer.
                SetPumpStatFlowAccum(EN_PSTAT.STOP, 0, 0);
                return;
            }

            // SendCmdData never sends 0xFF as a sequence number, so this value in byte 5 marks an
            // error reply.
            if (d == STX)   //0xFF
            {
                // The error code and number are bytes 8 and 9.
                if (_te != null && tatarray.Length > 9)
                {
                    _te.OnRecvError(tatarray[8], tatarray[9]);  //Error code。Error number
                }
                return;
            }

            if (_te != null)
            {
                byte kind = _te.Recv(tatarray);
                // Only kinds 1 and 2 trigger an immediate follow-up; 0 and values of 3 or more
                // send nothing here and wait for the next timer poll.
                if (kind > 0 && kind < 3)
                {
                    // PAR=0:polling, PAR=1:STOP xx1(00)
                    // PAR=2:PRESET xx1(02) {xx2(1B)| xx2(02), xx3(01)}
                    SendCmdData(kind);
                }
            }
        }
        internal override void OnTimer()
        {
            if (PumpStat == EN_PSTAT.UNUSE)
            {
                return;
            }
            PumpItem.UpdatePumpStatStr();

            ElapseTime += 1;
            // While still probing, a new identification frame goes out every second tick.
            if (PumpStat == EN_PSTAT.PORTOPEN && ElapseTime % 2 == 0)
            {
                ElapseTime = 0;
                CheckPump();
            }
            else if (PumpStat > EN_PSTAT.PORTOPEN && ElapseTime % RequestInterval == 0)
            {
                // RecvDone sets ElapseTime to 0 on every frame, so a count above 20 means that
                // many ticks without a reply; the check runs only on ticks that are multiples of
                // RequestInterval.
                if (ElapseTime > 20)
                {
                    Disconnected();
                    ElapseTime = 0;
                    return;
                }
                SendCmdData();
            }
        }
        internal bool SendCmdData(byte sub = 0)
        {
            if (_tpCode == 0)
            {
                return false;
            }
            _negoMessage[0] = _tpCode;
            _negoMessage[6] = 0x01;
            // Pre-increments the sequence number and wraps 0xFE to 0x01 (0xFD, 0xFE, 0x01), so 0
            // and 0xFF, which RecvDone reads as identification and error markers, are never sent.
            _negoMessage[5] = (++_bSeq <= 0xfe) ? _bSeq : (_bSeq = 0x01);
            _negoMessage[7] = sub;

            return ComPort.Write(ByteToNibble(_negoMessage, 0));
        }
        internal override List<DispItem> GetDispItem()
        {
            // Returns null until a model has been identified and its handler holds received data.
            if (_te == null || _te.RcvBuf == null) { return null; }
            return _te.GetDispItem();
        }
        internal override string GetRecvMessage()
        {
            return _te?.GetRecvMessage();
        }

        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            this.ContextMenu = MakePumpContextMenu();
        }

        //--- codec ---
        //-----------------------------------

        //--- 2ニブル到着チェック
        private byte IsNibble(byte hi, byte lo)
        {
            // Rebuilds one byte from a pair made by ByteToNibble: hi must carry its inverted high
            // nibble above the plain one, and lo likewise for the low nibble. For example, 0xC3
            // and 0x87 give 0x37. A mismatch is only logged, and the assembled value is returned
            // anyway.
            byte hn = (byte)(~hi & 0xf0);
            byte hi2 = (byte)(hi << 4 & 0xf0);
            byte ln = (byte)(~lo >> 4 & 0xf);
            byte lo2 = (byte)(lo & 0xf);

            if (hn != hi2 || ln != lo2)
            {
                CaltetiaCtrls.CaltetiaEnv.Log("ニブルデータが不正です");
            }

            return (byte)(hi2 | lo2);
        }
        /// <summary>
        /// ★check IsNibble
        /// </summary>
        /// <param name="len">nib.Length</param>
        public byte[] NibbleToByte(byte[] nib, int len = 0)
        {
            if (len == 0) { len = nib.Length; }
            if (len < 4)
            {
                //error
                CaltetiaCtrls.CaltetiaEnv.Log("通信のデータ長が不正(4バイト以下)です");
                return null;
            }
            if (nib[0] != STX || nib[len - 1] != ETX)
            {
                //error
                CaltetiaCtrls.CaltetiaEnv.Log("通信のSTX, ETXが不正です");
                return null;
            }
            // A frame of STX, n byte pairs and ETX has 2n+2 bytes, so an 18-byte frame yields 8
            // data bytes; with an odd length, the byte just before ETX is ignored.
            int dlen = (len - 2) / 2;
            byte[] data = new byte[dlen];

            for (int i = 0; i < dlen; i++)
            {
                data[i] = IsNibble(nib[i * 2 + 1], nib[i * 2 + 2]);
            }
            return data;
        }
        /// <summary>
        /// datalen=length
        /// </summary>
        /// <param name="len">data.Length</param>
        public byte[] ByteToNibble(byte[] data, int len = 0)
        {
            if (len == 0) { len = data.Length; }
            if (len < 1)
            {
                CaltetiaCtrls.CaltetiaEnv.Log("データの指定が不正です");
                return null;
            }
            int nlen = len * 2 + 2;
            byte[] nib = new byte[nlen];

            nib[0] = STX;
            nib[nlen - 1] = ETX;

            for (int i = 0; i < len; i++)
            {
                byte d = data[i];
                // Example: 0x37 encodes as 0xC3 then 0x87. Each encoded byte holds a nibble and
                // its inverse, so it can never be 0xFF or 0x00 and cannot be mistaken for STX or
                // ETX.
                nib[i * 2 + 1] = (byte)((~d & 0xf0) | (d >> 4 & 0xf));
                nib[i * 2 + 2] = (byte)((~(d << 4) & 0xf0) | (d & 0xf));
            }

            return nib;
        }
    }
}
