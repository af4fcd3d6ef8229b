/*
 * Holds static constants and lookups shared by the controls: ASCII control bytes, a hex parse
 * style, base-36 digits, a Shift_JIS encoding, a table from numeric unit codes to unit strings,
 * and command, item-attribute, menu, registry and mutex names. The one piece of data the methods
 * read is UnitCodeList, which UnitName searches by key and UnitCode searches by value. Some unit
 * strings hold <sup> and <sub> markup, and a lookup by string must include it exactly; for
 * example, 0x05C0 is "m<sup>2</sup>". The same string can sit under more than one code, as ""
 * does.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace CaltetiaCtrls
{
    #region 定数

    /// <summary>
    /// MetaChartにしか利用できない機能の定数群
    /// </summary>
    public static class Const
    {
        /// <summary>
        /// Standard ASCII control codes. STX, ETX, CR and LF match the default StxEtx and EOL bytes
        /// in CaltetiaComm.
        /// </summary>
        public const byte SOH = 0x01;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte EOT = 0x04;
        public const byte HT = 0x09;
        public const byte RS = 0x1E;
        public const byte LF = 0x0A;
        public const byte CR = 0x0D;

        /// <summary>
        /// HexNumber takes bare hex digits with surrounding white space but no "0x" prefix, so "1F"
        /// parses to 31 and "0x1F" throws.
        /// </summary>
        public const System.Globalization.NumberStyles HEX_STYLE
                = System.Globalization.NumberStyles.HexNumber;

        /// <summary>
        /// A character's index is its digit value, so NumChars[35] is 'Z'.
        /// </summary>
        public const string NumChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static char Num36Char(int n, char wildValue = '-')
        {
            // Digits run 0 to 35; anything outside that range gives wildValue instead, for example
            // 10 gives 'A' and 36 gives '-'.
            return (0 <= n && n < NumChars.Length) ? NumChars[n] : wildValue;
        }

        /// <summary>
        /// As a static readonly field, the encoding is looked up once, when Const is first used.
        /// </summary>
        public static readonly System.Text.Encoding SJIS = System.Text.Encoding.GetEncoding("Shift_JIS");

        // ユニットコードの一覧
        public static Dictionary<uint, string> UnitCodeList = new Dictionary<uint, string>()
        {
            { 0x0001, "" },
            { 0x0002, "/" },
            { 0x0200, "" },
            { 0x0220, "%" },
            { 0x0240, "ppth" },
            { 0x0260, "ppm" },
            { 0x02A0, "ppb" },
            { 0x02C0, "ppt" },
            { 0x0360, "mol/mol" },
            { 0x03E0, "pH" },
            { 0x0400, "drop" },
            { 0x0420, "rbc" },
            { 0x0440, "beat" },
            { 0x0460, "breath" },
            { 0x0480, "cell" },
            { 0x04A0, "cough" },
            { 0x04C0, "sigh" },
            { 0x04E0, "%PCV" },
            { 0x0500, "m" },
            { 0x0511, "cm" },
            { 0x0512, "mm" },
            { 0x0513, "μm" },
            { 0x0560, "in" },
            { 0x0592, "ml/m<sup>2</sup>" },
            { 0x05A0, "/m" },
            { 0x05B2, "/mm" },
            { 0x05C0, "m<sup>2</sup>" },
            { 0x05E0, "in<sup>2</sup>" },
            { 0x0620, "m<sup>3</sup>" },
            { 0x0631, "cm<sup>3</sup>" },
            { 0x0640, "L" },
            { 0x0652, "ml" },
            { 0x0672, "ml/breath" },
            { 0x0691, "/cm<sup>3</sup>" },
            { 0x06A0, "/L" },
            { 0x06B4, "/nl" },
            { 0x06C0, "g" },
            { 0x06C3, "kg" },
            { 0x06D2, "mg" },
            { 0x06D3, "μg" },
            { 0x06D4, "ng" },
            { 0x06E0, "lb" },
            { 0x0700, "oz" },
            { 0x0720, "/g" },
            { 0x0740, "g･m" },
            { 0x0743, "kg･m" },
            { 0x0760, "g･m/m<sup>2</sup>" },
            { 0x0763, "kg･m/m<sup>2</sup>" },
            { 0x0783, "kg･m<sup>2</sup>" },
            { 0x07A3, "kg/m<sup>2</sup>" },
            { 0x07C3, "kg/m<sup>3</sup>" },
            { 0x07E0, "g/cm<sup>3</sup>" },
            { 0x07F2, "mg/cm<sup>3</sup>" },
            { 0x07F3, "μg/cm<sup>3</sup>" },
            { 0x07F4, "ng/cm<sup>3</sup>" },
            { 0x0800, "g/L" },
            { 0x0840, "g/dl" },
            { 0x0852, "mg/dl" },
            { 0x0860, "g/ml" },
            { 0x0872, "mg/ml" },
            { 0x0873, "μg/ml" },
            { 0x0874, "ng/ml" },
            { 0x0880, "sec" },
            { 0x0892, "msec" },
            { 0x0893, "μsec" },
            { 0x08A0, "min" },
            { 0x08C0, "hrs" },
            { 0x08E0, "days" },
            { 0x0900, "weeks" },
            { 0x0920, "months" },
            { 0x0940, "years" },
            { 0x0960, "TOD" },
            { 0x0980, "date" },
            { 0x09A0, "/sec" },
            { 0x09C0, "Hz" },
            { 0x09E0, "/min" },
            { 0x0A00, "/hour" },
            { 0x0A20, "/day" },
            { 0x0A40, "/week" },
            { 0x0A60, "/month" },
            { 0x0A80, "/year" },
            { 0x0AA0, "bpm" },
            { 0x0AC0, "puls/min" },
            { 0x0AE0, "rpm" },
            { 0x0B00, "m/sec" },
            { 0x0B12, "mm/sec" },
            { 0x0B20, "L/min/m<sup>2</sup>" },
            { 0x0B32, "ml/min/m<sup>2</sup>" },
            { 0x0B40, "m<sup>2</sup>/sec" },
            { 0x0B51, "cm<sup>2</sup>/sec" },
            { 0x0B60, "m<sup>3</sup>/sec" },
            { 0x0B71, "cm<sup>3</sup>/sec" },
            { 0x0BE0, "L/sec" },
            { 0x0C00, "L/min" },
            { 0x0C10, "dl/min" },
            { 0x0C12, "ml/min" },
            { 0x0C20, "L/hour" },
            { 0x0C32, "ml/hour" },
            { 0x0C40, "L/day" },
            { 0x0C52, "ml/day" },
            { 0x0C72, "ml/kg" },
            { 0x0CE3, "kg/sec" },
            { 0x0D00, "g/min" },
            { 0x0D03, "kg/min" },
            { 0x0D12, "mg/min" },
            { 0x0D13, "μg/min" },
            { 0x0D14, "ng/min" },
            { 0x0D20, "g/hour" },
            { 0x0D23, "kg/hour" },
            { 0x0D32, "mg/hour" },
            { 0x0D33, "μg/hour" },
            { 0x0D34, "ng/hr" },
            { 0x0D43, "kg/day" },
            { 0x0D80, "g/kg/min" },
            { 0x0D92, "mg/kg/min" },
            { 0x0D93, "μg/kg/min" },
            { 0x0D94, "ng/kg/min" },
            { 0x0DA0, "g/kg/hour" },
            { 0x0DB2, "mg/kg/hour" },
            { 0x0DB3, "μg/kg/hour" },
            { 0x0DB4, "ng/kg/hour" },
            { 0x0DE3, "kg/L/sec" },
            { 0x0E63, "kg/m/sec" },
            { 0x0E83, "kg･m/sec" },
            { 0x0EA0, "N･s" },
            { 0x0EC0, "N" },
            { 0x0F00, "Pa" },
            { 0x0F02, "hPa" },
            { 0x0F03, "kPa" },
            { 0x0F20, "mmHg" },
            { 0x0F40, "cmH<sub>2</sub>O" },
            { 0x0F72, "mbar" },
            { 0x0F80, "J" },
            { 0x0FA0, "eV" },
            { 0x0FC0, "W" },
            { 0x0FD2, "mW" },
            { 0x0FD4, "nW" },
            { 0x0FD5, "pW" },
            { 0x1020, "d･s/cm<sup>5</sup>" },
            { 0x1040, "A" },
            { 0x1052, "mA" },
            { 0x1060, "C" },
            { 0x1073, "μC" },
            { 0x10A0, "V" },
            { 0x10B2, "mV" },
            { 0x10B3, "μV" },
            { 0x10C0, "Ohm" },
            { 0x10C3, "kOhm" },
            { 0x1100, "F" },
            { 0x1120, "ﾟK" },
            { 0x1140, "ﾟF" },
            { 0x1180, "cd" },
            { 0x11B2, "mOsm" },
            { 0x11C0, "mol" },
            { 0x11D2, "mmol" },
            { 0x11F2, "mEq" },
            { 0x1212, "mOsm/L" },
            { 0x1272, "mmol/L" },
            { 0x1273, "μmol/L" },
            { 0x12F2, "mEq/L" },
            { 0x1452, "mEq/day" },
            { 0x1560, "iu" },
            { 0x1572, "miu" },
            { 0x1580, "iu/cm<sup>3</sup>" },
            { 0x1592, "miu/cm<sup>3</sup>" },
            { 0x15E0, "iu/ml" },
            { 0x15F2, "miu/ml" },
            { 0x1620, "iu/min" },
            { 0x1632, "miu/min" },
            { 0x1640, "iu/hour" },
            { 0x1652, "miu/hour" },
            { 0x16A0, "iu/kg/min" },
            { 0x16B2, "miu/kg/min" },
            { 0x16C0, "iu/kg/hour" },
            { 0x16D2, "miu/kg/hour" },
            { 0x1712, "ml/cmH<sub>2</sub>O" },
            { 0x1720, "cmH<sub>2</sub>O/L/sec" },
            { 0x1752, "ml<sup>2</sup>/sec" },
            { 0x1760, "cmH<sub>2</sub>O/%" },
            { 0x1780, "d･s･m<sup>2</sup>/cm<sup>5</sup>" },
            { 0x17A0, "ﾟC" },
            { 0x17D2, "mAh" },
            { 0x1800, "cmH<sub>2</sub>O/L" },
            { 0x1820, "mmHg/%" },
            { 0x1843, "kPa/%" },
            { 0x1912, "ml/dl" },
            { 0x1920, "dB" },
            { 0x1940, "g/mg" },
            { 0x1952, "mg/mg" },
            { 0x1960, "bpm/L" },
            { 0x1972, "bpm/ml" },
            { 0x1980, "/min/L" },
            { 0x19A0, "m/min" },
            { 0x19B1, "cm/min" },
            { 0xF000, "complx" },
            { 0xF001, "count" },
            { 0xF002, "part" },
            { 0xF003, "puls" },
            { 0xF004, "μVp-p" },
            { 0xF005, "μV<sup>2</sup>" },
            { 0xF007, "lumen" },
            { 0xF008, "lb/in<sup>2</sup>" },
            { 0x0000, null }
        };
        /// <summary>
        /// These command codes are typed uint, like the unit-code keys.
        /// </summary>
        public const uint CALTETIA_CMD_TEXT = 0x15;
        public const uint CALTETIA_CMD_BINARY = 0xC;
        public const uint CALTETIA_CMD_OPENFILE = 0x20;

        // 以下はフィールドの属性
        public const byte CALTETIA_ITEM_NUMERIC = 0x01;
        /// <summary>
        /// NUMERIC, ALARM and WAVE are distinct single bits. SEPARATOR has all eight bits set, so
        /// an AND with any flag is nonzero, and a separator has to be told apart by equality.
        /// </summary>
        public const byte CALTETIA_ITEM_ALARM = 0x04;
        public const byte CALTETIA_ITEM_WAVE = 0x08;
        public const byte CALTETIA_ITEM_SEPARATOR = 0xFF;

        /// <summary>
        /// ユニットコードから単位文字列を調べる
        /// </summary>
        /// <param name="uCode">ユニットコード</param>
        /// <returns>単位文字列、見つからない場合はnull</returns>
        public static string UnitName(uint uCode)
        {
            // Null comes back both for an unknown code and for 0x0000, which the table maps to
            // null. An empty string is a known code with no symbol, such as 0x0001 or 0x0200.
            return (UnitCodeList.TryGetValue(uCode, out string str) ? str : null);
        }

        /// <summary>
        /// 単位文字列から単位コードを探す
        /// </summary>
        /// <param name="un">単位名</param>
        /// <returns>見つかった場合の単位コード、見つからない場合は0</returns>
        public static uint UnitCode(string un)
        {
            // ContainsValue scans every entry. An unknown string gives 0, and so does null,
            // because null matches the 0x0000 entry; for example, UnitCode("mmHg") is 0x0F20 and
            // UnitCode("xyz") is 0.
            if (UnitCodeList.ContainsValue(un) == false)
                return (0);
            // When a string appears under several codes, as "" does under 0x0001 and 0x0200, the
            // first pair the dictionary enumerates wins.
            return (UnitCodeList.First(x => x.Value == un).Key);
        }

        // MetaChartと六甲方式の測定メニューは共通
        public const int CALTETIA_MENU_START = 0x8003;
        /// <summary>
        /// Menu ids are int, while command codes are uint.
        /// </summary>
        public const int CALTETIA_MENU_RESTART = 0x8004;
        public const int CALTETIA_MENU_STOP = 0x8005;
        public const int CALTETIA_MENU_OPEN = 0x8006;
        public const int CALTETIA_MENU_SAVE = 0x8007;
        public const int CALTETIA_MENU_SETUPPRINTER = 0xE106;
        public const int CALTETIA_MENU_EXIT = 0xE141;
        public const int CALTETIA_MENU_PRINT = 0x812E;
        public const int CALTETIA_MENU_PREVIEW = 0x8132;

        //
        // レジストリキー関係
        public const string REGKEY_BASE = @"SOFTWARE\ech.anesth.med.solbevel\";

        /// <summary>
        /// Registry value names for the window's four edges and its maximized state.
        /// </summary>
        public const string RK_WIN_LEFT = "windowLeft";
        public const string RK_WIN_TOP = "windowTop";
        public const string RK_WIN_RIGHT = "windowRight";
        public const string RK_WIN_BOTTOM = "windowBottom";
        public const string RK_WIN_MAXMIZE = "windowMaximize";

        //
        // ミューテックス
        //
        // モニタリング中
        public const string MUTEX_MONITORING = "metaChartIsMonitoring";
        // その他のアプリケーションが topmost ウィンドウを持っていることを示す
        public const string MUTEX_TOPMOSTWND = "metaChartHasTopmostWnd";
        // 六甲シリンジポンプを動かしている
        public const string MUTEX_TERPUMP = "terpumpIsRunning";
        // ファイルを開いている
        public const string MUTEX_OPENFILE = "openFileIsRunninng";
        // Manu-Attr実行中
        public const string MUTEX_MANUATTR = "manuAttrIsRunninng";
        // 六甲小器具実行中
        public const string MUTEX_QUICKDELIVERY = "quickDeliveryIsRunninng";
    }
    #endregion
}
