/*
 * Parses one comma-separated dose-sequence line into named steps of dose and duration. It then
 * converts each step's dose into a pump flow through a factor built from the agent's unit,
 * concentration and body weight.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace usp
{
    /// <summary>
    /// 連続投与プロトコル ([SEQ] の1行: 名前,薬剤,単位,投与量:秒,投与量:秒,...)
    /// </summary>
    public class AgentSequence
    {
        public string Name { get; } = "----";
        /// <summary>null なら薬剤指定なし</summary>
        public string AgentName { get; }
        public string AgentUnitName { get; }
        public List<SeqAgentDose> SeqDose { get; } = new List<SeqAgentDose>();

        /// <summary>終了マーカー</summary>
        public AgentSequence() { }

        /// <summary>
        /// Example: "S1,,μg/kg/min,0.5:300,1" gives Name "S1", a null AgentName and the steps (0.5,
        /// 300 s) and (1, 0 s); unparsable numbers become 0.
        /// </summary>
        public AgentSequence(string str)
        {
            var arr = str.Split(',');
            Name = arr[0].Trim();
            if (arr.Length > 1 && arr[1].Trim().Length > 0) AgentName = arr[1].Trim();
            if (arr.Length > 2 && arr[2].Trim().Length > 0) AgentUnitName = arr[2].Trim();
            for (int i = 3; i < arr.Length; i++) {
                var ds = arr[i].Split(':');
                double.TryParse(ds[0], out double dose);
                int sec = 0;
                if (ds.Length > 1) int.TryParse(ds[1], out sec);
                SeqDose.Add(new SeqAgentDose() { Dose = dose, ReqTime = sec });
            }
        }

        /// <summary>
        /// 投与量から流量を求める (CSPump.SeqStartBtn_Click と同じ換算)
        /// </summary>
        public void CalcSeqFlow(CaltetiaCtrls.CaltetiaAgent agent, double weight)
        {
            string un = agent.AgentUnitName;
            // Uses the agent's unit, not AgentUnitName: 0.06 turns μg/min into mg/h and 60 turns
            // mg/min into mg/h. Example: μg/kg/min, 50 kg, volume 50 and dose 50 give 3, so a step
            // dose of 2 gives flow 6.
            double flrate = (un == "μg/kg/min" ? 0.06 : un == "mg/kg/min" ? 60.0 : 1.0) * weight * agent.AgentVolume / agent.AgentDose;
            foreach (var d in SeqDose) {
                d.Flow = flrate * d.Dose;
                // Flow's setter raises no event, so the notification is sent here.
                d.NotifyPropertyChanged("Flow");
            }
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// 連続投与の1ステップ
    /// </summary>
    public class SeqAgentDose : INotifyPropertyChanged
    {
        public double Dose { get; set; }
        public double Flow { get; set; }
        /// <summary>秒</summary>
        public int ReqTime { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
