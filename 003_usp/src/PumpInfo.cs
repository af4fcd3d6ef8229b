/*
 * Defines the pump state and model enums and two bindable view models. PumpInfo holds one pump's
 * list row and screen fields, and raises change notifications only when a value really changes. It
 * keeps flow in mL/h, mg/kg/hr and μg/kg/min consistent through a single factor derived from agent
 * amount, volume and body weight. PatientInfo carries patient fields for display.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace usp
{
    /// <summary>
    /// ポンプの状態。順序に意味がある (STOP より上は流量あり、FASTFWD 以上は早送り・ボーラス)
    /// </summary>
    public enum EN_PSTAT
    {
        /// <summary>
        /// Values run from UNUSE 0 to STOP 7, then INJECT 8, FASTFWD 9, HOB 10 and HFB 11.
        /// StatNames is indexed by these numbers, so inserting a member means inserting its name at
        /// the same position.
        /// </summary>
        UNUSE, NOENTRY, NOPORT, PORTOPEN, DETECT, PRIMING, STANDBY, STOP,
        INJECT, START = INJECT, RUN = INJECT,
        FASTFWD, HOB, HFB
    }

    public enum EN_PUMPTYPE
    {
        TE, TE371, TE352, TE332, TE161, TE131,
        CSP, CSP100, CSP110, CSP120,
        JMS, JMSSP120, JMSSP520,
        NIPRO, NPRSP01,
        TSS
    }

    /// <summary>
    /// ポンプ一覧の行とポンプ画面のデータバインド用
    /// </summary>
    public class PumpInfo : INotifyPropertyChanged
    {
        public enum EN_TYPE { COM, TCP }

        // EN_PSTAT の順 (START, RUN は INJECT と同じ)
        static readonly string[] StatNames = { "未使用", "未登録", "ポート使用不可", "通信待機中", "検出", "プライミング", "スタンバイ", "停止", "注入中", "早送り", "HOB", "HFB" };

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Equal values raise no event, so bindings refresh only on real changes.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            if (Equals(field, value)) return;
            field = value;
            NotifyPropertyChanged(name);
        }

        EN_PSTAT _pumpStat;
        string _pumpStatStr, _portName, _pumpTypeStr, _pumpID, _agentName, _unitName;
        double _pumpFlow, _pumpAccum, _cFlow, _agentDose, _agentVolume, _bodyWeight, _migPkgPmin, _mgPkgPhr;
        EN_PUMPTYPE _pumpType;

        public EN_PSTAT PumpStat { get => _pumpStat; set => Set(ref _pumpStat, value); }
        public string PumpStatStr { get => _pumpStatStr; set => Set(ref _pumpStatStr, value); }
        public double PumpFlow { get => _pumpFlow; set => Set(ref _pumpFlow, value); }
        public double PumpAccum { get => _pumpAccum; set => Set(ref _pumpAccum, value); }
        /// <summary>流量欄の値 (入力値またはポンプの流量)</summary>
        public double CFlow { get => _cFlow; set => Set(ref _cFlow, value); }
        // object so that PumpInfo loads without WPF (the tests run it under Mono)
        object _pumpClass;
        /// <summary>
        /// The setter raises no PropertyChanged, and neither does PortType below.
        /// </summary>
        public SPump PumpClass { get => (SPump)_pumpClass; set => _pumpClass = value; }
        public int PortType { get; set; }
        public string PortName { get => _portName; set => Set(ref _portName, value); }
        public EN_PUMPTYPE PumpType { get => _pumpType; set => Set(ref _pumpType, value); }
        public string PumpTypeStr { get => _pumpTypeStr; set => Set(ref _pumpTypeStr, value); }
        public string PumpID { get => _pumpID; set => Set(ref _pumpID, value); }
        public string AgentName { get => _agentName; set => Set(ref _agentName, value); }
        public double AgentDose { get => _agentDose; set => Set(ref _agentDose, value); }
        public double AgentVolume { get => _agentVolume; set => Set(ref _agentVolume, value); }
        public string UnitName { get => _unitName; set => Set(ref _unitName, value); }
        public double BodyWeight { get => _bodyWeight; set => Set(ref _bodyWeight, value); }
        /// <summary>μg/kg/min</summary>
        public double MigPkgPmin { get => _migPkgPmin; set => Set(ref _migPkgPmin, value); }
        /// <summary>mg/kg/hr</summary>
        public double MgPkgPhr { get => _mgPkgPhr; set => Set(ref _mgPkgPhr, value); }

        /// <summary>
        /// Any PumpStat outside 0–11 throws IndexOutOfRangeException here.
        /// </summary>
        internal void UpdatePumpStatStr() => PumpStatStr = StatNames[(int)PumpStat];
        /// <summary>
        /// Sets only the text; PumpStat itself is left unchanged.
        /// </summary>
        internal void SetPumpStatErr() => PumpStatStr = StatNames[(int)EN_PSTAT.NOPORT];

        // 流量 1 mL/h あたりの mg/kg/hr (濃度 mg/mL ÷ 体重 kg)。容量か体重が無ければ 0
        double DosePerFlow => (AgentVolume > 0 && BodyWeight > 0) ? AgentDose / AgentVolume / BodyWeight : 0.0;

        /// <summary>
        /// Example: agent 50 in 50 mL at 50 kg gives a factor of 0.02, so CalcFromFlow(5) sets
        /// MgPkgPhr to 0.1 and MigPkgPmin to 0.1 × 1000 / 60 ≈ 1.667.
        /// </summary>
        internal void CalcFromFlow(double flow)
        {
            CFlow = flow;
            MgPkgPhr = flow * DosePerFlow;
            MigPkgPmin = flow * DosePerFlow * 1000 / 60;
        }
        internal void CalcFromMigPkgPmin(double v)
        {
            MigPkgPmin = v;
            // CFlow must be set before MgPkgPhr, which is recomputed from it; with a factor of 0
            // both become 0 instead of dividing. Example: 1.667 × 60 / 1000 / 0.02 ≈ 5 mL/h.
            CFlow = (DosePerFlow > 0) ? v * 60 / 1000 / DosePerFlow : 0.0;
            MgPkgPhr = CFlow * DosePerFlow;
        }
        internal void CalcFromMgPkgPhr(double v)
        {
            MgPkgPhr = v;
            // Example: 0.1 / 0.02 = 5 mL/h, then 5 × 0.02 × 1000 / 60 ≈ 1.667 μg/kg/min.
            CFlow = (DosePerFlow > 0) ? v / DosePerFlow : 0.0;
            MigPkgPmin = CFlow * DosePerFlow * 1000 / 60;
        }
        /// <summary>
        /// Only stores the weight; the dose fields stay stale until RecalcFromFlow reapplies the
        /// current CFlow.
        /// </summary>
        internal void SetBodyWeight(double kg) => BodyWeight = kg;
        internal void RecalcFromFlow() => CalcFromFlow(CFlow);
    }

    /// <summary>
    /// 患者情報 (メイン画面のステータスバーに表示)
    /// </summary>
    public class PatientInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Unlike PumpInfo.Set, every assignment notifies, even when the value is unchanged.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        string _id, _name;
        int _sex, _age;
        double _height, _weight;

        public string ID { get => _id; set => Set(ref _id, value); }
        public string Name { get => _name; set => Set(ref _name, value); }
        /// <summary>1:男 2:女 0:不明</summary>
        public int Sex { get => _sex; set { Set(ref _sex, value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SexStr))); } }
        /// <summary>
        /// Any value other than 1 or 2 shows as empty. The Sex setter raises this property's change
        /// too, since SexStr has no setter of its own.
        /// </summary>
        public string SexStr => (Sex == 1) ? "男" : ((Sex == 2) ? "女" : "");
        public int Age { get => _age; set => Set(ref _age, value); }
        public double Height { get => _height; set => Set(ref _height, value); }
        public double Weight { get => _weight; set => Set(ref _weight, value); }
    }
}
