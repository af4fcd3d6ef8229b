/*
 * Base class for decoding pump replies. Recv checks a received frame, records its sequence,
 * command and sub-command bytes, and copies the payload after the 8-byte header into a per-model
 * buffer at an offset fixed by the sub-command. Subclasses set RcvLen and RcvBuf in their
 * constructors, call this Recv first, and decode only when it returns 0. Subclasses also fill
 * lstItems in GetDispItem, while OnRecvError and GetRecvMessage turn error flags and the raw
 * buffer into log and display text.
 */
using CaltetiaCtrls;
using System;
using System.Collections.Generic;

namespace usp
{
    /// <summary>
    /// TPiの受信データを管理するクラス
    /// </summary>
    class TEData
    {
        internal TEPump pump;
        protected byte nCmd;
        protected byte nSub;
        protected byte nSeq;
        /// <summary>
        /// Age and weight as last read from frames, kept so subclasses can compare them with the
        /// pump's current values.
        /// </summary>
        protected int pmpAge;
        protected double pmpWeight;
        /// <summary>
        /// Header length: payload byte n of a frame is bin[n + 8].
        /// </summary>
        protected const int OFFS = 8;
        internal byte[] RcvBuf;
        /// <summary>
        /// Expected payload length per sub-command; its length is also the number of sub-commands
        /// accepted.
        /// </summary>
        protected int[] RcvLen;
        internal List<DispItem> lstItems = null;

        internal TEData(TEPump p)
        {
            pump = p;
        }

        internal virtual byte Recv(byte[] bin)
        {
            // A frame of exactly 8 bytes gives len 0 and passes this check; it is later rejected
            // unless some RcvLen entry is 0.
            int len = bin.Length - OFFS;
            if (len < 0)
            {
                CaltetiaEnv.Log("受信データが短すぎます");
                return 255;
            }
            // Header bytes 5–7 are stored before the remaining checks, so they reflect even a
            // frame that is then rejected.
            nSeq = bin[5];
            nCmd = bin[6];
            nSub = bin[7];
            if (RcvBuf == null)
            {
                CaltetiaEnv.Log("受信データ用バッファが確保されていません");
                return 255;
            }
            if (nSub >= RcvLen.Length)
            {
                CaltetiaEnv.Log("サブコマンドの範囲が不正です");
                return 255;
            }
            if (len != RcvLen[nSub])
            {
                CaltetiaEnv.Log("受信データ長が不正です");
                return 255;
            }
            // Payloads sit back to back in sub-command order, e.g. with lengths {18, 22, 47},
            // sub-command 2 lands at offset 40.
            int pos = (nSub == 0) ? 0 : ((nSub == 1) ? RcvLen[0] : ((nSub == 2) ? RcvLen[0] + RcvLen[1] : 0));
            Array.Copy(bin, OFFS, RcvBuf, pos, len);
            return 0;
        }

        public virtual void OnRecvError(byte err1, byte err2)
        {
            CaltetiaEnv.Log("通信エラーが発生しました．");
            string errstr = null;
            string[] errstr1 = { "ニブル反転エラー", "ニブル分割エラー", "フェーズエラー", "パリティーエラー", "オーバーランエラー", "フレーミングエラー" };
            // Bits are tested from the lowest upward, one per name, e.g. err1 = 0x05 logs the
            // first and third names; bits 6 and 7 have no name and are ignored.
            foreach (string str in errstr1)
            {
                if ((err1 & 0x01) == 0x01)
                {
                    errstr = errstr + str + " ";
                }
                err1 >>= 1;
            }
            // errstr stays null when no named bit is set, so nothing is logged.
            if (errstr != null)
            {
                CaltetiaEnv.Log("Error: " + errstr);
            }
            errstr = null;
            string[] errstr2 = { "コマンド識別不能", "コマンド実行不可", "ショートメッセージ", "ロングメッセージ" };
            // Only the low four bits of err2 have names; higher bits are ignored.
            foreach (string str in errstr2)
            {
                if ((err2 & 0x01) == 0x01)
                {
                    errstr = errstr + str + " ";
                }
                err2 >>= 1;
            }
            if (errstr != null)
            {
                CaltetiaEnv.Log("Error: " + errstr);
            }
        }

        /// <summary>
        /// 画面表示用の受信データを16進数文字列で作成
        /// </summary>
        /// <returns>作成した文字列</returns>
        public virtual string GetRecvMessage()
        {
            if (RcvBuf != null)
            {
                // Produces hyphen-separated hex pairs, e.g. "01-2A-FF".
                return BitConverter.ToString(RcvBuf);
            }
            return "-- no data --";
        }

        /// <summary>
        /// ポンプ情報画面表示用の文字列リストを作成
        /// </summary>
        /// <returns>文字列リスト</returns>
        internal virtual List<DispItem> GetDispItem()
        {
            // Null until a subclass has built the list.
            return lstItems;
        }
    }
}
