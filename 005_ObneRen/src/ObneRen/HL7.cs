/*
 * Parses one HL7 message, a CR-separated string of segments, into MSH, PID, PV1, OBR and OBX
 * objects. Numeric observations are collected into lstData, and alarm texts are read from the OBX
 * rows. The constructor first takes the delimiters from the characters after "MSH" and stores them
 * in the static FieldSeparators. The segment classes and OBX then read those delimiters, so the
 * header must be handled before any other segment. Static Ack* settings shape the reply that MSH
 * builds. A static timestamp kept from the previous message filters out stale or repeated OBX
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Xml;
using CaltetiaCtrls;

namespace ObneRen {
    public class HL7 {
        private const char   EOL = '\r';
        /// <summary>
        /// Tried in order by TryParseExact. The first two accept an offset suffix. The last parses
        /// a bare time, which AssumeLocal gives the local offset.
        /// </summary>
        private static readonly string[] TIMESTAMP_FORMATS = { // 受信時刻文字列のフォーマット列挙用（タイムゾーン対策）
            "yyyyMMddHHmmsszzz",
            "yyyyMMddHHmmssfffzzz",
            "yyyyMMddHHmmss"
        };
        
        private const string MSH_SEG = "MSH";
        private const string PID_SEG = "PID";
        private const string PV1_SEG = "PV1";
        private const string OBR_SEG = "OBR";
        private const string OBX_SEG = "OBX";
        /// <summary>
        /// Shared by every instance and overwritten by each parsed header. Index 0 splits fields
        /// and index 1 splits components in OBX.
        /// </summary>
        public static char[] FieldSeparators = { '|', '^', '~', '\\', '&' }; //  HL7 標準デリミタ文字配列

        public MSH msh = null;
        public PID pid = null;
        public PV1 pv1 = null;
        public OBR obr = null;
        public List<OBX> obx = new List<OBX>();
        public List<CaltetiaNumData> lstData = new List<CaltetiaNumData>();
        private static DateTimeOffset dtoPrevTime = DateTimeOffset.MinValue;   //  前回フレームの監視時刻 ( フレームごとに HL7 を作るので static )
        /// <summary>
        /// Read by MSH. When the array has more than one element, element 0 sets the field count of
        /// the ACK header line.
        /// </summary>
        public static int[] AckLength { get; set; } = null;
        /// <summary>
        /// AckText is copied from MSH only when this value is above zero.
        /// </summary>
        public static int AckMode { get; set;  } = 0;
        public static string AckMsgType { get; set; } = "ACK";
        public static string AckAppName { get; set; } = null;
        public static string AckFacility { get; set; }  = null;
        public static string AckMsaMessage { get; set; }  = null;
        /// <summary>
        /// OBX NM values equal to any of these strings are dropped before unit conversion.
        /// </summary>
        public static string[] InvalidValues = null;
        /// <summary>
        /// ACK応答文字列を格納
        /// </summary>
        public string AckText { get; private set; }
        public List<CaltetiaNumData> CaltetiaDataList {
            get { return lstData; }
        }
        /// <summary>
        /// Builds a new list on every access, in OBX order, and skips rows without alarm text.
        /// </summary>
        public List<string> CaltetiaAlarmList {
            get {
                var lstAlarm = new List<string>();
                obx.ForEach((x) => {
                    if (!string.IsNullOrEmpty(x.AlarmText)) {
                        lstAlarm.Add(x.AlarmText);
                    }
                });
                return lstAlarm;
            }
        }
        public IEnumerable<string> CaltetiaAlarms {
            get {
                foreach (var obx in obx) {
                    if (!string.IsNullOrEmpty(obx.AlarmText)) {
                        yield return obx.AlarmText;     //  IEnumerable<string>
                    }
                }
            }
        }

        /// <summary>
        ///  HL7文字列 ( \rで分割された一つのセグメント文字列シーケンス ) を渡すコンストラクタ
        /// </summary>
        /// <param name="str"></param>
        public HL7(string str) {
            //    分割された各セグメントからパラメータ取り込み
            string[] lines = str.Split(EOL);
            if (lines.Length == 0 || lines[0].IndexOf(MSH_SEG) < 0) {
                CaltetiaEnv.Log($"Message Header is not start MSH");
                CaltetiaEnv.Log("[" + lines[0] + "]");
                return; //  MSHで始まっていない場合は終了　（　処理できない　）
            }
            // Example: for a header starting "MSH|^~\&", pos is 3, and the next five characters
            // become the field, component, repetition, escape and subcomponent delimiters.
            int pos = lines[0].IndexOf(MSH_SEG) + MSH_SEG.Length;   //  " 3文字目"に続くデリミタ文字列を記録する
            if (lines[0].Length < pos + FieldSeparators.Length) {
                CaltetiaEnv.Log($"Message Header has no delimiters");
                CaltetiaEnv.Log("[" + lines[0] + "]");
                return; //  デリミタ文字が揃っていない場合は終了　（　処理できない　）
            }
            for (int i = 0; i < FieldSeparators.Length; i++) {
                FieldSeparators[i] = lines[0][i + pos];    
            }

            //    TimeStamp thinning
            DateTimeOffset dto = DateTimeOffset.Now;
            DateTimeOffset dtoTick = DateTimeOffset.MinValue;
            foreach (var l in lines) {
                var field = l.Split(FieldSeparators[0]);           //  '|' で分割　
                // Segments with fewer than ten fields are skipped. This keeps the unguarded
                // indexes read by the segment classes (at most 9) in range.
                if (field.Length < 10) {
                    continue;
                }
                switch (field[0].Trim()) {
                    case MSH_SEG:
                        msh = new MSH(field);
                        if (!String.IsNullOrEmpty(msh.TimeStamp)) {
                            // dto is the message time. If the header time is empty or matches none
                            // of the formats, dto stays the current time, and OBX rows are
                            // compared against now.
                            if (!DateTimeOffset.TryParseExact(msh.TimeStamp, TIMESTAMP_FORMATS, CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeLocal, out dto)) {
                                dto = DateTimeOffset.Now; 
                            }
                        }
                        if (AckMode > 0 && !string.IsNullOrEmpty(msh.AckText)) {
                            AckText = msh.AckText;
                        }
                        break;
                    case PID_SEG:
                        pid = new PID(field);
                        break;
                    case PV1_SEG:
                        pv1 = new PV1(field);
                        break;
                    case OBR_SEG:
                        obr = new OBR(field);
                        break;
                    case OBX_SEG:
                        // Only rows with a time in field 14 are filtered, and rows without one are
                        // always kept. An unparseable row time counts as the message time, which
                        // gives a zero difference.
                        if (field.Length > 14 && !string.IsNullOrEmpty(field[14])) {
                            var ts = field[14];
                            if (!string.IsNullOrEmpty(ts)) {
                                if (!DateTimeOffset.TryParseExact(ts, TIMESTAMP_FORMATS, CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeLocal, out dtoTick)) {
                                    dtoTick = dto;
                                }
                            }
                            // Example: a message at 12:00:10 with a row at 12:00:05 gives 5
                            // seconds, and the row is dropped. A row later than the message gives
                            // a negative value and is kept, unless it equals the previous
                            // message's last row time.
                            var sec = (dto - dtoTick).TotalSeconds;
                            if (sec > 4.0 ||        //  現在時刻との差が4秒を超える場合、4秒以下でも前回の監視時刻と同じ場合は　表示対象外とする。
                                dtoTick == dtoPrevTime
                                ) { continue; }
                        }
                        // The OBX constructor merges NM values into lstData itself, so a skipped
                        // row adds neither an OBX nor any data.
                        obx.Add(new OBX(field, lstData));
                        break;
                    default:
                        break;
                }
            }
            // 次回フレーム受信時に表示するかどうかの判定用
            if (dtoTick > dtoPrevTime) {
                dtoPrevTime = dtoTick;
            }
        }

        /// <summary>
        /// XML 文字列から HL7 オブジェクトを生成する（未実装）
        /// </summary>
        /// <param name="xml"></param>
        public HL7(XmlElement xml) {
        }
    }
}
