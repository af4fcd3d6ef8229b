/*
 * Runs a syringe pump over a serial link from a WPF control. Init sets up the port with '<' and
 * '>' framing and sends an identification request. RecvDone parses each framed reply according to
 * _writeCmd, the kind of the last command sent: it picks the model, reads the software version,
 * decodes monitor values or finishes a control command. OnTimer resends identification, polls the
 * monitor every RequestInterval ticks, treats long silence as a disconnect and steps sequence
 * dosing. Monitor and control exchanges coordinate through _bWaitRes, IsPauseTime and _waitEvent,
 * which RecvDone signals when a reply arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using CaltetiaCtrls;

namespace usp
{
    /// <summary>
    /// CSPump.xaml の相互作用ロジック
    /// </summary>
    public partial class CSPump : SPump
    {
        /// <summary>
        /// Identification request sent by CheckPump; every command string here is framed by '&lt;'
        /// and '&gt;', matching the port's start and end characters.
        /// </summary>
        const string INIT_MSG = "<IDRE>";
        /// <summary>
        /// An identification reply with this prefix and 22 characters selects the 110 model, and
        /// this prefix starts that model's command base.
        /// </summary>
        const string PFX_CSP110 = "<0001";
        /// <summary>
        /// An identification reply with this prefix and 22 characters selects the 120 model;
        /// RecvDone checks it before the 110 prefix.
        /// </summary>
        const string PFX_CSP120 = "<0003";

        //--------ポンプコマンド--------
        string PumpCmdBase;         // 送信用共通部
        /// <summary>
        /// Built in RecvDone only after a successful identification, so it is null until then;
        /// OnTimer polls only once PumpStat has reached STOP, which is set in the same step.
        /// </summary>
        string PumpCmdMoni;         // モニターコマンド
        /// <summary>
        /// Set from the SOFT reply, or to "unknown" for an unrecognised layout or "Error" when
        /// parsing throws; GetDispItem shows it.
        /// </summary>
        string PumpSoftVer;         // ソフトウェアバージョン

        /// <summary>
        /// Holds the last monitor reply longer than 15 characters; GetDispItem and the context menu
        /// index into it at fixed positions, and Disconnected clears it.
        /// </summary>
        string ReplyMsg;            // 返答メッセージバッファ

        internal int CmdMode;

        /// <summary>
        /// Kind of the command whose reply is expected next; RecvDone branches on it, and the
        /// timer, the UI and Task.Run workers all write it, hence volatile.
        /// </summary>
        private volatile EN_COM_CMD _writeCmd;

        /// <summary>
        /// COM_NONE means no reply is being parsed; COM_IDRE and COM_SOFT cover the connection
        /// handshake, COM_MONI polling and COM_CMD control commands.
        /// </summary>
        protected enum EN_COM_CMD
        {
            COM_NONE = 0,
            COM_IDRE,   // 識別コード確認
            COM_SOFT,   // ソフトウェアバージョン読出
            COM_MONI,   // 監視値読出し
            COM_CMD     // ポンプ制御
        }
        /// <summary>
        /// Used both as the millisecond wait on _waitEvent and as the display-time argument to
        /// SetInfoMessage.
        /// </summary>
        const int EVT_TIMEOUT = 2000;   // タイムアウト

        /// <summary>
        /// Starts with a count of one, so a single Signal from RecvDone sets it; each waiter calls
        /// Reset afterwards to restore the count for the next exchange.
        /// </summary>
        private CountdownEvent _waitEvent = new CountdownEvent(1);

        /// <summary>
        /// True from just before a send until the worker has finished waiting; PumpMonitor skips
        /// its poll while set and PumpControl spins until it clears.
        /// </summary>
        private volatile bool _bWaitRes;    // 応答待ち中 待機フラグ
        /// <summary>
        /// 0 for a reply ending "OK&gt;", 1 for "NG&gt;", 2 for any other reply or a timeout;
        /// PumpControl reports success only for 0.
        /// </summary>
        private volatile int  _cmdResult;   // コマンド実行結果

        /// <summary>
        /// Set when a sequence naming an agent is selected, so later weight edits can recompute its
        /// step flows; null when the sequence names none.
        /// </summary>
        private AgentSequence _selectedSequence;

        //--- シーケンス連続投与プロパティ -------
        private int _seqRestTime = 0;   // 残り時間 sec
        /// <summary>
        /// Counts OnTimer ticks while a sequence runs; SeqRestTime drops by one on every second
        /// tick.
        /// </summary>
        private int _seqElapseTime = 0; // シーケンス経過時間
        private bool _isSeqStarted = false;

        /// <summary>
        /// Index of the running step in ASeqItemLv.Items, or -1 when no sequence is active.
        /// </summary>
        public int SeqStep = -1;

        /// <summary>
        /// ポンプ機種
        /// </summary>
        private EN_PUMPTYPE PumpType
        {
            // Reads the model kept in PumpItem; the constructor sets plain CSP, and RecvDone
            // narrows it to one of the three models after identification.
            get { return PumpItem.PumpType; }
        }

        /// <summary>
        /// シーケンス投与残り時間
        /// </summary>
        public int SeqRestTime { 
            get { return _seqRestTime; }
            set { 
                // The setter raises change notification on every assignment, so each decrement
                // from OnTimer refreshes the bound countdown.
                _seqRestTime = value;
                NotifyPropertyChanged("SeqRestTime");
            }
        }
        /// <summary>
        /// シーケンス投与開始フラグ
        /// </summary>
        public bool IsSeqStarted
        {
            get
            {
                return _isSeqStarted;
            }
            set
            {
                _isSeqStarted = value;
                NotifyPropertyChanged("IsSeqStarted");
            }
        }

        /// <summary>
        /// Compared with each decoded monitor flow; a change clears IsInputData.
        /// </summary>
        double _preFlow = 0.0;  // 流量モニター比較用
        /// <summary>
        /// A space never equals a decoded status digit, so the first monitor reply always refreshes
        /// the start/stop button.
        /// </summary>
        char _preStat = ' ';    // ステータスモニター比較用

        /// <summary>
        /// True for 600 ms after a monitor request is sent; PumpMonitor skips new polls and
        /// PumpControl spins while it is set.
        /// </summary>
        volatile bool IsPauseTime;  // ポンプモニタータイミング調整用

        /// <summary>
        /// CSPコンストラクタ
        /// </summary>
        public CSPump()
        {
            InitializeComponent();

            // Plain CSP marks a pump that has not been identified yet; DoPumpFlow, PumpControl and
            // GetDispItem act only on the specific models.
            PumpItem.PumpType = EN_PUMPTYPE.CSP;

            // データバインド の設定
            this.DataContext = this;

            // シーケンスリストボックスのバインド
            ASeqLbx.ItemsSource = SPump.AgentSeqList;

            // ロード時に薬剤リストボックスの設定
            this.Loaded += (o, e) =>
            {
                // The selection is applied on Loaded so the combo box already holds its items when
                // CurrentAgent is assigned.
                AgentCbx.SelectedItem = CurrentAgent;
            };
        }

        /// <summary>
        /// CSPの初期設定
        /// </summary>
        internal override void Init()
        {
            // Base setup runs first, before the port is built from PortParam.
            base.Init();

            // 9600 baud, even parity, 8 data bits and one stop bit.
            ComPort = new PumpComPort(PortParam, 9600, Parity.Even, StopBits.One, 8);
            ComPort.DataReceived += ComPort.DefDataRecv;    // 基本ドライバのイベント登録
            ComPort.ReadBufferSize = 128;   // 受信バッファサイズ
            // 0x3c and 0x3e are '<' and '>', the characters that open and close every command and
            // reply here.
            ComPort.StxChr = 0x3c; ComPort.EtxChr = 0x3e;
            // RecvDone is handed each complete framed reply as a byte buffer and length.
            ComPort.RecvDone = RecvDone; // 受信完了デリゲート

            // 通信ポート初期化
            if (Open())
            {
                // The identification request goes out only when the port opened; otherwise Open
                // has already set NOPORT.
                CheckPump(); // ポンプ存在チェック
            }
        }

        /// <summary>
        /// 通信ポートを開く
        /// </summary>
        /// <returns>FALSE-ポートはオープン不能</returns>
        internal override bool Open()
        {
            if (ComPort.Open())
            {
                // Clears any pending command so that the first reply is not parsed as an answer to
                // a stale request.
                _writeCmd = EN_COM_CMD.COM_NONE;
                PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                return true;
            }
            else
            {
                PumpItem.PumpStat = EN_PSTAT.NOPORT;
                PumpItem.SetPumpStatErr();
                return false;
            }
        }

        /// <summary>
        /// 定周期タイマー
        /// </summary>
        internal override void OnTimer()
        {
            // An unregistered pump gets no status update, polling or sequence stepping.
            if (PumpStat == EN_PSTAT.NOENTRY)
                return;

            PumpItem.UpdatePumpStatStr();

            // Counts ticks since the last reply; RecvDone resets it to 0 on any reply.
            ElapseTime++;   // 通信経過時間

            // ポートオープン後に応答が無ければ確認パケットを再送する
            if (PumpStat == EN_PSTAT.PORTOPEN && ElapseTime > 10)
            {
                // While still in PORTOPEN, identification is resent after 11 silent ticks and the
                // count restarts.
                ElapseTime = 0;
                CheckPump();
            }

            // P-STAT条件 >= P-STAT.STOP
            if (PumpStat >= EN_PSTAT.STOP
                && ElapseTime % RequestInterval == 0) // モニターインターバル
            {
                // 応答が無い状態が続いたら接続が解除されたと判断
                if (ElapseTime > 20)
                {
                    // This test runs only on ticks where ElapseTime is a multiple of
                    // RequestInterval, so the disconnect is declared on the first such tick after
                    // 20 silent ticks.
                    Disconnected();
                    ElapseTime = 0;
                }
                else
                {
                    // No poll is sent while a control command is pending, so its reply is not
                    // taken for a monitor reply.
                    if (_writeCmd != EN_COM_CMD.COM_CMD)
                            PumpMonitor(PumpCmdMoni);
                }
            }
            // シーケンス制御中ならカウンタを進める
            if (IsSeqStarted)
            {
                // ReqTime therefore counts in pairs of ticks: with ReqTime 3 the counter reaches
                // 2, 1 and then 0 on ticks 2, 4 and 6, and the next step starts on tick 6.
                if ( ( ++_seqElapseTime % 2 ) == 0 ) {
                    // Testing for less than 1 also catches a step whose time was already 0 or
                    // below.
                    if ( --SeqRestTime < 1 )
                    {
                        SetSeqStep( ++SeqStep );
                    }
                }
            }
        }   // OnTimer

        /// <summary>
        /// ポンプ存在の確認 識別コードリクエスト
        /// </summary>
        /// <returns>FALSE-エラー</returns>
        private bool CheckPump()
        {
            // Before Init builds the port there is nothing to write to.
            if (ComPort == null)
                return false;

            if (ComPort.Write(INIT_MSG))
            {
                // Set only after a successful write, so RecvDone treats the next reply as
                // identification.
                _writeCmd = EN_COM_CMD.COM_IDRE;
                return true;
            }
            return false;
        }

        /// <summary>
        /// ポンプ切断処理
        /// </summary>
        internal override void Disconnected()
        {
            // With ReplyMsg null, GetDispItem returns null and the context menu sees no syringe or
            // lock state.
            ReplyMsg = null;

            if (ComPort.IsOpen)
                ComPort.Close();

            SetPumpStatFlowAccum(EN_PSTAT.NOPORT, 0, 0);
            // Returns the pump to the unidentified CSP type so that the model-specific commands
            // stop working.
            SetPumpType(EN_PUMPTYPE.CSP, "CSP", null);
            PumpItem.SetPumpStatErr();

            IsInputData = false;
            // The command base is rebuilt only when an identification reply is parsed again.
            PumpItem.PumpID = PumpCmdBase = null;

        }

        /// <summary>
        /// 最終受信メッセージを返す
        /// </summary>
        internal override string GetRecvMessage()
        {
            return ReplyMsg;
        }

        /// <summary>
        /// SPumpの受信完了に基づく処理
        /// </summary>
        private void RecvDone(byte[] buf, int len)
        {
            // Any reply counts as activity, including ones that are ignored below.
            ElapseTime = 0;         // 経過時間リセット

            // Only the len bytes received are decoded, as ASCII.
            string recvstr = Encoding.ASCII.GetString(buf, 0, len);

            // 識別コード確認処理
            if (_writeCmd == EN_COM_CMD.COM_IDRE)
            {
                // CSP-120 識別応答 22バイト
                if (recvstr.StartsWith(PFX_CSP120) && recvstr.Length == 22)
                {
                    // The 8 characters after the 5-character prefix are the pump ID.
                    SetPumpType(EN_PUMPTYPE.CSP120, "CSP-120", recvstr.Substring(5, 8));

                    // For example, the monitor request then becomes the prefix, the ID and
                    // "MONI>".
                    PumpCmdBase = PFX_CSP120 + PumpItem.PumpID;
                }
                // CSP-110 識別応答 22バイト
                else if (recvstr.StartsWith(PFX_CSP110) && recvstr.Length == 22)
                {
                    SetPumpType(EN_PUMPTYPE.CSP110, "CSP-110", recvstr.Substring(5, 8));

                    PumpCmdBase = PFX_CSP110 + PumpItem.PumpID;
                }
                else if (recvstr.StartsWith("<") && recvstr.Length == 11)
                {
                    // The 100 model answers with 11 characters; its 4-character ID follows '<',
                    // and its commands use "<ID:" as their base.
                    SetPumpType(EN_PUMPTYPE.CSP100, "CSP-100", recvstr.Substring(1, 4));

                    PumpCmdBase = "<" + PumpItem.PumpID + ":";
                }
                else
                {
                    // An unrecognised reply leaves _writeCmd at COM_IDRE, so a later reply is
                    // still parsed as identification and OnTimer keeps resending while in
                    // PORTOPEN.
                    return;
                }

                // コマンド初期設定
                PumpCmdMoni = PumpCmdBase + "MONI>";

                // ソフトバージョン取得
                ComPort.Write(PumpCmdBase + "SOFT>");
                // The software-version reply is expected next; the first monitor poll later
                // switches _writeCmd to COM_MONI.
                _writeCmd = EN_COM_CMD.COM_SOFT;    // ソフトバージョン確認待ち

                // STOP ends the PORTOPEN resend branch in OnTimer and turns on monitor polling.
                PumpItem.PumpStat = EN_PSTAT.STOP;
            }
            // ソフトウェアバージョンの読み取り 機種ごとに位置が異なる
            else if (_writeCmd == EN_COM_CMD.COM_SOFT)
            {
                // Replies shorter than the expected layout throw on Substring or indexing; the
                // catch turns that into an "Error" version and a message.
                try
                {
                    if (recvstr.StartsWith(PFX_CSP120))  // 120
                    {
                        // In the 120 reply the version is the 8 characters after the prefix and
                        // the 8-character ID.
                        PumpSoftVer = recvstr.Substring(13, 8);
                    }
                    else if (recvstr.StartsWith(PFX_CSP110))  // 110
                    {
                        // The 110 reply carries a 4-character version at index 21.
                        PumpSoftVer = recvstr.Substring(21, 4);
                    }
                    else if (recvstr[0] == '<' && recvstr[5] == ':')  // 100
                    {
                        // A 100 reply is recognised by '<' at 0 and ':' at 5, after its
                        // 4-character ID.
                        PumpSoftVer = recvstr.Substring(6, 4);
                    }
                    else
                    {
                        PumpSoftVer = "unknown";
                    }
                }
                catch (Exception ex)
                {
                    SetInfoMessage("ソフトウェアバージョン取得エラー: " + ex.Message, 0);
                    PumpSoftVer = "Error";
                }
            }
            // コマンドの実行結果
            else if (_writeCmd == EN_COM_CMD.COM_CMD)
            {
                string msg = null;
                // The outcome comes only from how the reply ends.
                if (recvstr.EndsWith("OK>"))
                {
                    _cmdResult = 0;
                    msg = "コマンドは正常終了しました";
                }
                else if (recvstr.EndsWith("NG>"))
                {
                    _cmdResult = 1;
                    msg = "コマンドは正常に終了しませんでした";
                }
                else
                {
                    _cmdResult = 2;
                    msg = "Recv";
                }
                // Clearing the command here lets OnTimer resume monitor polling.
                _writeCmd = EN_COM_CMD.COM_NONE;    // ここで操作はおしまい

                // Signal is skipped when the event is already set, because signalling a
                // CountdownEvent whose count is zero throws.
                if (!_waitEvent.IsSet)
                {
                    _bWaitRes = false;  // Write応答待ち解除
                    _waitEvent.Signal();
                }

                SetInfoMessage(msg + ": " + recvstr, EVT_TIMEOUT);
 
            }
            // モニターコマンドの実行結果
            else if (_writeCmd == EN_COM_CMD.COM_MONI)
            {
                // Replies of 15 characters or fewer are ignored, so no status is set and the
                // waiting worker times out.
                if (recvstr.Length > 15)
                {
                    ReplyMsg = recvstr; // クリップボードへのコピー用に保存しておく

                    // Stays '0', which maps to STOP, when no model branch matches the reply
                    // length.
                    char stat = '0';     // Stat Code (1) Decimal 0-3
                    double flow = 0, accum = 0;

                    // 120 --- 流量7（+２）桁 積算量6（+２）桁
                    if (PumpType == EN_PUMPTYPE.CSP120 && recvstr.Length > 36)
                    { 
                        // The 120 reply holds flow and accumulated volume as 8-character fields at
                        // 20 and 28; the 0.0001 factor mirrors the ×10000 DoPumpFlow applies for
                        // this model.
                        flow = Cal.Str2Dbl(0.0001, recvstr, 20, 8);
                        accum = Cal.Str2Dbl(0.0001, recvstr, 28, 8);
                        stat = recvstr[13];
                    }
                    // 110 --- 流量８（+１）桁 積算量 ４（＋１）桁
                    else if (PumpType == EN_PUMPTYPE.CSP110 && recvstr.Length > 29)
                    { 
                        // The 110 fields are 5 and 4 characters at 20 and 25, scaled by 0.1 to
                        // mirror the ×10 used when setting flow.
                        flow = Cal.Str2Dbl(0.1, recvstr, 20, 5);
                        accum = Cal.Str2Dbl(0.1, recvstr, 25, 4);
                        stat = recvstr[13];
                    }
                    // 100 --- 流量 5桁 積算量 ４桁
                    else if (PumpType == EN_PUMPTYPE.CSP100 && recvstr.Length > 15)
                    {
                        // The 100 reply opens with the 5-character "<ID:" head, so its flow starts
                        // at 6 and its status digit sits at 15.
                        flow = Cal.Str2Dbl(0.1, recvstr, 6, 5);
                        accum = Cal.Str2Dbl(0.1, recvstr, 11, 4);
                        stat = recvstr[15];
                    }

                    EN_PSTAT pstat;
                    // '1' is injecting, '2' or '3' is fast forward (with or without injection),
                    // and anything else counts as stopped.
                    switch (stat)
                    {
                        case '1':
                            pstat = EN_PSTAT.INJECT;
                            break;
                        case '2':
                        case '3':
                            pstat = EN_PSTAT.FASTFWD;
                            break;
                        default:
                            pstat = EN_PSTAT.STOP;
                            break;
                    }

                    SetPumpStatFlowAccum(pstat, flow, accum);

                    // Releases a waiting PumpMonitor or PumpControl worker before _waitEvent.Wait
                    // times out.
                    if (!_waitEvent.IsSet)
                    {
                        _bWaitRes = false;  // Write応答待ち解除
                        _waitEvent.Signal();
                    }

                    // 流量が変更されたら入力状態を解除
                    if (_preFlow != flow)
                    {
                        // A new flow from the pump ends manual entry mode.
                        IsInputData = false;
                        _preFlow = flow;  // 比較用保存
                    }

                    // 注入開始状態が変わったら停止ボタンの表示制御
                    if (_preStat != stat)
                    {
                        // A status change also ends entry mode and triggers the button refresh
                        // below.
                        IsInputData = false;
                        _preStat = stat;  // 比較用保存

                        // モニターリストの表示更新
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // StatButton belongs to the UI thread, so this runs through
                            // Dispatcher.BeginInvoke, which does not hold this thread while
                            // PumpControl waits on the UI thread for its reply. The comparisons
                            // depend on the declared order of EN_PSTAT values.
                            StatButton.IsEnabled = PumpStat >= EN_PSTAT.STOP;
                            StatButton.Content = PumpStat == EN_PSTAT.STOP ? "注入開始"
                                                    : PumpStat >= EN_PSTAT.INJECT ? "注入停止" : "---";
                        }));
                    }
                }   // if
            }   // moni
        }

        //************************* ポンプ操作系 *************************************

        /// <summary>
        /// 注入開始/停止ボタンの有効化状態でボタンの意味を切り替える
        /// </summary>
        private void StatButton_Click(object sender, RoutedEventArgs e)
        {
            // Injection or fast forward stops the pump and STOP starts it; in any lower state a
            // click does nothing.
            if (PumpStat >= EN_PSTAT.INJECT)
            {
                DoPumpStop();
            }
            else if (PumpStat == EN_PSTAT.STOP)
            {
                DoPumpStart();
            }
        }

        // CSP 流量設定
        /// <summary>
        /// 流量の設定 小数点以下桁数が機種により異なる
        /// </summary>
        private void FlowTbx_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            double ivf;
            // Only Return with a number from 0 up to, but not including, 1000 sends a flow.
            if (e.Key == Key.Return && double.TryParse(FlowTbx.Text, out ivf) && ivf >= 0 && ivf < 1000)
            {
                // On failure the message shows the last _cmdResult code: 1 for NG, 2 for an
                // unexpected reply or a timeout.
                string msg = DoPumpFlow(ivf) ? string.Format("流量を{0}に変更しました", ivf) : string.Format("流量の変更ができませんでした {0}", _cmdResult);

                SetInfoMessage(msg, EVT_TIMEOUT);
                // The key is marked handled only for a valid entry, so every other key still
                // reaches the text box.
                e.Handled = true;
            }
        }

        //----- シーケンス投与ボタン ------
        /// <summary>
        /// シーケンス投与の開始
        /// </summary>
        private void SeqStartBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing starts without the steps of a selected sequence.
            if ( ASeqItemLv.Items.Count == 0 )
            {
                MessageBox.Show("シーケンスを選んでください" );
                return;
            }
            //  投与量から流量値を算出して用量テーブル の流量値バインドを更新する

            string UntName = CurrentAgent.AgentUnitName;

            // 投与量単位から流量換算係数を算出
            double flrate = (UntName == "μg/kg/min" ? 0.06
                                : UntName == "mg/kg/min" ? 60.0
                                    : 1.0) * Patient.Weight * CurrentAgent.AgentVolume / CurrentAgent.AgentDose;


            // flrate turns a dose into a flow: for μg/kg/min with weight 50 and AgentVolume equal
            // to AgentDose it is 0.06 × 50 = 3, so a dose of 5 gives flow 15; mg/kg/min uses 60
            // and any other unit uses 1.
            foreach (SeqAgentDose d in ASeqItemLv.Items )
            {
                d.Flow = flrate * d.Dose;

                // Flow is recomputed in place on each step object, so the list view needs an
                // explicit notification.
                d.NotifyPropertyChanged("Flow");
            } 

 
            //  未選択なら先頭は選択状態にする
            if (ASeqItemLv.SelectedIndex < 0) ASeqItemLv.SelectedIndex = 0;

            // The sequence starts from the selected row, so dosing can begin partway through.
            SeqStep = ASeqItemLv.SelectedIndex;
            var ent = ASeqItemLv.SelectedItem as SeqAgentDose;
            SeqRestTime = ent.ReqTime;

            // The displayed set flow follows the step and IsInputData marks it as entered.
            PumpItem.CFlow = ent.Flow;
            PumpItem.NotifyPropertyChanged("CFlow");
            IsInputData = true;

            // ポンプの設定と開始                                    
            DoPumpFlow(ent.Flow);  // 流量を設定

            // A zero-flow step only sets the flow; the pump is started only for a positive flow
            // when it is not already injecting.
            if (PumpStat != EN_PSTAT.INJECT && ent.Flow > 0)
            {
                DoPumpStart();  // 投与開始
            }

            // Starting the countdown after the pump commands keeps OnTimer from stepping while
            // they block; the counter restarts so the first decrement comes two ticks later.
            this.IsSeqStarted = true;
            _seqElapseTime = 0;

        }

        /// <summary>
        /// シーケンス投与実行
        /// ステップを設定 残り時間ゼロのステップまたは最終ステップ超過で終了
        /// </summary>
        /// <param name="step">ステップ番号</param>
        private void SetSeqStep( int step)
        {
            // A step past the last row ends the sequence and stops the pump.
            if ( step < ASeqItemLv.Items.Count )
            {
                ASeqItemLv.SelectedIndex = step;
                SeqAgentDose ent = ASeqItemLv.Items[step] as SeqAgentDose;

                // A zero flow sends the int overload with 1, the smallest raw value:
                // "FLOW00000001" (0.0001) on the 120 and "FLOW0001" (0.1) on the 110.
                if (ent.Flow == 0)
                {
                    DoPumpFlow(1);
                }
                else
                {
                    DoPumpFlow(ent.Flow);  // 流量を設定
                }
 
                // CFlow shows the step's own flow, so 0 is displayed even when the minimum flow
                // was sent.
                PumpItem.CFlow = ent.Flow;
                PumpItem.NotifyPropertyChanged("CFlow");
                IsInputData = true;

                if (PumpStat != EN_PSTAT.INJECT && ent.Flow > 0)
                {
                    DoPumpStart();  // 投与開始
                }

                // A step with ReqTime 0 ends sequence control at once and leaves the pump running
                // at that step's flow.
                if ( (SeqRestTime = ent.ReqTime) == 0 )
                {
                    IsSeqStarted = false;
                    _seqElapseTime = 0;
                    ASeqItemLv.SelectedIndex = -1;
                }

            }
            else
            {
                // Past the last step every sequence field returns to its idle value.
                DoPumpStop();
                SeqStep = -1;
                IsSeqStarted = false;
                SeqRestTime = 0;
                _seqElapseTime = 0;
                ASeqItemLv.SelectedIndex = -1;
            }
        }

        private void NextSeqBtn_Click(object sender, RoutedEventArgs e)
        {
            // Skips the rest of the current step, and running past the last step stops the pump.
            SetSeqStep( ++SeqStep );
        }

        private void SeqStopBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sequence control ends whichever way the question is answered; the pump keeps running
            // unless Yes is chosen.
            IsSeqStarted = false;   // シーケンス制御終了

            if ( MessageBox.Show( "ポンプも停止しますか","停止確認", 
                                        MessageBoxButton.YesNo, MessageBoxImage.Question ) == MessageBoxResult.Yes )
            {
                DoPumpStop();
            }
        }

        /// <summary>
        /// シーケンスリストボックスの選択状態の変化
        /// </summary>
        private void ASeqLbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //  シーケンスリストボックスの値を見る
            var o = (sender as ListBox).SelectedItem;

            //  シーケンス選択
            if (o is AgentSequence seq)
            {
                // The step list always follows the selected sequence, whether or not it names an
                // agent.
                ASeqItemLv.ItemsSource = seq.SeqDose;

                // A sequence without an agent name clears the countdown and _selectedSequence, so
                // weight edits no longer recompute flows.
                if (seq.AgentName != null)
                {
                    // シーケンスの薬剤指定に従って薬剤項目を設定する
                    // 薬品リストから名前検索し一致したインスタンスを取得する
                    if (seq.AgentName != CurrentAgent.AgentName)
                    {
                        // Names must match exactly; when none matches, the current agent is kept.
                        var moto = AgentList.Find(x => x.AgentName.Equals(seq.AgentName));
                        if (moto != null)
                        {
                            SetNewAgent(moto);
                        }
                    }

                    //  単位指定があれば設定する
                    if (!string.IsNullOrEmpty(seq.AgentUnitName))
                    {
                        // A unit given by the sequence overrides the agent's unit, which changes
                        // the conversion used in SeqStartBtn_Click.
                        CurrentAgent.AgentUnitName = seq.AgentUnitName;
                        NotifyPropertyChanged("CurrentAgent");
                    }

                    // 体重から流量を設定する
                    _selectedSequence = seq;

                    // _selectedSequence is already set, so typing a weight later recomputes the
                    // flows through WeightTbx_TextChanged.
                    if (Patient.Weight < 1.0)
                    {
                        MessageBox.Show("シーケンス投与を行うためには体重が必要です\r\n体重を入力してください", "体重入力エラー", MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }
        
                    seq.CalcSeqFlow(CurrentAgent, Patient.Weight);
                }
                else
                {
                    SeqRestTime = 0;
                    _selectedSequence = null;
                }
                
            }//if
        }

        //  シーケンス制御中以外でリストが選択された場合
        private void ListViewItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Outside sequence control a single click only previews the step's time and flow;
            // nothing is sent to the pump.
            if (!IsSeqStarted)
            {
                var foe = (sender as ListViewItem).DataContext as SeqAgentDose;

                SeqRestTime = foe.ReqTime;
                PumpItem.CFlow = foe.Flow;
                PumpItem.NotifyPropertyChanged("CFlow");
                IsInputData = true;
            }
        }

        //  シーケンス制御中にステップが指定された場合
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
          if ( IsSeqStarted)
          {
            // SeqStep is assigned the clicked index first so that later ticks continue from that
            // step.
            SetSeqStep ( SeqStep = ASeqItemLv.SelectedIndex );
          }
        }

        // 体重変更
        protected override void WeightTbx_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The base handler runs first, before the sequence flows are recomputed.
            base.WeightTbx_TextChanged(sender, e);

            double w;
            // Text that does not parse leaves the step flows unchanged.
            if (double.TryParse((sender as TextBox).Text, out w))
            {
                _selectedSequence?.CalcSeqFlow(CurrentAgent, w);    // シーケンス選択中なら流量を再計算
            }
        }

        // ポンプのモニターコマンドを実行
        protected void PumpMonitor(string req)
        {
            // 非同期実行

            if (_bWaitRes || IsPauseTime)    // 同期中なら抜ける
            {
                // A poll is skipped, not queued, while an exchange or the post-send pause is in
                // progress; OnTimer tries again at the next interval.
                return;
            }

            // The flag is raised on the calling thread before the worker starts, so a second tick
            // cannot start another poll.
            _bWaitRes = true;       // 応答待ちフラグを立てる

            _ = Task.Run (() =>
            {
                ComPort.Write(req); // コマンド発信

                _writeCmd = EN_COM_CMD.COM_MONI;
                    
                // WaitTime is not awaited: it raises IsPauseTime at once and clears it 600 ms
                // later on its own, while this worker goes on to wait for the reply.
                WaitTime(600);
                    
                // A timeout is only traced; the monitor values simply keep their previous state.
                if (_waitEvent.Wait( EVT_TIMEOUT ) == false)
                {
                    System.Diagnostics.Trace.WriteLine( "Time Out PumpControl - Cmd: " + req );
                }

                // Restores the count of one so the next exchange can wait again.
                _waitEvent.Reset();
                _bWaitRes = false;      // ポートを解放
            });

            // モニター送信後の一時停止
            async void WaitTime(int n = 600)
            {
                // While this pause lasts, PumpControl spins before sending, which puts a gap
                // between a poll and a control command.
                IsPauseTime = true;
                await Task.Delay(n);
                IsPauseTime = false;
            }
        }

        /// <summary>
        /// ポンプ制御コマンド送信と実行
        /// </summary>
        /// <param name="cmd">計略呼出し名表記　STOP: ポンプ注入停止　STAT: ポンプ注入開始　FFON: 早送り　FFOF: 早送り停止　CLER: 積算クリア　ALOF: アラームオフ　SCLC: スクリュークランプ解除　PFSCx-プレフィルドシリンジ使用機器 KEYLx-ロック機能 OYASx-おやすみモード STANx-スタンバイモード</param>
        /// <returns>成否</returns>
        public bool PumpControl(string cmd)
        {
            // 返答はイベント受信で判断する
            string pmpcmd = PumpCmdBase + cmd + ">";

            // CSP-100 は制御コマンド非対応
            if (PumpType == EN_PUMPTYPE.CSP100)
                return false;

            // 送信と応答待ちは別スレッドで行い、その終了を待つ
            Task.Run(() =>
            {
            // 応答待ち終了まで同期
            do { } while (_bWaitRes);

                // 送受信待ち終了抜けるまで同期
                do { } while (IsPauseTime);
 
                // PumpControl blocks its caller until the worker ends: the worker spins until no
                // reply is awaited and the pause has passed, sends the prefixed command with a
                // closing '>' and waits up to EVT_TIMEOUT; the 100 model returns false without
                // sending.
                _bWaitRes = true;

                // コマンド送信中
                _writeCmd = EN_COM_CMD.COM_CMD;

                // _writeCmd is already COM_CMD, so RecvDone parses the reply as a command result
                // and signals _waitEvent.
                ComPort.Write(pmpcmd);  // コマンド発信

                if (_waitEvent.Wait(EVT_TIMEOUT) == false)
                {
                    System.Diagnostics.Trace.WriteLine( "Time Out PumpControl - Cmd: " + pmpcmd );
                    // A timeout counts as result 2, so the method returns false.
                    _cmdResult = 2;
                }
            _waitEvent.Reset();
            _bWaitRes = false;      // ポートを解放 この手順が無いとポートが塞がったまま帰ってこない
            }).Wait();

            // このコマンドの実行結果
            return _cmdResult == 0;
        }

        #region simple pump control


        /// <summary>
        /// 注入開始
        /// STAT: ポンプ注入開始 
        /// </summary>
        private bool DoPumpStart()
        {
            // Like every wrapper below, this returns true only when the pump answers with a reply
            // ending in "OK>".
            return PumpControl("STAT");
        }

        /// <summary>
        /// 注入停止
        /// STOP: ポンプ注入停止 
        /// </summary>
        private bool DoPumpStop()
        {
            return PumpControl("STOP");
        }

        /// <summary>
        /// 早送り
        /// FFON: 早送り
        /// </summary>
        private bool DoPumpStartFastFwd()
        {
            return PumpControl("FFON");
        }

        /// <summary>
        /// 早送り停止
        /// FFOF: 早送り停止
        /// </summary>
        private bool DoPumpStopFastFwd()
        {
            return PumpControl("FFOF");
        }

        /// <summary>
        /// 積算クリア
        /// CLER: 積算クリア
        /// </summary>
        private bool DoPumpClear()
        {
            return PumpControl("CLER");
        }


        /// <summary>
        /// アラームオフ
        /// ALOF: アラームオフ
        /// </summary>
        private bool DoPumpAlarmOff()
        {
            return PumpControl("ALOF");
        }

        /// <summary>
        /// スクリュークランプ解除
        /// SCLC: スクリュークランプ解除
        /// </summary>
        private bool DoPumpLockCancel()
        {
            return PumpControl("SCLC");
        }

        /// <summary>
        /// プレフィルドシリンジ使用設定
        /// </summary>
        /// <param name="c">
        /// PFSCx-プレフィルドシリンジ使用機器
        /// '0'-プレフィルドシリンジ使用しない
        /// '1'-ディプリバンプレフィルドシリンジ使用
        /// '2'-イノバン・ドブポンプレフィルドシリンジ使用
        /// それ以外の値を指定した場合はコマンド受付エラー
        /// </param>
        /// <returns>コマンド成否</returns>
        private bool DoPumpPrefilledSyringe(char c)
        {
            // The character is appended unchanged; '1' sends "PFSC1", framed by the command base
            // and '>'.
            return PumpControl("PFSC" + c.ToString());
        }

        /// <summary>
        /// キーロック機能設定
        /// KEYLx-キーロック機能
        /// </summary>
        /// <param name="c">
        /// <0003・110形の場合>
        /// '0'-キーロック機能無効
        /// '2'-キーロック機能有効
        /// <0001形の場合>
        /// '0'-ポンプ操作解除
        /// '1'-外部機器からのポンプ操作解除
        /// '2'-外部機器からのポンプ操作禁止 
        /// それ以外の値を指定した場合はコマンド受付エラー
        /// </param>
        /// <returns>コマンド成否</returns>
        private bool DoPumpKeyLock(char c)
        {
            // The meaning of the character depends on the model, as the parameter notes list.
            return PumpControl("KEYL" + c.ToString());
        }

        /// <summary>
        /// おやすみモードコマンド
        /// x off:0 on:1 他の値はコマンドエラー
        /// </summary>
        /// <returns>コマンド成否</returns>
        /// <param name="c">0:off 1:on</param>
        private bool DoPumpOyasumiMode(char c)
        {
            // Called from the context menu with '0' or '1' according to the local oyas toggle.
            return PumpControl("OYAS" + c.ToString());
        }

        /// <summary>
        /// スタンバイモードコマンド
        /// </summary>
        /// <param name="c">モード指定文字</param>
        /// <returns>コマンド成否</returns>
        private bool DoPumpStandBy(char c)
        {
            // The context menu always passes '1'.
            return PumpControl("STAN" + c.ToString());
        }

        /// <summary>
        /// 流量設定
        /// 送信値は CSP-120 で10000倍 CSP-110 で10倍
        /// </summary>
        /// <param name="x">流量</param>
        /// <returns>コマンド成否</returns>
        public bool DoPumpFlow(double x)
        {
            // For x = 2.5 this sends "FLOW00025000" on the 120 and "FLOW0025" on the 110. The value
            // is rounded, so 1.23456 sends 12346 on the 120. Every other type, CSP100 included,
            // returns false without sending.
            if (PumpType == EN_PUMPTYPE.CSP120)
                return PumpControl( $"FLOW{(int)Math.Round(10000 * x):D8}");
            else if (PumpType == EN_PUMPTYPE.CSP110)
                return PumpControl($"FLOW{(int)Math.Round(10 * x):D4}");

            return false;
        }

        /// <summary>
        /// 流量設定
        /// </summary>
        /// <param name="n">整数値</param>
        /// <returns>コマンド成否</returns>
        public bool DoPumpFlow(int n)
        {
            // This overload sends n unscaled: n = 25 sends "FLOW00000025" (0.0025) on the 120 and
            // "FLOW0025" (2.5) on the 110.
            if (PumpType == EN_PUMPTYPE.CSP120)
                return PumpControl( $"FLOW{n:D8}" );
            else if (PumpType == EN_PUMPTYPE.CSP110)
                return PumpControl($"FLOW{n:D4}");

            return false;
        }
        #endregion

        ////************************* コンテクストメニュー *************************************

        /// <summary>
        /// コンテクストメニューの作成
        /// </summary>
        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is rebuilt every time it opens, so enabled and checked states follow the
            // latest PumpStat and ReplyMsg.
            ContextMenu menu = MakePumpContextMenu();

            // ポンプの注入停止時は機能しないメニューの有効/無効化制御
            bool isStop = (PumpStat <= EN_PSTAT.STOP);

            this.ContextMenu = menu;

            // コンテクストメニューのアイテム設定
            if (PumpType == EN_PUMPTYPE.CSP120 || PumpType == EN_PUMPTYPE.CSP110)
            {
                // pfs is the prefilled-syringe field of the last monitor reply, which GetDispItem
                // decodes; '\0' with no reply leaves all three items unchecked.
                char pfs = ReplyMsg != null && ReplyMsg.Length > 30 ? ReplyMsg[PumpType == EN_PUMPTYPE.CSP120 ? 37 : 30] : '\0';

                menu.Items.Add(new Separator());

                // Start is enabled only when the pump is stopped, and stop only when it is
                // running.
                menu.Items.Add(MakeMenuItem("ポンプ注入開始(_S)", isStop, (o, a) => { DoPumpStart(); }));

                menu.Items.Add(MakeMenuItem("ポンプ注入停止(_X)", !isStop, (o, a) => { DoPumpStop(); }));

                menu.Items.Add(new Separator());

                menu.Items.Add(MakeMenuItem("積算クリア(_C)", isStop, (o, a) => { DoPumpClear(); }));

                // Alarm off is offered in every state.
                menu.Items.Add(MakeMenuItem("アラームオフ(_A)", true, (o, a) => { DoPumpAlarmOff(); }));

                menu.Items.Add(new Separator());
                // 使用シリンジメーカーが未使用のときプレフィルドシリンジ選択モードになる
                menu.Items.Add(MakeChkMenuItem("プレフィルド未使用(_N)", pfs == '0', (o, a) => { DoPumpPrefilledSyringe('0'); }));

                // Each check item sends its own code, whatever the current state is.
                menu.Items.Add(MakeChkMenuItem("ディプリバンPFS(_D)", pfs == '1', (o, a) => { DoPumpPrefilledSyringe('1'); }));

                menu.Items.Add(MakeChkMenuItem("イノバン・ドブポンPFS(_P)", pfs == '2', (o, a) => { DoPumpPrefilledSyringe('2'); }));
            }

            if (PumpType == EN_PUMPTYPE.CSP120)
            {
                // 120形専用 キーロック状態
                char lck = ReplyMsg != null && ReplyMsg.Length > 30 ? ReplyMsg[43] : '\0';  // キーロック状態 '1'でキーロック中
                // lck is the key-lock field at index 43, which GetDispItem also decodes; '1' means
                // locked, so the item toggles between '0' and '1'.
                menu.Items.Add(new Separator());

                menu.Items.Add(MakeChkMenuItem("キーロック(_K)", lck == '1', (o, a) => { DoPumpKeyLock(lck == '1' ? '0' : '1'); }));

                // Sleep mode is not read from the reply; oyas flips on every click whatever the
                // command returns.
                menu.Items.Add(MakeChkMenuItem("おやすみモード(_O)", oyas, (o, a) => { DoPumpOyasumiMode(oyas ? '0' : '1'); oyas = !oyas; }));

                // Standby is offered only while the pump is stopped.
                menu.Items.Add(MakeMenuItem("スタンバイモード(_Q)", isStop, (o, a) => { DoPumpStandBy('1'); }));
            }

        }
        /// <summary>
        /// Starts false on each control instance and changes only through the menu item.
        /// </summary>
        bool oyas = false;  // オヤスミ トグルモード

        //******************* ポンプモニター表示内容 CSPのみ **************************************

        /// <summary>
        /// ポンプ情報
        /// </summary>
        /// <returns>内容文字列</returns>
        internal override List<DispItem> GetDispItem()
        {
            // Null before the first stored monitor reply and after a disconnect.
            if (ReplyMsg == null) return null;

            List<DispItem> dli = null;

            if (PumpType == EN_PUMPTYPE.CSP120)
            {
                // 120 layout: one status character each at 13 to 19, flow and accumulated volume
                // at 20 and 28 (8 characters each), settings at 36 to 39, a 3-character battery
                // field at 40 and key lock at 43; each character is decoded against its
                // '|'-separated label list.
                dli = new List<DispItem>
                {
                    new DispItem( "PumpType", "CSP120" ),
                    new DispItem( "SoftVersion", PumpSoftVer ),
                    new DispItem( "PumpID", PumpItem.PumpID ),
                    new DispItem( "輸液状態", Cal.Char2Str(ReplyMsg[13], "輸液停止状態|輸液開始状態|早送り状態|輸液開始中の早送り状態" ) ),
                    new DispItem( "警報状態", Cal.Char2Str(ReplyMsg[14], "警報なし|警報あり(高優先度)|警報あり(中優先度)") ),
                    new DispItem( "シリンジサイズ状態", Cal.Char2Str(ReplyMsg[15], "シリンジサイズ未検出|シリンジサイズ10mL|検出シリンジサイズ20mL検出|シリンジサイズ30mL検出||シリンジサイズ50mL検出") ),
                    new DispItem( "クラッチ状態", Cal.Char2Str(ReplyMsg[16], "|シリンジ内筒未検出|シリンジ内筒検出|クラッチ開き検出") ),
                    new DispItem( "閉塞状態", Cal.Char2Str(ReplyMsg[17], "閉塞未検出|閉塞モニターランプ1個点灯|閉塞モニターランプ2個点灯|閉塞モニターランプ3個点灯|閉塞モニターランプ4個点灯|閉塞検出") ),
                    new DispItem( "薬液残量状態", Cal.Char2Str(ReplyMsg[18], "薬液残量なし|薬液残量が最低薬液残量|薬液残量なしの6,30,60分前|薬液残量あり") ),
                    new DispItem( "操作忘れ状態", Cal.Char2Str(ReplyMsg[19], "操作忘れ未発生|操作忘れ発生") ),
                    new DispItem( "流量", Cal.Str2DblStr(0.0001, ReplyMsg, 20, 8)),
                    new DispItem( "積算量", Cal.Str2DblStr(0.0001, ReplyMsg, 28, 8)),
                    new DispItem( "使用シリンジメーカー", Cal.Char2Str(ReplyMsg[36], "未使用(プレフィルドシリンジ使用)|テルモ||ジェイ・エム・エス|トップ|ニプロ|日本ベクトン・デッキンソン|ビーブラウン・エースクラップ|日本シャーウッド") ),
                    new DispItem( "使用プレフィルドシリンジ", Cal.Char2Str(ReplyMsg[37], "未使用|1%ディプリバン注キット|イノバン・ドブポン注シリンジ") ),
                    new DispItem( "閉塞検出圧レベル設定値", Cal.Char2Str(ReplyMsg[38], "|L(40±20kPa)|M(70±25kPa)|H(100±30kPa)|A(自動)") ),
                    new DispItem( "薬液残量警報タイミング設定値", Cal.Char2Str(ReplyMsg[39], "|6分前|30分前|60分前||||||オフ") ),
                    new DispItem( "バッテリー容量", ReplyMsg.Substring(40,3) ),
                    new DispItem( "キーロック状態", Cal.Char2Str(ReplyMsg[43], "キーロック オフ|キーロック オン|外部コントロールロック オン") )
                };
            }
            else if (PumpType == EN_PUMPTYPE.CSP110)
            {
                // The 110 layout shares positions 13 to 19 and the flow field at 20, but its
                // shorter numbers move the later fields: volume at 25, maker at 29, prefilled
                // syringe at 30 and battery at 33 to 35.
                dli = new List<DispItem>
                {
                    new DispItem( "PumpType", "CSP110" ),
                    new DispItem( "SoftVersion", PumpSoftVer ),
                    new DispItem( "PumpID", PumpItem.PumpID ),
                    new DispItem( "輸液状態", Cal.Char2Str(ReplyMsg[13], "輸液停止状態|輸液開始状態|早送り状態|輸液開始中の早送り状態") ),
                    new DispItem( "警報状態", Cal.Char2Str(ReplyMsg[14], "警報なし|警報あり(高優先度)|警報あり(中優先度)") ),
                    new DispItem( "シリンジサイズ状態", Cal.Char2Str(ReplyMsg[15], "シリンジサイズ未検出|シリンジサイズ10mL検出|シリンジサイズ20mL検出|シリンジサイズ30mL検出||シリンジサイズ50mL検出") ),
                    new DispItem( "クラッチ状態", Cal.Char2Str(ReplyMsg[16], "|シリンジ内筒未検出|シリンジ内筒検出|クラッチ開き検出") ),
                    new DispItem( "閉塞状態", Cal.Char2Str(ReplyMsg[17], "閉塞未検出|摺動抵抗検出|||閉塞検出") ),
                    new DispItem( "薬液残量状態", Cal.Char2Str(ReplyMsg[18], "薬液残量なし|薬液残量が最低薬液残量|薬液残量なしの6,30,60分前|薬液残量あり") ),
                    new DispItem( "操作忘れ状態", Cal.Char2Str(ReplyMsg[19], "操作忘れ未発生|操作忘れ発生") ),
                    new DispItem( "流量", Cal.Str2DblStr(0.1, ReplyMsg, 20, 5)),
                    new DispItem( "積算量", Cal.Str2DblStr(0.1, ReplyMsg, 25, 4)),
                    new DispItem( "使用シリンジメーカー", Cal.Char2Str(ReplyMsg[29], "未使用(プレフィルドシリンジ使用)|テルモ||ジェイ・エム・エス|トップ|ニプロ|日本ベクトン・デッキンソン|ビーブラウン・エースクラップ|日本シャーウッド") ),
                    new DispItem( "使用プレフィルドシリンジ", Cal.Char2Str(ReplyMsg[30], "未使用|1%ディプリバン注キット|イノバン・ドブポン注シリンジ") ),
                    new DispItem( "閉塞検出圧レベル設定値", Cal.Char2Str(ReplyMsg[31], "|L(40±20kPa)|M(70±25kPa)|H(100±30kPa)|A(自動)") ),
                    new DispItem( "薬液残量警報タイミング設定値", Cal.Char2Str(ReplyMsg[32], "|6分前|30分前|60分前") ),
                    new DispItem( "バッテリー容量", ReplyMsg.Substring(33,3) )
                };
            }
            else if (PumpType == EN_PUMPTYPE.CSP100)
            {
                // The 100 reply carries flow at 6 and volume at 11 after its "<ID:" head, then
                // status characters from 15 to 26, with the battery given as a single coded
                // character.
                dli = new List<DispItem>
                {
                    new DispItem( "PumpType", "CSP100" ),
                    new DispItem( "SoftVersion", PumpSoftVer ),
                    new DispItem( "PumpID", PumpItem.PumpID ),
                    new DispItem( "流量", Cal.Str2DblStr(0.1, ReplyMsg, 6, 5)),
                    new DispItem( "積算量", Cal.Str2DblStr(0.1, ReplyMsg, 11, 4)),
                    new DispItem( "輸液状態", Cal.Char2Str(ReplyMsg[15], "輸液停止状態|輸液開始状態|早送り状態|輸液開始中の早送り状態") ),
                    new DispItem( "警報状態", Cal.Char2Str(ReplyMsg[16], "警報なし|警報あり(連続音)|警報あり(断続音)") ),
                    new DispItem( "シリンジサイズ状態", Cal.Char2Str(ReplyMsg[17], "シリンジサイズ未検出|シリンジサイズ10mL|検出シリンジサイズ20mL検出|シリンジサイズ30mL検出||シリンジサイズ50mL検出") ),
                    new DispItem( "クラッチ状態", Cal.Char2Str(ReplyMsg[18], "|シリンジ内筒未検出|シリンジ内筒検出|クラッチ開き検出") ),
                    new DispItem( "閉塞状態", Cal.Char2Str(ReplyMsg[19], "閉塞未検出|閉塞検出") ),
                    new DispItem( "薬液残量状態", Cal.Char2Str(ReplyMsg[20], "薬液残量なし|薬液残量が最低薬液残量|薬液残量なしの6,30,60分前|薬液残量あり") ),
                    new DispItem( "操作忘れ状態", Cal.Char2Str(ReplyMsg[21], "操作忘れ未発生|操作忘れ発生") ),
                    new DispItem( "バッテリー容量", Cal.Char2Str(ReplyMsg[22], "バッテリー未装着|バッテリ残量ランプ赤1個|バッテリ残量ランプ緑1個|バッテリ残量ランプ緑2個|バッテリ残量ランプ緑3個") ),
                    new DispItem( "使用シリンジメーカー", Cal.Char2Str(ReplyMsg[23], "未使用(プレフィルドシリンジ使用)|テルモ|ニプロ従来品|ジェイ・エム・エス|トップ|ニプロ新形状品|日本ベクトン・デッキンソン|ビーブラウン・エースクラップ|日本シャーウッド") ),
                    new DispItem( "使用プレフィルドシリンジ", Cal.Char2Str(ReplyMsg[24], "未使用|1%ディプリバン注キット|イノバン・ドブポン注シリンジ") ),
                    new DispItem( "閉塞検出圧レベル設定値", Cal.Char2Str(ReplyMsg[25], "|L(40±20kPa)|M(70±25kPa)|H(100±30kPa)") ),
                    new DispItem( "薬液残量警報タイミング設定値", Cal.Char2Str(ReplyMsg[26], "|6分前|30分前|60分前") )
                };
            }

            // Stays null for the unidentified CSP type, even when a reply is stored.
            return dli;
        }

    }   // CSPump Class
}   // usp
