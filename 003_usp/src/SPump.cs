/*
 * Base window for one infusion pump. A static factory turns a configuration line into a concrete
 * pump subclass. Subclasses then pass received status, flow and accumulated volume into
 * SetPumpStatFlowAccum or the TCI methods, which update the bound PumpInfo and send administration
 * records to the shared caltetia controller. The current agent fills the dose fields of PumpItem,
 * and combo-box selection, typed values or loaded patient data recalculate them. SetPumpStatus
 * writes status text into DlgMessage unless a timed message from SetInfoMessage is holding it.
 * Static members carry settings and lists shared by every pump.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace usp
{
    public class SPump : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so all pump windows share one main window reference and one caltetia controller
        /// that every administration and numeric record is sent through.
        /// </summary>
        internal static MainWindow MainWin;
        internal static CaltetiaCtrls.CaltetiaCtrl caltetia;
        static Random _rand = null;
        internal static void InitRand(int seed) => _rand = new Random(seed);
        internal static int GetRandom() => _rand.Next(0, 1000);

        internal static int RequestInterval = 4;
        internal static int ExtendedMode = 0;
        /// <summary>
        /// SetTciAgent compares agent names with this string exactly before it falls back to a
        /// partial match against _tciAgents.
        /// </summary>
        internal static string TciAgentName = "0106?ﾃﾞｨﾌﾟﾘﾊﾞﾝ1%,500,50,mg/hr,1";
        /// <summary>
        /// Upper limit, in seconds, of the averaging window in SetTciMeanFlow; it also caps the
        /// 60/120/180 second warm-up windows.
        /// </summary>
        internal static int TciAverage = 300;
        /// <summary>
        /// Indexes 0 to 3 label the numeric values sent on every SetTciMeanFlow call; index 4 names
        /// the agent that the target value is sent as.
        /// </summary>
        internal static string[] TciParamName = { "Vdip", "CTdip", "CBdip", "CEdip", "TCI Ct,0,0,μg/ml" };
        /// <summary>
        /// Must be filled before any pump is created, because CheckPumpType sets DefaultAgentName,
        /// whose setter searches this list.
        /// </summary>
        public static List<CaltetiaCtrls.CaltetiaAgent> AgentList { get; set; }
        public static List<SPump> PumpList { get; set; }
        public static List<AgentSequence> AgentSeqList = new List<AgentSequence>();

        public static PatientInfo Patient { get; set; } = new() { ID = "", Name = "" };
        public static List<string> AgentUnitList => UspConst.AgentUnitList;
        public static List<string> AgentFormatList => UspConst.AgentFormatList;

        #region INotifyps change data notify rutine
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region pump item data binding
        public PumpInfo PumpItem { get; private set; }

        /// <summary>
        /// Status comparisons elsewhere use the enum's integer order: values above STOP count as
        /// running, and values from FASTFWD up count as bolus-like states whose accumulated volume
        /// is held back.
        /// </summary>
        internal EN_PSTAT PumpStat => PumpItem.PumpStat;

        private string _defaultAgentName;
        internal string DefaultAgentName {
            get => _defaultAgentName;
            // An exact name lookup. If no agent matches, _defaultAgent becomes null and
            // CurrentAgent keeps its previous value.
            set {
                _defaultAgentName = value;
                _defaultAgent = AgentList.Find(x => x.AgentName.Equals(_defaultAgentName));
                if (_defaultAgent != null) CurrentAgent = _defaultAgent;
            }
        }
        CaltetiaCtrls.CaltetiaAgent _defaultAgent, _currentAgent;
        public CaltetiaCtrls.CaltetiaAgent CurrentAgent {
            get => _currentAgent;
            // Copies the agent's name, dose, volume and unit into PumpItem so bound controls
            // follow the selection; null clears those fields and is logged.
            set {
                _currentAgent = value;
                NotifyPropertyChanged(nameof(CurrentAgent));
                if (_currentAgent == null) {
                    CaltetiaCtrls.CaltetiaEnv.Log("CurrentAgent is set to null");
                    PumpItem.AgentName = "";
                    PumpItem.AgentDose = 0;
                    PumpItem.AgentVolume = 0;
                    PumpItem.UnitName = "";
                } else {
                    PumpItem.AgentName = _currentAgent.AgentName;
                    PumpItem.AgentDose = _currentAgent.AgentDose;
                    PumpItem.AgentVolume = _currentAgent.AgentVolume;
                    PumpItem.UnitName = _currentAgent.AgentUnitName;
                }
            }
        }
        string _dlgMessage;
        public string DlgMessage {
            get => _dlgMessage;
            set {
                _dlgMessage = value;
                NotifyPropertyChanged();
            }
        }
        int _pumpAge;
        public int PumpAge {
            get => _pumpAge;
            set {
                _pumpAge = value;
                NotifyPropertyChanged();
            }
        }
        double _pumpWeight;
        public double PumpWeight {
            get => _pumpWeight;
            set {
                _pumpWeight = value;
                NotifyPropertyChanged();
                // IsPumpInfoExist depends on the weight, so it must be raised here or bindings to
                // it would go stale.
                NotifyPropertyChanged(nameof(IsPumpInfoExist));
            }
        }
        public bool IsPumpInfoExist => (_pumpWeight > 0);

        string _pumpTciInfo;
        public string PumpTciInfo {
            get => _pumpTciInfo;
            set {
                _pumpTciInfo = value;
                NotifyPropertyChanged();
            }
        }
        #endregion

        #region functions definition
        /// <summary>
        /// Base implementations do nothing; Open reports success and GetDispItem returns null, so
        /// subclasses supply the actual port handling and display items.
        /// </summary>
        internal virtual bool Open() => true;
        internal virtual void OnTimer() {/* This method must be overridden */}
        internal virtual void Init() {/* This method must be overridden */}
        internal virtual void Disconnected() {/* This method must be overridden */}
        internal virtual List<DispItem> GetDispItem() { return null; }
        internal virtual string GetRecvMessage() => "---";
        #endregion
        protected int ElapseTime = 0;
        internal PumpComPort ComPort;
        protected string PortParam;
        protected PumpInformation PumpInfoDlg;
        /// <summary>
        /// Last flow handed to SetAgentFlow, used to skip sending repeats; it starts at 0, so an
        /// initial zero flow sends nothing.
        /// </summary>
        private double _fPrevFlow;

        /// <summary>
        /// Substrings used to find a TCI agent when no agent is named exactly TciAgentName.
        /// </summary>
        readonly string[] _tciAgents = { "ﾃﾞｨﾌﾟﾘﾊﾞﾝ", "ディプリバン", "ﾌﾟﾛﾎﾟ", "プロポ" };
        public SPump()
        {
            // PumpClass gives the bound PumpInfo a way back to the pump window that owns it.
            PumpItem = new PumpInfo()
            {
                PumpStatStr = "----",
                PumpFlow = 0.0,
                PumpAccum = 0.0,
                PumpClass = this
            };
        }
        /// <summary>
        /// Cancelling the close and hiding instead keeps the window object alive, so later Show
        /// calls reuse the same pump.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }

        #region pump creation and initialization
        /// <summary>
        /// Splits the line into at most three comma fields: port spec, agent name, pump kind. For
        /// example "COM3,AgentX,CSP:2" gives a CSPump with CmdMode 2 on port COM3, "CSP:EX" gives
        /// CmdMode 9999, and "TCP:CH1,AgentX,ID" gives a TSSPump with CH "CH1" and port name "TCP".
        /// Returns null for an unknown COM pump kind or an IP line that is not a NIPRO/NPR pump.
        /// </summary>
        internal static SPump CheckPumpType(string str)
        {
            var sarr = str.Split(new char[] { ',' }, 3);
            // Port spec and pump kind are upper-cased, so later prefix tests are case-insensitive;
            // the agent name in sarr[1] keeps its case.
            var cm1 = sarr[0].Trim().ToUpper();
            var cm2 = (sarr.Length > 2) ? sarr[2].Trim().ToUpper() : "";
            var arr1 = cm1.Split(':');
            SPump tp = null;
            if (cm1.StartsWith("COM") && sarr.Length > 2) {
                if (cm2.StartsWith("TE")) {
                    tp = new TEPump();
                } else if (cm2.StartsWith("CSP")) {
                    var sp = new CSPump();
                    var arr2 = cm2.Split(new char[] { ':' });
                    if (arr2.Length > 1) {
                        if (arr2[1].StartsWith("EX")) {
                            sp.CmdMode = 9999;
                        } else {
                            // A value that does not parse leaves CmdMode at 0, because TryParse
                            // always writes its out argument.
                            int.TryParse(arr2[1], out sp.CmdMode);
                        }
                    } else
                        sp.CmdMode = 0;
                    tp = sp;
                } else if (cm2.StartsWith("JMS")) {
                    var arr2 = cm2.Split(new char[] { ':' });
                    tp = new JMSPump((arr2.Length > 1) ? arr2[1] : null);
                } else if (cm2.StartsWith("NIPRO") || cm2.StartsWith("NPR")) {
                    tp = new NprPump(0);
                } else if (cm2.StartsWith("TSS")) {
                    tp = new TSSPump();
                } else {
                    return null;
                }
                tp.PumpItem.PortType = 0;
            } else if (cm1.StartsWith("TCP") && sarr.Length > 2) {
                var sp = new TSSPump();
                if (arr1.Length > 1) {
                    // Text after the colon that begins with CH selects a channel; any other text
                    // is stored as the client IP.
                    if (arr1[1].StartsWith("CH"))
                        sp.CH = arr1[1];
                    else
                        sp.ClientIP = arr1[1];
                }
                sp.SetPumpID(cm2);
                tp = sp;
                tp.PumpItem.PortType = 1;
            } else if (cm1.StartsWith("IP")) {
                if (cm2.StartsWith("NIPRO") || cm2.StartsWith("NPR")) {
                    tp = new NprPump(1);
                }
            }
            if (tp != null) {
                tp.PortParam = cm1;
                // Assigning the agent name runs the DefaultAgentName setter, which can also select
                // the current agent.
                tp.DefaultAgentName = sarr[1].Trim();
                // Only the part before any colon is kept, so "TCP:CH1" is shown as "TCP".
                tp.PumpItem.PortName = arr1[0];
            }
            return tp;
        }
        internal void SetPumpType(EN_PUMPTYPE ptype, string str, string id = null)
        {
            PumpItem.PumpType = ptype;
            PumpItem.PumpTypeStr = str;
            PumpItem.PumpID = id;
        }

        /// <summary>
        /// Stores status, flow and accumulated volume, changing each PumpItem property only when
        /// its value differs. Flow is forced to 0 unless the status ranks above STOP. No
        /// administration records are sent here.
        /// </summary>
        internal void SetPumpStatFlowAccumTci(EN_PSTAT pstat, double flow, double accum)
        {
            if (PumpItem.PumpStat != pstat)
                PumpItem.PumpStat = pstat;
            var f = ((int)pstat > (int)EN_PSTAT.STOP) ? flow : 0.0;
            if (PumpItem.PumpFlow != f)
                PumpItem.PumpFlow = f;
            if (PumpItem.PumpAccum != accum)
                PumpItem.PumpAccum = accum;

            SetPumpStatus(pstat);
        }
        /// <summary>
        /// Flow and accumulated volume are applied only for statuses below FASTFWD. While the pump
        /// is at FASTFWD or higher, PumpAccum is frozen, so on the first update after leaving that
        /// state the difference is the bolus: stored 12.0 and new 14.5 send a bolus of 2.5 with
        /// type 'B'.
        /// </summary>
        internal void SetPumpStatFlowAccum(EN_PSTAT pstat, double flow = 0, double accum = 0)
        {
            if ((int)pstat < (int)EN_PSTAT.FASTFWD) {
                if ((int)PumpStat >= (int)EN_PSTAT.FASTFWD) {
                    // Zero flow is sent first, so the bolus is recorded against a stopped
                    // continuous flow before the new rate is sent below.
                    SetAgentFlow(0.0);
                    var bolus = accum - PumpItem.PumpAccum;
                    if (bolus > 0.0) {
                        caltetia.SendAdministration(CurrentAgent, bolus, 'B', System.DateTime.Now);
                    }
                    SetInfoMessage("ボーラス投与量: " + bolus.ToString(), 2000);
                }
                SetAgentFlow(((int)pstat > (int)EN_PSTAT.STOP) ? flow : 0.0);
                // SetAgentFlow runs first and clears IsInputData whenever the flow changed, so a
                // new pump flow always replaces CFlow. An unchanged flow leaves a value the user
                // is typing untouched.
                if (!IsInputData && PumpItem.CFlow != flow) {
                    PumpItem.CFlow = flow;
                }
                if (PumpItem.PumpAccum != accum)
                    PumpItem.PumpAccum = accum;
            }
            PumpItem.PumpStat = pstat;
            SetPumpStatus(pstat);
        }
        /// <summary>
        /// Updates PumpFlow and sends a continuous 'P' record only when the flow differs from the
        /// last one sent. With no current agent, only the display changes.
        /// </summary>
        void SetAgentFlow(double f)
        {
            if (_fPrevFlow == f) return;
            PumpItem.PumpFlow = _fPrevFlow = f;
            IsInputData = false;
            if (CurrentAgent != null) {
                caltetia.SendAdministration(CurrentAgent, f, 'P', System.DateTime.Now);
            }
        }

        /// <summary>
        /// Must run before a TCI session's SetTciMeanFlow calls: it restarts the averaging window
        /// at now with zero flow and volume, resets the step counter and re-enables the zero-target
        /// finalization. fPrevCt is not reset.
        /// </summary>
        internal void InitTciFlow()
        {
            SetInfoMessage("", 2000);
            CaltetiaCtrls.CaltetiaEnv.Log("TCI が開始されました");
            prevTime = DateTime.Now;
            prevFlow = prevAccum = 0.0;
            nTciStep = 0;
            isTciFinalized = false;

        }

        protected DateTime prevTime;
        protected double prevFlow, prevAccum;
        private protected double fPrevCt = 0.0;

        protected int nTciStep = 0;
        protected bool isTciFinalized = false;

        /// <summary>
        /// Runs on each TCI update. The window grows with nTciStep: 60, 120, 180, then TciAverage
        /// seconds, each capped by TciAverage. When a window has elapsed, the mean flow over it is
        /// sent. A change of target Ct is sent at once and, after the first step, also closes the
        /// current window early.
        /// </summary>
        internal void SetTciMeanFlow(double flow, double accum, double Ct, double Cp, double Ce)
        {
            var now = DateTime.Now;
            caltetia.SendNumData(new CaltetiaCtrls.CaltetiaNumData[]{
                new(TciParamName[0], 3122, flow, 0),
                new(TciParamName[1], 2163, Ct, 0),
                new(TciParamName[2], 2163, Cp, 0),
                new(TciParamName[3], 2163, Ce, 0) }, now);
            int nAvr = (nTciStep == 0) ? 60 : ((nTciStep == 1) ? 120 : ((nTciStep == 2) ? 180 : TciAverage));
            if (nAvr > TciAverage) nAvr = TciAverage;
            int secs = (int)Math.Round((now - prevTime).TotalSeconds);
            // Mean flow is 3600 times the volume added over the window, divided by its seconds.
            // For example, 1.0 added in 60 s gives 60.0. The record is stamped with the window's
            // start time. Under 1 s or a negative mean returns without moving the window, so the
            // next attempt covers a longer span.
            void sendMeanFlow()
            {
                if (secs < 1) {
                    CaltetiaCtrls.CaltetiaEnv.Log($"TCI流速計算で、経過時間の値が異常です: {secs}");
                    return;
                }
                var flowMean = Math.Round(3600 * (accum - prevAccum) / secs, 2);
                CaltetiaCtrls.CaltetiaEnv.Log($"TCI流速\r\n  Flow:{flow:F2}, MeanFlow:{flowMean:F2}, PreFlow:{prevFlow:F2}\r\n  積算量:{accum:F2}, 前積算量:{prevAccum:F2}\r\n  時刻:{now}, 前時刻{prevTime}");
                if (flowMean < 0.0) {
                    CaltetiaCtrls.CaltetiaEnv.Log($"## TCI 流速計算エラー: {flowMean}ml/h ## データを送信せずにスキップします");
                    return;
                }
                if (prevFlow != flowMean) {
                    caltetia.SendAdministration(CurrentAgent, flowMean, 'P', prevTime);
                }
                prevFlow = flowMean;
                prevAccum = accum;
                prevTime = now;
            }

            // A pump at STOP or lower reports a target of 0, whatever value was passed in.
            var c = ((int)PumpStat <= (int)EN_PSTAT.STOP) ? 0.0 : Ct;
            if (fPrevCt != c) {
                fPrevCt = c;
                var ag = new CaltetiaCtrls.CaltetiaAgent(TciParamName[4]);
                caltetia.SendAdministration(ag, c, 'P', now);
                if (nTciStep > 0) {
                    sendMeanFlow();
                }
            } else {
                // nTciStep advances only when a full window closes, not on target changes, which
                // lets the window reach its full length.
                if (secs >= nAvr) {
                    sendMeanFlow();
                    nTciStep++;
                } else if (Ct == 0.0 && nTciStep > 3 && !isTciFinalized) {
                    isTciFinalized = true;
                    caltetia.SendAdministration(CurrentAgent, 0.0, 'P', now);
                    prevFlow = 0.0;
                    prevAccum = accum;
                    prevTime = now;
                    nTciStep = 0;
                }
            }
        }

        /// <summary>
        /// Setting SelectedItem raises AgentCbx_SelectionChanged, which sets CurrentAgent. If no
        /// TCI agent is found, the selection is left as it is. When stopping with a null
        /// _defaultAgent, the handler ignores the null selection and CurrentAgent stays unchanged.
        /// </summary>
        internal void SetTciAgent(ComboBox cbx, bool isSetAgent)
        {
            if (isSetAgent) {
                var pa = AgentList.Find(x => x.AgentName.Equals(TciAgentName));
                if (pa == null) {
                    pa = AgentList.Find(x => _tciAgents.Any(a => x.AgentName.Contains(a)));
                    if (pa == null) return;
                }
                CaltetiaCtrls.CaltetiaEnv.Log("TCI Started. SetTciAgent: " + pa.AgentName);
                // TE371Data calls this from the serial port's receive thread
                if (cbx != null) Dispatcher.Invoke(() => cbx.SelectedItem = pa);
            } else {
                CaltetiaCtrls.CaltetiaEnv.Log("TCI Stopped. SetDefaultAgent: " + _defaultAgent?.AgentName);
                if (cbx != null) Dispatcher.Invoke(() => cbx.SelectedItem = _defaultAgent);
            }
        }
        volatile bool _isSetMessage = false;
        int _infoMessageNo;
        /// <summary>
        /// Shows newMsg and blocks SetPumpStatus from replacing it for nTime milliseconds, or 60000
        /// when nTime is 0. For example, A for 2000 at t=0 and B for 2000 at t=1000 keep the flag
        /// until t=3000, because A's wait ends with a stale number.
        /// </summary>
        internal async void SetInfoMessage(string newMsg, int nTime = 0)
        {
            if (nTime == 0) nTime = 60000;
            DlgMessage = newMsg;
            _isSetMessage = true;
            var no = System.Threading.Interlocked.Increment(ref _infoMessageNo);
            await System.Threading.Tasks.Task.Delay(nTime);
            // A newer message keeps the flag for its own time.
            if (no == _infoMessageNo) _isSetMessage = false;
        }
        internal void SetPumpStatus(EN_PSTAT stat)
        {
            // Status text is skipped while a timed info message is active; it returns on the next
            // status update after the flag clears.
            if (_isSetMessage) return;
            string msg = stat switch {
                EN_PSTAT.NOPORT => "ポートをオープンすることができません",
                EN_PSTAT.PORTOPEN => "通信待機中です",
                EN_PSTAT.STOP => "ポンプは停止中です",
                EN_PSTAT.INJECT => "ポンプは動作中です",
                EN_PSTAT.FASTFWD => "早送り中です",
                EN_PSTAT.HOB => "Hands On Bolus中です",
                EN_PSTAT.HFB => "Hands Free Bolus中です",
                EN_PSTAT.PRIMING => "プライミング中です．積算量は計算されません",
                _ => ""
            };
            // Dispatcher.Invoke runs the assignment on the window's own thread, so status updates
            // from other threads reach the bound property.
            this.Dispatcher.Invoke(() => {
                DlgMessage = msg;
            });
        }
        #endregion

        #region utility methods for MenuItem creation
        protected MenuItem MakeMenuItem(string hdr, RoutedEventHandler handler)
        {
            var mi = new MenuItem() { Header = hdr };
            mi.Click += handler;
            return mi;
        }
        protected MenuItem MakeMenuItem(string hdr, bool b, RoutedEventHandler handler)
        {
            var mi = new MenuItem() { Header = hdr, IsEnabled = b };
            mi.Click += handler;
            return mi;
        }
        protected MenuItem MakeChkMenuItem(string hdr, bool b, RoutedEventHandler handler)
        {
            var mi = new MenuItem() { Header = hdr, IsChecked = b };
            mi.Click += handler;
            return mi;
        }
        #endregion

        #region Tase button button ContextMenu
        /// <summary>
        /// Builds a new menu on each call. The monitor item's caption reflects PumpStat at build
        /// time, while its click handler re-reads PumpStat when clicked.
        /// </summary>
        internal virtual ContextMenu MakePumpContextMenu()
        {
            var cm = new ContextMenu()
            {
                Items = {
                    MakeChkMenuItem("常に前面に表示(_T)", Topmost, (o, e) => { Topmost = !Topmost; Show(); } ), new Separator(),
                    MakeMenuItem("ポンプ情報表示(_I)", (o, e) => { ShowPumpInformation(); }),
                    MakeMenuItem("通信メッセージ(_C)", (o, e) => {
                        if(string.IsNullOrEmpty(GetRecvMessage())) {
                            MessageBox.Show("メッセージが受信されていません", "メッセージエラー", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        // The dialog gets its own string copy taken at click time, so later
                        // received messages do not change what it shows.
                        var dlg = new RecvMessageDlg(string.Copy(GetRecvMessage()));
                        dlg.Show();
                    } )
                }
            };
            var mi = new MenuItem() { Header = (PumpStat != EN_PSTAT.NOPORT) ? "モニター停止(_M)" : "モニター開始(_M)" };
            mi.Click += (o, e) => {
                if (PumpStat != EN_PSTAT.NOPORT) {
                    // Only a pump ranked above STOP asks for confirmation before disconnecting.
                    if((int)PumpStat > (int)EN_PSTAT.STOP) {
                        if (MessageBox.Show("ポンプは動作中ですが，モニターを停止しますか", "停止確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                    }
                    Disconnected();
                } else {
                    Open();
                }
            };
            cm.Items.Add(mi);
            cm.Items.Add(new Separator());
            cm.Items.Add(MakeMenuItem("起動中の paperChartへ接続(_P)", (o, e) => {
                // Both outcomes clear the info message and hold it for 3 seconds; only failure
                // also shows an error box.
                if (CaltetiaCtrls.CaltetiaEnv.AttachRunningNv()) {
                    SetInfoMessage("", 3000);
                } else {
                    SetInfoMessage("", 3000);
                    MessageBox.Show("paperChartへの接続に失敗しました", "接続エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            } ));
            return cm;
        }

        internal virtual void ShowPumpInformation()
        {
            // The dialog is created once and reused; its items are refreshed from GetDispItem on
            // every call.
            if (PumpInfoDlg == null) PumpInfoDlg = new PumpInformation(this);
            PumpInfoDlg.SetPumpInfo(GetDispItem());
            PumpInfoDlg.Show();
        }
        #endregion

        #region Buttons event handlers
        protected virtual void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
        /// <summary>
        /// Expects CurrentAgent to be set. It recalculates the agent, copies its values into
        /// PumpItem, recomputes the dose fields from CFlow and sends the current PumpFlow as a new
        /// 'P' record.
        /// </summary>
        protected virtual void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            CurrentAgent.RecalcAgent();
            PumpItem.AgentName = CurrentAgent.AgentName;
            PumpItem.AgentDose = CurrentAgent.AgentDose;
            PumpItem.AgentVolume = CurrentAgent.AgentVolume;
            PumpItem.UnitName = CurrentAgent.AgentUnitName;
            PumpItem.CalcFromFlow(PumpItem.CFlow); ;
            caltetia.SendAdministration(CurrentAgent, PumpItem.PumpFlow, 'P', System.DateTime.Now);
            SetInfoMessage("薬剤情報を更新しました");
        }
        internal void SetNewAgent(CaltetiaCtrls.CaltetiaAgent pa)
        {
            // Wraps pa in a new CaltetiaAgent built from it rather than using pa itself. No
            // administration record is sent, unlike UpdateButton_Click.
            CurrentAgent = new CaltetiaCtrls.CaltetiaAgent(pa);
            PumpItem.AgentName = CurrentAgent.AgentName;
            PumpItem.AgentDose = CurrentAgent.AgentDose;
            PumpItem.AgentVolume = CurrentAgent.AgentVolume;
            PumpItem.UnitName = CurrentAgent.AgentUnitName;
            PumpItem.CalcFromFlow(PumpItem.CFlow); ;
            SetInfoMessage(CurrentAgent.AgentName + " を選択しました", 1000);
        }

        protected virtual void AgentCbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cbx = sender as ComboBox;
            if (cbx?.SelectedItem is CaltetiaCtrls.CaltetiaAgent ag) {
                // Reference comparison, so reselecting the same list object does nothing, and a
                // null or non-agent selection is ignored.
                if (CurrentAgent != ag) {
                    CurrentAgent = ag;
                    CaltetiaCtrls.CaltetiaEnv.Log("薬剤 " + ag.AgentName + " が選択されました。");
                }
            }
        }

        protected virtual void PtInfoButton_Click(object sender, RoutedEventArgs e)
        {
            var ret = GetPatientInfo();
            SetInfoMessage(ret ? "paperChartから患者情報を取得しました" : "患者情報の取得に失敗しました", 2000);
        }
        protected virtual bool GetPatientInfo(string path = null)
        {
            // Parsed dates give whole years, minus one before this year's birthday; a future date
            // gives 0. Numeric yyyyMMdd values subtract as numbers and divide by 10000, which
            // drops month and day and comes out one lower when today's month-day is below the
            // birth month-day. Anything else gives 0.
            int calcAge(string str)
            {
                int age = 0;
                var now = DateTime.Today;
                if (DateTime.TryParse(str, out DateTime date)) {
                    if (date > now) return 0;
                    age = now.Year - date.Year;
                    if (now.Month < date.Month || (now.Month == date.Month && now.Day < date.Day)) {
                        --age;
                    }
                } else {
                    if (int.TryParse(str, out int dt) && dt > 19000000 && dt < 21000000 && int.TryParse(now.ToString("yyyyMMdd"), out int today)) {
                        age = (today - dt) / 10000;
                    }
                }
                return age;
            }
            // A configured path is used first. If there is none or the file does not exist, the
            // user can pick a file or cancel, which returns false.
            if (path == null && CaltetiaCtrls.CaltetiaEnv.Conf.ContainsKey("CaltetiaTextFile"))
                path = CaltetiaCtrls.CaltetiaEnv.Conf["CaltetiaTextFile"];
            if (path == null || !System.IO.File.Exists(path)) {
                if (MessageBox.Show("paperChartファイルが正しく指定されていません\r\n正しいファイルを選択してください", "患者情報取得エラー", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return false;
                var dlg = new Microsoft.Win32.OpenFileDialog() {
                    Title = "paperChartのデータファイルを選択してください",
                    Filter = "paperChartデータファイル|*.txt|すべてのファイル|*.*",
                    FilterIndex = 1,
                };
                if (dlg.ShowDialog() == true)
                    path = dlg.FileName;
                else
                    return false;
            }
            var pf = new CaltetiaCtrls.CaltetiaFile();
            if (pf.ParseCaltetiaTextFile(path)) {
                // Missing ID or name get placeholder text. Sex becomes 1 or 2 for the two
                // recognised values and 0 otherwise. Height, weight and age are overwritten only
                // when their items parse or are present.
                Patient.ID = pf.GetItemStr("ID") ?? "0";
                Patient.Name = pf.GetItemStr("漢字姓名") ?? "----";
                Patient.Sex = (pf.GetItemStr("性別") == "男") ? 1 : ((pf.GetItemStr("性別") == "女") ? 2 : 0);
                if (double.TryParse(pf.GetItemStr("身長"), out double h)) Patient.Height = h;
                if (double.TryParse(pf.GetItemStr("体重"), out double w)) Patient.Weight = w;
                var age = pf.GetItemStr("生年月日");
                if (!string.IsNullOrEmpty(age)) Patient.Age = calcAge(age);
                // The patient weight, new or kept from before, feeds the pump's dose calculation
                // before its values are recalculated.
                PumpItem.SetBodyWeight(Patient.Weight);
                PumpItem.RecalcFromFlow();
                return true;
            }
            return false;
        }

        protected virtual void SendPumpInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Patient values change only for positive entries, but the weight is sent to the
            // controller either way, including 0.
            if (PumpWeight > 0) Patient.Weight = PumpWeight;
            if (PumpAge > 0) Patient.Age = PumpAge;
            caltetia.SendBodyWeight(PumpWeight);
            caltetia.SendDemographs("体重==" + PumpWeight.ToString());
        }


        protected virtual void FlowTbx_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Set before parsing, so the typed flow is protected from CFlow updates in
            // SetPumpStatFlowAccum until the pump reports a different flow. Text that does not
            // parse changes nothing.
            IsInputData = true;
            if (double.TryParse((sender as System.Windows.Controls.TextBox).Text, out double f)) {
                PumpItem?.CalcFromFlow(f);
            }
        }
        protected virtual void MigPkgPminTbx_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            IsInputData = true;
            if (double.TryParse((sender as System.Windows.Controls.TextBox).Text, out double f)) {
                PumpItem?.CalcFromMigPkgPmin(f);
            }
        }
        protected virtual void MgPkgPhrTbx_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            IsInputData = true;
            if (double.TryParse((sender as System.Windows.Controls.TextBox).Text, out double f)) {
                PumpItem?.CalcFromMgPkgPhr(f);
            }
        }
        /// <summary>
        /// Unlike the dose boxes, weight edits do not set IsInputData.
        /// </summary>
        protected virtual void WeightTbx_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (double.TryParse((sender as System.Windows.Controls.TextBox).Text, out double f)) {
                PumpItem?.SetBodyWeight(f);
            }
        }
        #endregion

        #region generic utility
        /// <summary>
        /// True while the user has typed a dose value that pump updates should not overwrite;
        /// SetAgentFlow clears it when the pump flow changes.
        /// </summary>
        public bool IsInputData { 
            get => _isInputData; 
            set { 
                _isInputData = value; 
                NotifyPropertyChanged();
            }
        }
        bool _isInputData = false;

        #endregion
    }
}
