/*
 * Decodes three reply frames from another pump model, with payloads of 18, 22 and 47 bytes, and
 * keeps state across them because later frames depend on what the type-0 frame reported. Type 0
 * sets run state, flow and a TCI-mode flag and, in TCI mode, the predicted and effect-site
 * concentrations. Type 1 combines those with age, weight and target concentration to update TCI
 * figures on the pump. Type 2 is decoded only outside TCI mode and gives flow either directly or
 * from a weight-based dose. The base Recv stores each payload in RcvBuf at offsets 0, 18 and 40
 * for GetDispItem.
 */
using CaltetiaCtrls;
using System;
using System.Windows;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace usp
{
    /// <summary>
    /// TE-371ポンプ専用の受信データ管理クラス
    /// </summary>
    class TE371Data : TEData
    {
        /// <summary>
        /// TCI concentrations: Ct is the target from type-1 frames; Cp and Ce are the predicted
        /// blood and effect-site values from type-0 frames, used together when type 1 arrives.
        /// </summary>
        private double TciCt;
        private double TciCp;
        private double TciCe;
        /// <summary>
        /// Run state, flow and accumulated volume are carried from the type-0 frame into the later
        /// frame that reports them to the pump.
        /// </summary>
        private double pmpFlow;
        private EN_PSTAT pmpStat;
        private double pmpAccum;
        /// <summary>
        /// isTciMode mirrors bit 1 of the latest mode byte and gates types 1 and 2; isPreTciMode
        /// holds the previous mode so SetTciAgent runs only on a change; isTciStart latches when
        /// TCI infusion begins and is never cleared here.
        /// </summary>
        private bool isTciMode;
        private bool isTciStart;
        private bool isPreTciMode;
        /// <summary>
        /// Cleared after the first weight-based-mode prompt, so the question is asked at most once
        /// per instance.
        /// </summary>
        private bool is1stPumpMode = true;
        private string PreStatus;

        internal TE371Data(TEPump p)
            : base(p)
        {
            p.SetPumpType(EN_PUMPTYPE.TE371, "TE-371", null);
            RcvLen = new int[] { 18, 22, 47 };
            RcvBuf = new byte[18+22+47];
        }

        internal override byte Recv(byte[] bin)
        {
            byte ret = base.Recv(bin);
            if (ret != 0)
            {
                return ret;
            }
            if (nSub == 0)  // 01H コマンド・サブコマンド（情報他）
            {
                var b10 = bin[10];
                isTciMode = ((b10 & 0x02) != 0);
                var b = bin[9];
                // As the 動作状態 table reads it: 1 running, 2 priming, 3 standby, 4 bolus.
                pmpStat = (b == 0x01) ? EN_PSTAT.RUN : ((b == 0x02) ? EN_PSTAT.PRIMING : ((b == 0x03) ? EN_PSTAT.STANDBY : ((b == 0x04) ? EN_PSTAT.FASTFWD : EN_PSTAT.STOP)));
                // Mode bit 2 selects the flow scale, 0.01 when set and 0.1 otherwise, the same
                // rule the 投与速度 display uses.
                pmpFlow = Cal.Bin2Dbl((((b10 & 0x04) != 0) ? 0.01 : 0.1), bin[21], bin[22]);
                if (isTciMode)
                {
                    // Entering TCI mode calls SetTciAgent with true once, and leaving it calls it
                    // with false once.
                    if (!isPreTciMode)
                    {
                        isPreTciMode = true;
                        pump.SetTciAgent(pump.AgentCbx, true);
                    }
                    // Starts TCI flow tracking on the first frame where the pump object still
                    // shows STOP but the device reports a state ordered after STOP in EN_PSTAT.
                    if (pump.PumpStat == EN_PSTAT.STOP && pmpStat > EN_PSTAT.STOP && !isTciStart)
                    {
                        isTciStart = true;
                        pump.InitTciFlow();
                    }
                    // Outside TCI mode these three values keep their old values until a type-2
                    // frame replaces pmpAccum.
                    TciCp = Cal.Bin2Dbl(0.1, bin[15], bin[16]);
                    TciCe = Cal.Bin2Dbl(0.1, bin[17], bin[18]);
                    pmpAccum = Cal.Bin2Dbl(0.1, bin[19], bin[20]);
                }
                else if (isPreTciMode)
                {
                    isPreTciMode = false;
                    pump.SetTciAgent(pump.AgentCbx, false);
                }
                return 1;
            }
            if (nSub == 1)  // 01H コマンド・サブコマンド（情報A）
            {
                if (isTciMode)  // TCIモード
                {
                    // Age and weight are read high byte first as plain integers with no scale,
                    // unlike the 0.1-scaled weight of type-2 frames.
                    pmpAge = (bin[24] << 8) + bin[25];
                    pmpWeight = (bin[26] << 8) + bin[27];
                    if (pmpAge > 0 && pmpAge != pump.PumpAge)
                    {
                        pump.PumpAge = pmpAge;
                    }
                    if (pmpWeight > 0 && pmpWeight != pump.PumpWeight)
                    {
                        pump.PumpWeight = pmpWeight;
                    }
                    TciCt = Cal.Bin2Dbl(0.1, bin[28], bin[29]);
                    // Mean-flow tracking is fed only after isTciStart latches; it pairs the
                    // preceding type-0 values with this frame's Ct.
                    if (isTciStart)
                    {
                        pump.SetTciMeanFlow(pmpFlow, pmpAccum, TciCt, TciCp, TciCe);
                    }
                    pump.SetPumpStatFlowAccumTci(pmpStat, pmpFlow, pmpAccum);
                    string msg = string.Format("Ct: {0:f1}, Cp: {1:f1}, Ce: {2:f1}", TciCt, TciCp, TciCe);
                    if (msg != PreStatus)
                    {
                        pump.PumpTciInfo = PreStatus = msg;
                    }
                }
                // Returns 2 for every type-1 frame, even outside TCI mode, where nothing is
                // decoded.
                return 2;
            }
            // Type-2 frames are skipped in TCI mode, where types 0 and 1 already report flow.
            if (nSub == 2 && !isTciMode)   // 01H コマンド・サブコマンド（情報B、他）
            {
                string msg;
                // Byte 33, stored as RcvBuf[65], is the rate-unit code; by the 投与速度単位 table, 4 is
                // the weight-based mode.
                if (bin[33] == 4)
                {
                    // Prompts when the pump is in weight-based mode with a syringe-state value of
                    // 20 or more but the selected agent has another unit. The dialog runs in
                    // Task.Run, so Recv returns without waiting, and a Yes answer replaces the
                    // agent.
                    if (is1stPumpMode && bin[16] >= 20 && !pump.CurrentAgent.AgentUnitName.Equals("mg/kg/hr"))
                    {
                        is1stPumpMode = false;
                        Task.Run(() =>
                        {
                            if (MessageBox.Show("ポンプでは mg/kg/hrモードが選択されています．\r\n投与薬剤をプロポフォールに変更しますか",
                                "設定エラー", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                pump.SetNewAgent(new CaltetiaAgent("0106?ﾌﾟﾛﾎﾟﾌｫｰﾙ,500,50,mg/kg/hr,0.1"));
                            }
                        });
                    }
                    double d33 = Cal.Bin2Dbl(0.01, bin[34], bin[35]);
                    double d37 = Cal.Bin2Dbl(0.01, bin[30], bin[31]);
                    pmpWeight = Cal.Bin2Dbl(0.1, bin[37], bin[38]);
                    // Flow in ml/hr is weight × dose ÷ concentration, e.g. 50.0 kg × 2.00 mg/kg/hr
                    // ÷ 10.00 mg/ml = 10.0 ml/hr.
                    pmpFlow = pmpWeight * d33 / d37;
                    pmpAccum = Cal.Bin2Dbl(0.1, bin[40], bin[41]);
                    if (pmpWeight > 0 && pmpWeight != pump.PumpWeight)
                    {
                        pump.PumpWeight = pmpWeight;
                    }
                    msg = d33.ToString() + " mg/kg/hr,  [" + d37.ToString() + "mg/1ml]";
                }
                else
                {
                    // In plain rate mode, bytes 34–35 already hold the flow in 0.1 steps.
                    pmpFlow = Cal.Bin2Dbl(0.1, bin[34], bin[35]);
                    pmpAccum = Cal.Bin2Dbl(0.1, bin[40], bin[41]);
                    msg = "ml/hr";
                }
                // Outside TCI mode, this is where run state, flow and volume reach the pump, using
                // the pmpStat set by the last type-0 frame.
                pump.SetPumpStatFlowAccum(pmpStat, pmpFlow, pmpAccum);
                if (msg != PreStatus)
                {
                    pump.PumpTciInfo = PreStatus = msg;
                }
            }
            return 0;
        }

        internal override List<DispItem> GetDispItem()
        {
            TE371Data TEd = this;
            List<DispItem> lst = new List<DispItem>();
            lst.Add(new DispItem("PumpType", pump.PumpItem.PumpTypeStr));
            lst.Add(new DispItem("バージョン", RcvBuf[0].ToString()));
            lst.Add(new DispItem("動作状態", Cal.Num2Str(RcvBuf[1], "停止|注入中|プライミング|スタンバイ|ボーラス実行中")));
            lst.Add(new DispItem("動作モード", Cal.Bit2Str(RcvBuf[2] & 0x0F, "モード選択|TCI|mg/kg/h|mL/h")));
            lst.Add(new DispItem("警報状態", Cal.Bit2Str(RcvBuf[3] << 8 | RcvBuf[4], "シリンジ外れ|残量警報|押子／クラッチ警報|バッテリー低下警報|閉塞警報|KOR運転中|押子／クラッチ状態のモニタ|開始忘れ警報|識別タグ状態モニタ")));
            lst.Add(new DispItem("閉塞設定", Cal.Num2Str(RcvBuf[5], "||300|500|800")));
            lst.Add(new DispItem("TCI予測血中濃度", Cal.Bin2DblStr(0.1, RcvBuf[7], RcvBuf[8])));
            lst.Add(new DispItem("TCI効果部位濃度", Cal.Bin2DblStr(0.1, RcvBuf[9], RcvBuf[10])));
            lst.Add(new DispItem("TCI積算量", Cal.Bin2DblStr(1.0, RcvBuf[11], RcvBuf[12])));
            lst.Add(new DispItem("投与速度", Cal.Bin2DblStr((((RcvBuf[2] & 0x04) != 0) ? 0.01 : 0.1), RcvBuf[13], RcvBuf[14])));
            // Bit 1 of the mode byte switches this field from a 0.1-scaled volume to hours and
            // minutes, one byte each.
            lst.Add(new DispItem("積算/TCI経過時間", ((RcvBuf[2] & 0x02) == 0x00) ? Cal.Bin2DblStr(0.1, RcvBuf[16], RcvBuf[17]) : RcvBuf[16].ToString() + "h" + RcvBuf[17].ToString() + "m"));
            lst.Add(new DispItem("薬剤名", Cal.ConvBin2Char(RcvBuf, 18, 16)));
            // Offsets 18–39 are the type-1 payload and 40–86 the type-2 payload, so weight appears
            // twice, once raw and once scaled by 0.1.
            lst.Add(new DispItem("年齢", Cal.Bin2DblStr(1.0, RcvBuf[34], RcvBuf[35])));
            lst.Add(new DispItem("体重", Cal.Bin2DblStr(1.0, RcvBuf[36], RcvBuf[37])));
            lst.Add(new DispItem("TCI目標血中濃度", Cal.Bin2DblStr(0.1, RcvBuf[38], RcvBuf[39])));
            lst.Add(new DispItem("シリンジメーカ", Cal.ConvBin2Char(RcvBuf, 40, 8)));
            lst.Add(new DispItem("シリンジ状態", Cal.Num2Str(RcvBuf[48] / 10, "シリンジ未検出|10mL|20mL|30mL||50mL")));
            lst.Add(new DispItem("薬剤量単位", Cal.Num2Str(RcvBuf[61], "||mg/mL")));
            lst.Add(new DispItem("薬剤濃度", Cal.Bin2DblStr(0.01, RcvBuf[62], RcvBuf[63])));
            lst.Add(new DispItem("投与速度単位", Cal.Num2Str(RcvBuf[65], "mL/h||||mg/kg/h|||mL/h+予定量")));
            lst.Add(new DispItem("投与速度", Cal.Bin2DblStr((((RcvBuf[2] & 0x04) != 0) ? 0.01 : 0.1), RcvBuf[66], RcvBuf[67])));
            lst.Add(new DispItem("体重", Cal.Bin2DblStr(0.1, RcvBuf[69], RcvBuf[70])));
            lst.Add(new DispItem("積算量", Cal.Bin2DblStr(0.1, RcvBuf[72], RcvBuf[73])));
            lst.Add(new DispItem("ボーラス流量", Cal.Bin2DblStr(0.1, RcvBuf[75], RcvBuf[76])));
            lst.Add(new DispItem("予定量", Cal.Bin2DblStr(0.1, RcvBuf[85], RcvBuf[86])));
            TEd.lstItems = lst;
            return lstItems;
        }
    }
}
