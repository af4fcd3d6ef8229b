/*
 * Parses one OBX row according to its value type. A numeric (NM) row is looked up by the first
 * component of its observation ID in CaltetiaEnv.ItemUnit, then converted, given a unit code and
 * merged into the list shared by the whole message. String (ST) rows without a unit become alarm
 * text. Unknown codes, values listed in HL7.InvalidValues and other value types leave the list
 * unchanged. Components are split with HL7.FieldSeparators[1], so the message header must have
 * been read first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaltetiaCtrls;

namespace ObneRen {
    /// <summary>
    /// OBXセグメントのクラスです
    /// </summary>
    public class OBX {
        public string ValueType { get; }
        public string ObserveID { get; }
        public string ObserveValue { get; }
        public string ObserveUnit { get; }
        public string ObserveRange { get; }
        public string ObserveStatus { get; }
        public string AlarmText { get; private set; }
        private string caltetiaCode;
        private string caltetiaName;
        private double caltetiaValue;
        /// <summary>
        /// 512 is the unit used when neither the item table nor the row supplies one.
        /// </summary>
        private uint caltetiaUnit = 512u;
        private CaltetiaItemUnit   caltetiaItemUnit;
        private bool isPairedData;          //  項目名の後にスラッシュ|　ペアになるデータ　SBP/DBPや%SpO2 | P
        private int subIndex;               //  sub indexが付くもの

        /// <summary>
        /// OBXセグメント１行に相当する文字列を分解、記録する命令
        /// </summary>
        /// <param name="fields"></param>
        public OBX(string[] fields, List<CaltetiaNumData> lstData) {
            ValueType = fields[2];
            ObserveID = fields[3];
            ObserveValue = fields[5];
            ObserveUnit = fields[6];
            ObserveRange = fields[7];
            ObserveStatus = fields[8];
            if (ValueType == "NM") {
                // When ParseNM rejects the row, the object still keeps its raw fields but adds
                // nothing to lstData.
                if (!ParseNM()) { return; }
                //  同じ測定名のデータが既にある場合は、そのデータの位置に追加する。デバイスが違う、単位が違うといった異常パターンを無視する機能の追加はしない。
                var pData = lstData.Find((nm) => { return nm.Item.Equals(caltetiaName); });
                if (pData == null) {
                    lstData.Add(new CaltetiaNumData(caltetiaName, caltetiaUnit, caltetiaValue, subIndex) { isPaired = isPairedData });
                } else if (isPairedData) {     // SBP/DBP のようなデータはサブインデックスにセット 
                    pData.Data[subIndex] = new CaltetiaFloat(caltetiaValue);
                }
            } else if (ValueType == "ST") {
                ParseST();  //  要らない情報かもしれないけど、想定データがあったので作成
            } else if (ValueType == "CE") {
                ParseCE();  //  想定データが見つかっていないので、やってない。
            } else if (ValueType == "CWE") {
                ParseCWE();  //  想定データが見つかっていないので、やってない。
            }
        }
        private bool ParseNM() {
            if (HL7.InvalidValues != null && HL7.InvalidValues.Contains(ObserveValue)) { //　BPの未接続値が -1000
                return false;       //  無効値 ( "-1000"等（　- Infinty　） ) の場合はコンストラクタを抜ける。
            }
            string[] id = ObserveID.Split(HL7.FieldSeparators[1]); // Filed.Format = "^"　区切り文字
            caltetiaCode = id[0];                       //　項目名は複数ある可能性もあるが、標準コードの場合はトップ１つしか見ない
            if (!CaltetiaEnv.ItemUnit.ContainsKey(caltetiaCode)) {
                return false;       //  辞書にない項目は無効として捨てる
            }
            caltetiaItemUnit = CaltetiaEnv.ItemUnit[caltetiaCode];
            caltetiaName = caltetiaItemUnit.Item;
            var tmp = caltetiaName.Split('|');           //  ペアの場合は項目名と "|" 以降のサブインデックス指定（s / d）に分ける
            if (tmp.Length > 1) {
                caltetiaName = tmp[0];
                isPairedData = true;
                // A suffix starting with s gives 1, with d gives 2 and with anything else gives 0;
                // case is ignored.
                subIndex = (tmp[1].ToLower()[0] == 's') ? 1 : (tmp[1].ToLower()[0] == 'd') ? 2 : 0;
            }
            caltetiaValue = caltetiaItemUnit.Trans(ObserveValue);    //　単位換算

            //　ユニット決定
            caltetiaUnit = 512u;
            // Precedence: the table's unit unless it is 0 or 512, then the row's unit field,
            // otherwise 512.
            if (caltetiaItemUnit.Unit != 512u && caltetiaItemUnit.Unit != 0u) {
                caltetiaUnit = caltetiaItemUnit.Unit;
            }
            else if (!string.IsNullOrEmpty(ObserveUnit)) {
                tmp = ObserveUnit.Split(HL7.FieldSeparators[1]);      //　単位コード（OID）または省略形文字列
                if (uint.TryParse(tmp[0], out caltetiaUnit)) {  //　OIDで単位が決まっている場合には使う
                    // Example: 0x00040220 becomes 0x0220, keeping only the low 16 bits.
                    caltetiaUnit &= 0xffff;  //　最上位のコード体系識別部分を消す
                }
                else {  //　無い場合は省略形文字列から解釈する。
                    caltetiaUnit = CaltetiaCtrls.Const.UnitCode(tmp[0]);
                }
            }
            return true;
        }

        private bool ParseST() {
            //　本装置の仕様にアラート用の ST メッセージがある
            if (string.IsNullOrEmpty(ObserveUnit)) {     //　単位がしていされていないSTは文字情報なのでテキストとみなす。
                // Only ST rows with an empty unit field become alarms. ST rows with a unit keep
                // AlarmText null and are ignored by HL7's alarm lists.
                AlarmText = ObserveValue;
                var tmp = ObserveID.Split(HL7.FieldSeparators[1]);
                CaltetiaEnv.Log("ST Alarm: code: " + tmp[0] + " text: " + AlarmText);
            }
            return true;
        }
        private bool ParseCE() {
            return true;
        }
        private bool ParseCWE() {
            return true;
        }
    }
}
