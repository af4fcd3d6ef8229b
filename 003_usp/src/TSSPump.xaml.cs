/*
 * Drives one network pump linked to a TSSClient connection. A timer requests the basic status
 * every RequestInterval ticks, and replies arrive either directly or inside rack XML. Each reply
 * updates the status, flow, volume, weight and dose-unit text. The server detaching the client, or
 * no reply for over twenty ticks, marks the pump disconnected.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace usp
{
    /// <summary>
    /// TSSPump.xaml の相互作用ロジック
    /// ネットワーク型ポンプ（TSSServerへのTCP接続，単体またはRAC経由）
    /// </summary>
    public partial class TSSPump : SPump
    {
        internal string CH;
        internal string ClientIP;
        internal string DeviceID;
        /// <summary>
        /// Null until the server links a connection to this pump; while it is null, OnTimer sends
        /// nothing and the connection menu items are disabled.
        /// </summary>
        internal TSSClient tssc;
        internal string GetNetListResult { get; private set; } = "";

        /// <summary>
        /// Set only from basic-status replies, which are at least 34 bytes long, so GetDispItem may
        /// index up to byte 33.
        /// </summary>
        private byte[] _replyData;
        /// <summary>
        /// Holds the last dose-unit text applied, so PumpTciInfo is reassigned only when it
        /// changes.
        /// </summary>
        private string _preStatus;

        public TSSPump()
        {
            InitializeComponent();
            SetPumpType(EN_PUMPTYPE.TSS, "TSS");
            this.DataContext = this;
            this.Loaded += (o, e)
                => AgentCbx.SelectedItem = CurrentAgent;
        }

        /// <summary>
        /// 24桁のデバイスIDなら DeviceID とその14-23文字目を PumpID に．それ以外は usp.txt のポンプID
        /// </summary>
        internal void SetPumpID(string id)
        {
            // A null id has no length and takes the else branch, leaving PumpID null; DeviceID
            // keeps any earlier value.
            if (id?.Length == 24)
            {
                DeviceID = id;
                PumpItem.PumpID = id.Substring(14, 10);
            }
            else
            {
                PumpItem.PumpID = id;
            }
        }

        internal override void Init()
        {
            base.Init();
            // TSSServer に接続してきたポンプと結び付くまで待機
            PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
            SetPumpStatus(EN_PSTAT.PORTOPEN);
        }

        internal override bool Open()
        {
            // Resets the silence counter so that a stale count does not disconnect the pump on its
            // first request after reopening.
            ElapseTime = 0;
            PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
            return true;
        }

        internal override void Disconnected()
        {
            SetPumpStatFlowAccum(EN_PSTAT.NOPORT, 0, 0);
            PumpItem.SetPumpStatErr();
        }

        internal override async void OnTimer()
        {
            // A NOPORT pump sends nothing and keeps the status text that Disconnected set.
            if (PumpStat == EN_PSTAT.NOPORT) return;
            this.PumpItem.UpdatePumpStatStr();
            // 接続待ち
            if (tssc == null) return;

            // JMSPumpと同じく，要求のタイミングで20ティックを超えて応答がなければ切断
            if (++ElapseTime % RequestInterval != 0) return;
            // ElapseTime counts ticks since the last reply and is reset by RecvCmdData; the first
            // request tick past 20 disconnects instead of sending.
            if (ElapseTime > 20)
            {
                Disconnected();
                ElapseTime = 0;
                return;
            }
            try
            {
                TSSRecvData r = await tssc.SendTcpCmd(this, 0x01, 0x0000);     // 基本動作状態
                // A null result returns without resetting ElapseTime, so continued silence still
                // reaches the timeout.
                if (r == null) return;
                if (r.IsValid)
                    RecvCmdData(r.Data);
                else
                    SetInfoMessage(r.ErrMessage, 2000);
            }
            catch (Exception ex)
            {
                CaltetiaCtrls.CaltetiaEnv.Log("TSSPump: 送信エラー " + ex.Message);
            }
        }

        /// <summary>
        /// CMD応答（基本動作状態）
        /// </summary>
        internal void RecvCmdData(byte[] cmd)
        {
            ElapseTime = 0;
            var d = new TSSRecvData(cmd);
            if (!d.IsBasicStatus) return;
            _replyData = cmd;

            // Example: an upper nibble of 3 gives PRIMING; values above 5 keep the current state.
            EN_PSTAT pstat = d.State switch
            {
                0 => EN_PSTAT.STOP,
                1 => EN_PSTAT.INJECT,
                2 => EN_PSTAT.STANDBY,
                3 => EN_PSTAT.PRIMING,
                4 => EN_PSTAT.HOB,
                5 => EN_PSTAT.HFB,
                _ => PumpStat,
            };
            SetPumpStatFlowAccum(pstat, d.Flow, d.Volume);

            // A weight of 0, which TSSRecvData uses for weight function off, keeps the last known
            // weight.
            if (d.Weight > 0 && d.Weight != PumpWeight)
                PumpWeight = d.Weight;

            string unitName = d.DoseUnit switch
            {
                0x04 => "μg/kg/min",
                0x08 => "mg/kg/hr",
                _ => "ml/hr",
            };
            // Example: DoseUnit 0x04 with DoseRate 1.5 gives "1.5 μg/kg/min"; unit 0 gives plain
            // "ml/hr", and other unlisted units also read ml/hr.
            if (d.DoseUnit != 0)
                unitName = d.DoseRate + " " + unitName;
            if (unitName != _preStatus)
                PumpTciInfo = _preStatus = unitName;
        }

        /// <summary>
        /// RACのチャネル情報（LIFECHK）
        /// </summary>
        internal void RecvXmlData(XElement ch)
        {
            ElapseTime = 0;
            // A channel without a CMD element only refreshes the timeout; invalid Base64 makes
            // Convert.FromBase64String throw FormatException.
            if (ch.Element("CMD") is XElement cmd)
                RecvCmdData(Convert.FromBase64String(cmd.Value));
        }

        /// <summary>
        /// 通信環境設定はRACが保持している
        /// </summary>
        internal async Task<List<TssNetInfo>> GetPumpNetList()
        {
            // Requires tssc to be set; a null list is reported as a failure in GetNetListResult.
            var list = await tssc.GetRacNetList();
            GetNetListResult = (list == null) ? "ネットワーク情報の取得に失敗しました" : "ネットワーク情報を取得しました";
            return list;
        }

        internal override ContextMenu MakePumpContextMenu()
        {
            var cm = base.MakePumpContextMenu();
            cm.Items.Add(new Separator());
            // Items are disabled without a client; the first dialog receives this pump and the
            // second receives the client itself.
            cm.Items.Add(MakeMenuItem("通信設定(_N)", tssc != null, (o, e) => new TSSSettingDlg(this).ShowDialog()));
            cm.Items.Add(MakeMenuItem("ラック通信設定(_R)", tssc != null, (o, e) => new TSSSettingDlg(tssc).ShowDialog()));
            cm.Items.Add(MakeMenuItem("ラック通信環境情報(_S)", tssc != null, async (o, e) => await tssc.GetRacSetting()));
            return cm;
        }

        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Rebuilt on every opening, so the enabled state follows the current tssc.
            this.ContextMenu = MakePumpContextMenu();
        }

        internal override string GetRecvMessage()
        {
            return tssc?.RecvMessage ?? "";
        }

        internal override List<DispItem> GetDispItem()
        {
            // Null until a basic-status reply has arrived.
            if (_replyData == null)
                return null;
            byte[] d = _replyData;
            // Reads a big-endian three-byte value. Example: bytes 00 04 D2 at offset 16 give 1234,
            // shown as flow "12.34".
            int b3(int i) => (d[i] << 16) + (d[i + 1] << 8) + d[i + 2];
            // Empty slots in the name lists fall back to the number, so syringe code 1 shows "1".
            // The unit list places its names at 0, 4 and 8 to match DoseUnit.
            return new List<DispItem>()
            {
                new DispItem("PumpType", PumpItem.PumpTypeStr),
                new DispItem("PumpID", PumpItem.PumpID),
                new DispItem("DeviceID", DeviceID),
                new DispItem("CH", CH),
                new DispItem("ソフトウェアバージョン", ((d[5] << 8) + d[6]).ToString("X4")),
                new DispItem("動作状態", (d[7] >> 4).Num2Str("停止|開始|スタンバイ|プライミング|Hands On Bolus|Hands Free Bolus")),
                new DispItem("アラーム", b3(10).Bit2Str("電源遮断予告|通信途絶|完了|閉塞|シリンジ外れ|押子外れ|スライダー外れ|シリンジ筒部検出|残量|||||停電||AC電源検出|流量未設定|流量/予定量判定|予定量未設定|バッテリ|開始忘れ|圧力|保守タイマー|バッテリ交換時期/故障")),
                new DispItem("使用電源", ((d[13] >> 4) & 0x03).Num2Str("バッテリ|AC")),
                new DispItem("バッテリ残量", d[13] & 0x0F),
                new DispItem("閉塞圧", (d[14] & 0x03).Num2Str("0%|25%|50%|75%")),
                new DispItem("シリンジ", ((int)d[15]).Num2Str("なし||5mL|10mL|20mL|30mL|50/60mL")),
                new DispItem("流量", b3(16), 0.01),
                new DispItem("積算量", b3(19), 0.01),
                new DispItem("予定量", b3(22), 0.1),
                new DispItem("投与量", b3(25), 0.01),
                new DispItem("投与単位", ((int)d[28]).Num2Str("ml/hr||||μg/kg/min||||mg/kg/hr")),
                new DispItem("体重", (d[29] << 8) + d[30], 0.1),
                new DispItem("希釈", b3(31), 0.01),
            };
        }
    }
}
