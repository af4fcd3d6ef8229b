/*
 * Segment classes that copy fields from an HL7 line into read-only properties. The line has
 * already been split on the field delimiter, and each field is read by its position in that array,
 * with index 0 being the segment name. Fields beyond the unguarded indexes are read only when the
 * array is long enough. MSH also builds the acknowledgement reply from the static settings and
 * delimiters on HL7, so it depends on HL7 having set FieldSeparators first.
 */
using System;
using System.Linq;
using CaltetiaCtrls;

namespace ObneRen {
    //  全部は実装しない。MSH,PID,PV1,OBR の前半を抜粋する。
    //
    /// <summary>
    /// MSHセグメントのクラスです
    /// </summary>
    public class MSH {
        public string SendAppName { get; }
        public string SendFacilityName { get; }
        public string RecvAppName { get; }
        public string RecvFacilityName { get; }
        public string TimeStamp { get; }
        public string MessageType { get; }
        public string MsgCtrlID { get; }
        public string Separators;
        public string VersionID { get; }
        public string CharSet { get; }
        public string CharSetMan { get; }
        /// <summary>
        /// Ack応答用の MSH/MSA 文字列を返す 
        /// </summary>
        public string AckText { get; }
        private const char   EOL = '\r';

        public MSH(string[] fields) {
            // For MSH the split puts the encoding characters at index 1, so each index is one less
            // than the HL7 field number; for example, index 6 is MSH-7, the message time.
            this.Separators = fields[1];
            this.SendAppName = fields[2];
            this.SendFacilityName = fields[3];
            this.RecvAppName = fields[4];
            this.RecvFacilityName = fields[5];
            this.TimeStamp = fields[6];
            this.MessageType = fields[8];
            this.MsgCtrlID = fields[9];
            if (fields.Length > 11) {
                this.VersionID = fields[11];
            }
            if (fields.Length > 17) {
                this.CharSet = fields[17];
            }
            if (fields.Length > 19) {
                this.CharSetMan = fields[19];
            }
            // The ACK header reuses the incoming fields, trimmed or padded to len. Padding entries
            // stay null and are joined as empty fields.
            int len = fields.Length;
            if (HL7.AckLength?.Length > 1) {
                len = HL7.AckLength[0];
            }
            string[] ackFields = new string[len];
            Array.Copy(fields, ackFields, Math.Min(len, fields.Length));
            // Sender and receiver are swapped. Our side comes from AckAppName and AckFacility, or
            // from the incoming receiver when those are unset, and the incoming sender becomes the
            // receiver.
            ackFields[2] = HL7.AckAppName ?? RecvAppName;
            ackFields[3] = HL7.AckFacility ?? RecvFacilityName;
            ackFields[4] = SendAppName;
            ackFields[5] = SendFacilityName;
            ackFields[8] = HL7.AckMsgType;
            ackFields[9] = MsgCtrlID;
            string st = HL7.FieldSeparators[0].ToString();
            // Example with '|' as delimiter and control ID 123: the header line, a CR, then
            // "MSA|AA|123", with AckMsaMessage appended as one more field when set, and a final
            // CR.
            AckText = string.Join(st, ackFields) + EOL + string.Join(st, "MSA", "AA", MsgCtrlID);
            if (!string.IsNullOrEmpty(HL7.AckMsaMessage)) {
                AckText += st + HL7.AckMsaMessage;
            }
            AckText += '\r';
        }
    }
    /////////////////////////////////////////////////////
    /// <summary>
    /// PIDセグメントのクラスです
    /// </summary>
    public class PID {
        public string PatientID { get; }
        public string PatientName { get; }
        public string PatientBirth { get; }
        public string PatientSex { get; }
        /// <summary>
        /// HL7 only calls this with at least ten fields, so indexes up to 8 are in range.
        /// </summary>
        public PID(string[] fields) {
            this.PatientID = fields[2];
            this.PatientName = fields[5];
            this.PatientBirth = fields[7];
            this.PatientSex = fields[8];
        }
    }
    /////////////////////////////////////////////////////
    /// <summary>
    /// PVセグメントのクラスです
    /// </summary>
    public class PV1 {
        public string PatientClass { get; }
        public string WardRoom { get; }
        public string Doctor { get; }
        public string PatientType { get; }
        public PV1(string[] fields) {
            this.PatientClass = fields[2]; //　おそらくICU I , 救急 E , 中央手術室 C ,　HCU　H
            this.WardRoom = fields[3];
            this.Doctor = fields[7];
            // Index 18 is read only when present, because the ten-field minimum does not guarantee
            // it.
            if (fields.Length > 18) {
                this.PatientType = fields[18];
            }
        }
    }
    /////////////////////////////////////////////////////
    /// <summary>
    /// OBRセグメントのクラスです
    /// </summary>
    public class OBR {
        public string ExampleCode { get; }
        public string ObserveTimeStamp { get; }     //  計測時刻
        public OBR(string[] fields) {
            this.ExampleCode = fields[3];       //  データセット名
            this.ObserveTimeStamp = fields[6];  
        }
    }
}
