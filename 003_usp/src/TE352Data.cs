/*
 * Decodes the two reply frames of one pump model. A type-0 frame carries 8 payload bytes: run
 * state, flow and accumulated volume. A type-1 frame carries 22 bytes: dose mode, dose, weight and
 * drug figures. The base class Recv checks each frame and copies its payload into RcvBuf, type 0
 * at offset 0 and type 1 at offset 8. This Recv then pushes live values to the pump object, and
 * GetDispItem later labels every field from that buffer.
 */
using CaltetiaCtrls;
using System.Collections.Generic;

namespace usp
{
    /// <summary>
    /// TE-352ポンプ専用の受信データ管理クラス
    /// </summary>
    class TE352Data : TEData
    {
        /// <summary>
        /// Last mode and dose text written to the pump; PumpTciInfo is set only when a new frame
        /// yields different text.
        /// </summary>
        private string PreStatus;

        internal TE352Data(TEPump p)
            : base(p)
        {
            p.SetPumpType(EN_PUMPTYPE.TE352, "TE-352", null);
            // Payload length for each sub-command, checked against every frame by the base Recv;
            // the buffer holds both payloads back to back, 8 + 22 = 30 bytes.
            RcvLen = new int[] { 8, 22 };
            RcvBuf = new byte[8+22];
        }

        internal override byte Recv(byte[] bin)
        {
            // A non-zero result means the base rejected the frame (no buffer, bad sub-command or
            // wrong length), so nothing is decoded.
            byte ret = base.Recv(bin);
            if (ret != 0)
            {
                return ret;
            }
            if (nSub == 0)  // 01H コマンド・サブコマンド（情報他）
            {
                // The high nibble of the first payload byte is the run state: 1 is RUN, 2 is
                // PRIMING, 3 is STANDBY and anything else is STOP.
                byte b8 = (byte)(bin[8] >> 4 & 0x0f);
                EN_PSTAT est = (b8 == 0x01) ? EN_PSTAT.RUN : ((b8 == 0x02) ? EN_PSTAT.PRIMING : ((b8 == 0x03) ? EN_PSTAT.STANDBY : EN_PSTAT.STOP));
                // Flow and accumulated volume are two-byte values scaled by 0.1.
                pump.SetPumpStatFlowAccum(est, Cal.Bin2Dbl(0.1, bin[9], bin[10]), Cal.Bin2Dbl(0.1, bin[11], bin[12]));
                return 1;
            }
            if (nSub == 1)  // 01H コマンド・サブコマンド（情報A）
            {
                // The mode code arrives as 0x60 to 0x63 and indexes the mode text table, e.g. 0x61
                // gives index 1; any other byte drops the frame without touching the pump.
                int tcim = bin[12] - 0x60;
                if (tcim < 0 || tcim > 3)
                {
                    return 0;
                }
                pmpWeight = Cal.Bin2Dbl(0.1, bin[13], bin[14]);
                // A zero weight is treated as unset, and only a changed value is written to the
                // pump.
                if (pmpWeight > 0 && pmpWeight != pump.PumpWeight)
                {
                    pump.PumpWeight = pmpWeight;
                }
                double dose = Cal.Bin2Dbl(0.01, bin[10], bin[11]);
                double drugamnt = Cal.Bin2Dbl(0.1, bin[15], bin[16]);
                double solvol = Cal.Bin2Dbl(0.1, bin[18], bin[19]);
                string pumpmsg = UspConst.TE3x_Mode[tcim];
                // Index 0 shows the mode text alone; other modes prefix the dose and append drug
                // amount over solution volume, e.g. "2.5 <mode>, [500mg/50ml]".
                if (tcim > 0)
                {
                    pumpmsg = dose.ToString() + " " + pumpmsg + ", [" + drugamnt.ToString() + "mg/" + solvol.ToString() + "ml]";
                }
                if (pumpmsg != PreStatus)
                {
                    pump.PumpTciInfo = PreStatus = pumpmsg;
                }
            }
            // The type-1 path also ends here, returning the same 0 as a valid frame of any other
            // handled kind.
            return 0;
        }

        internal override List<DispItem> GetDispItem()
        {
            TE352Data TEd = this;
            List<DispItem> lst = new List<DispItem>();
            lst.Add(new DispItem("PumpType", pump.PumpItem.PumpTypeStr));
            // Labels read RcvBuf by payload offset: bytes 0–7 come from the type-0 frame and bytes
            // 8–29 from type-1, so RcvBuf[12] is the same mode byte Recv reads as bin[12].
            lst.Add(new DispItem("動作状態", Cal.Num2Str(RcvBuf[0] >> 4 & 0x0F, "停止|運転中|プライミング|スタンバイ")));
            lst.Add(new DispItem("シリンジ状態", Cal.Num2Str(RcvBuf[0] & 0x0F, "シリンジ無し|5mL|10mL|20mL|30mL|50mL|||KyLkシリンジ無し|KyLk5mL|KyLk10mL|KyLk20mL|KyLk30mL|KyLk50mL")));
            lst.Add(new DispItem("流量", Cal.Bin2DblStr(0.1, RcvBuf[1], RcvBuf[2])));
            lst.Add(new DispItem("積算量", Cal.Bin2DblStr(0.1, RcvBuf[3], RcvBuf[4])));
            lst.Add(new DispItem("警報状態", Cal.Bit2Str(RcvBuf[5] << 8 | RcvBuf[6],
                                                     "シリンジ外れ|残量警報|クラッチ外れ警報|押子外れ警報|電池電圧低下警報|閉塞警報|キーオープンレート運転中|開始忘れ警報|押子状態のモニタ|メンテナンスタイマ||バッテリ異常|閉塞モニタL|閉塞モニタM|閉塞モニタH|警報音鳴動")));
            lst.Add(new DispItem("電源情報", Cal.Num2Str(RcvBuf[7] >>4 & 0x0F, "バッテリ駆動|AC/DC駆動")));
            lst.Add(new DispItem("バッテリ情報", Cal.Num2Str(RcvBuf[7] & 0x0F, "残量0|残量1|残量2|残量3|残量4|残量5")));
            // 0xEE and 0xFF in the high byte mark a setting that is not set or unlimited, and they
            // are checked before any scaling.
            lst.Add(new DispItem("予定量", (RcvBuf[8] == 0xEE) ? ("設定無") : ((RcvBuf[8] == 0xFF) ? "無限大" : Cal.Bin2DblStr(0.1, RcvBuf[8], RcvBuf[9]))));
            lst.Add(new DispItem("投与量", Cal.Bin2DblStr(0.01, RcvBuf[10], RcvBuf[11])));
            lst.Add(new DispItem("投与単位", Cal.Num2Str(RcvBuf[12]-0x60, "mL/h|μg/kg/min|mg/kg/h|DIPRIVAN-mg/kg/h")));
            lst.Add(new DispItem("体重", Cal.Bin2DblStr(0.1, RcvBuf[13], RcvBuf[14])));
            lst.Add(new DispItem("薬剤量", Cal.Bin2DblStr(0.1, RcvBuf[15], RcvBuf[16])));
            lst.Add(new DispItem("薬剤量単位", Cal.Num2Str(RcvBuf[17], "|||mg")));
            lst.Add(new DispItem("溶液量", Cal.Bin2DblStr(0.1, RcvBuf[18], RcvBuf[19])));
            lst.Add(new DispItem("シリンジメーカー", (RcvBuf[21] == 0x01) ? ("テルモ") : ((RcvBuf[21] == 0x0A) ? "ゼネカ" : "")));
            lst.Add(new DispItem("閉塞設定", Cal.Num2Str(RcvBuf[22], "|||L300||M500|||H800")));
            TEd.lstItems = lst;
            return lstItems;
        }
    }
}
