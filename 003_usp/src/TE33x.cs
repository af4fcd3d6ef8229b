/*
 * Three TEData subclasses, one per pump model, each set the pump type and receive-buffer sizes in
 * the constructor, decode incoming bytes in Recv, and turn RcvBuf into labelled display rows in
 * GetDispItem. Recv always hands the packet to base.Recv first and then branches on nSub.
 * Sub-packet 0 yields run state, flow and accumulated amount, pushed through
 * pump.SetPumpStatFlowAccum; for TE332Data, sub-packet 1 also yields weight and a mode
 * description. GetDispItem reads RcvBuf, which the code here only sizes, and stores the built list
 * in lstItems as well as returning it.
 */
using System.Collections.Generic;

namespace usp
{
    //--------------- TE-332S
    class TE332Data : TEData
    {
        /// <summary>
        /// Last mode description written to pump.PumpTciInfo; it starts null, so the first decoded
        /// description is written.
        /// </summary>
        string PreStatus;

        internal TE332Data( TEPump p ) : base( p )
        {
            p.SetPumpType( EN_PUMPTYPE.TE332, @"TE-332S" );
            // Two expected receive lengths, 13 then 9; RcvBuf holds 22 bytes, their sum, which
            // covers index 21, the highest one GetDispItem reads.
            RcvLen  = new int [2] { 13, 9 };
            RcvBuf  = new byte[22];
	    }

        internal override byte Recv( byte[] bin )
        {
            base.Recv( bin );

            if ( nSub == 0 ) {       // Event 21 Response Packet
                // Status byte 1 maps to START, 2 to FASTFWD and 4 to STANDBY, as the 動作状態
                // table reads it; any other value, including 0, is treated as STOP.
                int preStat = bin[13] == 1 ? (int)EN_PSTAT.START : ( bin[13] == 2 ? (int)EN_PSTAT.FASTFWD : ( bin[13] == 4 ? (int)EN_PSTAT.STANDBY : (int)EN_PSTAT.STOP ) );
                // Flow is taken from bytes 9–10 and accumulated amount from bytes 11–12, both with
                // scale 0.1.
                pump.SetPumpStatFlowAccum( (EN_PSTAT)preStat, Cal.Bin2Dbl( 0.1, bin[9], bin[10] ), Cal.Bin2Dbl( 0.1, bin[11], bin[12] ) );
                // Only this branch returns 1; sub-packet 1 and any other nSub fall through to 0.
                return 1;
            }
            else if ( nSub == 1 ) {  // Event20 Response Packet
                int mode = bin[16];
                // Modes above 3 are rejected before UspConst.TE3x_Mode is indexed, which leaves
                // weight and TCI info untouched.
                if ( mode > 3 )
                    return 0;

                pmpWeight = Cal.Bin2Dbl( 0.1, bin[10], bin[11] );
                // A zero or negative weight is ignored, and an unchanged weight is not reassigned.
                if ( pmpWeight > 0.0 && pmpWeight != pump.PumpWeight )
                    pump.PumpWeight = pmpWeight;

                double vol   = Cal.Bin2Dbl( 0.01, bin[8], bin[9] );
                double rate  = Cal.Bin2Dbl( 0.1, bin[12], bin[13] );
                double scAmt = Cal.Bin2Dbl( 0.1, bin[14], bin[15] );
                string mdStr = UspConst.TE3x_Mode[mode];
                // Mode 0 shows the table text alone; other modes put the volume before it and rate
                // and amount after it, e.g. vol 1.5, rate 50, scAmt 50 gives "1.5 <mode>,
                // [50mg/50ml]".
                if ( mode != 0 )
                    mdStr = vol + " " + mdStr + ", [" + rate + "mg/"+scAmt+"ml]";

                // Assigning only on change keeps PumpTciInfo from being rewritten with the same
                // string on every packet.
                if ( mdStr != PreStatus )
                    pump.PumpTciInfo = PreStatus = mdStr;
            }

            return 0;
        }

        internal override List<DispItem> GetDispItem()
        {
            List<DispItem> lst = new List<DispItem>();
            lst.Add( new DispItem( @"PumpType", pump.PumpItem.PumpTypeStr ) );
            lst.Add( new DispItem( @"バージョン", RcvBuf[0].ToString() ) );
            lst.Add( new DispItem( @"流量", Cal.Bin2DblStr( 0.1, RcvBuf[1], RcvBuf[2] ) ) );
            lst.Add( new DispItem( @"積算量", Cal.Bin2DblStr( 0.1, RcvBuf[3], RcvBuf[4] ) ) );
            lst.Add( new DispItem( @"動作状態", Cal.Num2Str( RcvBuf[5], "停止|注入中|早送り||スタンバイ" ) ) );
            lst.Add( new DispItem( @"モデル仕様", Cal.Bit2Str( RcvBuf[6] & 1, "LCD仕様" ) ) );
            // Integer division maps the raw byte in steps of ten, e.g. 20 becomes 2, and 25 also
            // becomes 2.
            lst.Add( new DispItem( @"シリンジ状態", Cal.Num2Str( RcvBuf[7]/10, "シリンジ無し|10mL|20mL|30mL||50mL" ) ) );
            lst.Add( new DispItem( @"警報状態", Cal.Bit2Str( RcvBuf[9], "シリンジ外れ|残量警報|押子／クラッチ警報|バッテリー低下警報|閉塞警報||押子／クラッチ状態のモニタ|開始忘れ警報" ) ) );
            lst.Add( new DispItem( @"シリンジメーカー", Cal.Num2Str( RcvBuf[10], "|テルモ|||ニプロ|ジェイエムエス|トップ" ) ) );
            lst.Add( new DispItem( @"閉塞設定", Cal.Num2Str( RcvBuf[11], "||300|500|800" ) ) );
            lst.Add( new DispItem( @"閉塞モニタ", Cal.Num2Str( RcvBuf[12], "消灯|L点灯|L,M点灯|L,M,H点灯" ) ) );
            lst.Add( new DispItem( @"投与量", Cal.Bin2DblStr( 0.01, RcvBuf[13], RcvBuf[14] ) ) );
            lst.Add( new DispItem( @"体重", Cal.Bin2DblStr( 0.1, RcvBuf[15], RcvBuf[16] ) ) );
            lst.Add( new DispItem( @"薬剤量", Cal.Bin2DblStr( 0.1, RcvBuf[17], RcvBuf[18] ) ) );
            lst.Add( new DispItem( @"溶液量", Cal.Bin2DblStr( 0.1, RcvBuf[19], RcvBuf[20] ) ) );
            lst.Add( new DispItem( @"投与単位", Cal.Num2Str( RcvBuf[21], "mL/h|μg/kg/min|mg/kg/h|DIPRIVAN-mg/kg/h" )) );
            lstItems = lst;
            return lstItems;
        }

    }   // END of "TE332Data"

    //---------------- TE-161S/TE-171S
    class TE161Data : TEData
    {
        /// <summary>
        /// Single-section layout: one expected length of 17 and a 17-byte RcvBuf.
        /// </summary>
        internal TE161Data( TEPump p ) : base( p )      // TE-161S/171Sはオリジナルプロトコル
        {
            p.SetPumpType( EN_PUMPTYPE.TE161, @"TE-161S/171" );
            RcvLen  = new int[1]{ 17 };
            RcvBuf  = new byte[17];
	    }

        internal override byte Recv( byte[] bin )
        {
            base.Recv( bin );

            if ( nSub == 0 ) {
                // Unlike TE332Data there is no STANDBY case: only 1 and 2 are mapped and every
                // other value becomes STOP, while accumulated amount comes from four bytes, 17–20,
                // instead of two.
                int preStat = bin[21] == 1 ? (int)EN_PSTAT.START : ( bin[21] == 2 ? (int)EN_PSTAT.FASTFWD : (int)EN_PSTAT.STOP );
                pump.SetPumpStatFlowAccum( (EN_PSTAT)preStat, Cal.Bin2Dbl( 0.1, bin[11], bin[12] ), Cal.Bin2Dbl( 0.1, bin[17], bin[18], bin[19], bin[20] ) );
            }

            // Returns 0 in every case, including sub-packet 0.
            return 0;
        }

        internal override List<DispItem> GetDispItem()
        {
            List<DispItem> lst = new List<DispItem>();
            lst.Add( new DispItem( @"PumpType", pump.PumpItem.PumpTypeStr ) );
            // The three version bytes are packed into one integer, e.g. 1, 2, 3 gives 65536 + 512
            // + 3 = 66051.
            lst.Add( new DispItem( @"バージョン", ((RcvBuf[0]<<16)+(RcvBuf[1]<<8)+RcvBuf[2]).ToString() ) );
            lst.Add( new DispItem( @"流量", Cal.Bin2DblStr( 0.1, RcvBuf[3], RcvBuf[4] ) ) );
            lst.Add( new DispItem( @"予定量", Cal.Bin2DblStr( 0.1, RcvBuf[5], RcvBuf[6], RcvBuf[7], RcvBuf[8] ) ) );
            lst.Add( new DispItem( @"積算量", Cal.Bin2DblStr( 0.1, RcvBuf[9], RcvBuf[10], RcvBuf[11], RcvBuf[12] ) ) );
            lst.Add( new DispItem( @"動作状態", Cal.Num2Str( RcvBuf[13], "停止|運転中|早送り" ) ) );
            lst.Add( new DispItem( @"注入モード", Cal.Bit2Str( RcvBuf[14] & 1, "ガンマ注入モード" ) ) );
            // Byte 15 as high byte and byte 16 as low byte form one 16-bit alarm word, which is
            // passed to Bit2Str with nine labels.
            lst.Add( new DispItem( @"警報状態", Cal.Bit2Str( (RcvBuf[15]<<8)+RcvBuf[16], "気泡警報|閉塞警報|ドア警報|流量異常警報|フリーフロー警報|バッテリ電圧低下|完了|開始忘れ警報|プローブ接続" ) ) );
            lstItems = lst;
            return lstItems;
        }
    }   // END of "TE161Data"

    //---------------- TE-131S
    class TE131Data : TEData
    {
        /// <summary>
        /// Same shape as TE161Data but with 16 bytes, since there is no injection-mode byte; the
        /// alarm bytes move to 14–15.
        /// </summary>
        internal TE131Data( TEPump p ) : base( p )      // TE-131Sはオリジナルプロトコル
        {
            p.SetPumpType( EN_PUMPTYPE.TE131, @"TE-131" );
            RcvLen  = new int[1]{ 16 };
            RcvBuf  = new byte[16];
	    }

        internal override byte Recv( byte[] bin )
        {
            base.Recv( bin );
            if ( nSub == 0 ) {
                // Decoding matches TE161Data byte for byte, including status at offset 21 and the
                // four-byte accumulation.
                int preStat = bin[21] == 1 ? (int)EN_PSTAT.START : ( bin[21] == 2 ? (int)EN_PSTAT.FASTFWD : (int)EN_PSTAT.STOP );
                pump.SetPumpStatFlowAccum( (EN_PSTAT)preStat, Cal.Bin2Dbl( 0.1, bin[11], bin[12] ), Cal.Bin2Dbl( 0.1, bin[17], bin[18], bin[19], bin[20] ) );
            }

            return 0;
        }

        internal override List<DispItem> GetDispItem()
        {
            List<DispItem> lst = new List<DispItem>();
            lst.Add( new DispItem( @"PumpType", pump.PumpItem.PumpTypeStr ) );
            lst.Add( new DispItem( @"バージョン", ((RcvBuf[0]<<16)+(RcvBuf[1]<<8)+RcvBuf[2]).ToString() ) );
            lst.Add( new DispItem( @"流量", Cal.Bin2DblStr( 0.1, RcvBuf[3], RcvBuf[4] ) ) );
            lst.Add( new DispItem( @"予定量", Cal.Bin2DblStr( 0.1, RcvBuf[5], RcvBuf[6], RcvBuf[7], RcvBuf[8] ) ) );
            lst.Add( new DispItem( @"積算量", Cal.Bin2DblStr( 0.1, RcvBuf[9], RcvBuf[10], RcvBuf[11], RcvBuf[12] ) ) );
            lst.Add( new DispItem( @"動作状態", Cal.Num2Str( RcvBuf[13], "停止|運転中|早送り" ) ) );
            lst.Add( new DispItem( @"警報状態", Cal.Bit2Str( (RcvBuf[14]<<8)+RcvBuf[15], "気泡混入警報|閉塞警報|ドア警報|空液警報|流量異常警報|フリーフロー警報|バッテリ警報|輸液完了|開始忘れ警報" ) ) );
            lstItems = lst;
            return lstItems;
        }

    }   // END of "TE131Data"
}
