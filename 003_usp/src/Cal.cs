/*
 * Converts pump reply fields (big-endian binary, fixed-width decimal digits, coded characters and
 * bit masks) into scaled numbers or display names. Each number is formatted with as many decimals
 * as its scale implies, and DispItem uses the same formatting for one name/value row of the pump
 * information list.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace usp
{
    /// <summary>
    /// 受信データの数値・文字列変換
    /// </summary>
    internal static class Cal
    {
        // 倍率の小数桁数 (0.1 → 1, 0.01 → 2, 1.0 → 0)
        internal static string Fmt(double scale) => "F" + Math.Max(0, (int)Math.Round(-Math.Log10(scale)));

        /// <summary>符号なし、上位バイトが先</summary>
        internal static double Bin2Dbl(double scale, params byte[] b) => b.Aggregate(0L, (n, x) => (n << 8) | x) * scale;
        /// <summary>
        /// Example: scale 0.01 with bytes 01 02 03 is 66051 × 0.01, shown as "660.51".
        /// </summary>
        internal static string Bin2DblStr(double scale, params byte[] b) => Bin2Dbl(scale, b).ToString(Fmt(scale));

        /// <summary>文字列の start から length 桁の10進数 × scale。数字でなければ 0</summary>
        internal static double Str2Dbl(double scale, string str, int start, int length)
        {
            // NumberStyles.None accepts digits only, so a sign, space or letter in the field
            // yields 0, and so does a field running past the end. Example: "AB012", start 2,
            // length 3, scale 0.1 gives 1.2.
            if (str.Length < start + length || !long.TryParse(str.Substring(start, length), NumberStyles.None, CultureInfo.InvariantCulture, out long n))
                return 0.0;
            return n * scale;
        }
        internal static string Str2DblStr(double scale, string str, int start, int length) => Str2Dbl(scale, str, start, length).ToString(Fmt(scale));

        /// <summary>'|' 区切りの名前から n 番目。名前が空か無ければ def</summary>
        static string Name(int n, string names, string def)
        {
            var arr = names.Split('|');
            return (n >= 0 && n < arr.Length && arr[n].Length > 0) ? arr[n] : def;
        }
        /// <summary>文字の値 (0-9, A-Z) 番目の名前</summary>
        internal static string Char2Str(char c, string names)
        {
            // Lowercase and other characters map to -1, so the character itself is returned; 'B'
            // selects the name at index 11.
            int n = (c >= '0' && c <= '9') ? c - '0' : ((c >= 'A' && c <= 'Z') ? c - 'A' + 10 : -1);
            return Name(n, names, c.ToString());
        }
        internal static string Num2Str(this int n, string names) => Name(n, names, n.ToString());

        /// <summary>立っているビットの名前を ", " でつなぐ (bit 0 が先頭の名前)</summary>
        internal static string Bit2Str(this int bits, string names)
        {
            var arr = names.Split('|');
            // Empty names skip their bit. Example: names "a|b||d" with bits 11 (binary 1011) give
            // "a, b, d".
            return string.Join(", ", arr.Where((s, i) => s.Length > 0 && (bits & (1 << i)) != 0));
        }

        /// <summary>Shift_JIS 文字列。末尾の NUL と空白は除く</summary>
        internal static string ConvBin2Char(byte[] buf, int offset, int length) => CaltetiaCtrls.Const.SJIS.GetString(buf, offset, length).TrimEnd('\0', ' ');

        /// <summary>各 ASCII バイトを大文字16進2桁に</summary>
        internal static string Str2HexAsc(string str) => string.Concat(Encoding.ASCII.GetBytes(str).Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// ポンプ情報画面の1行
    /// </summary>
    internal class DispItem
    {
        public string Item { get; }
        public string Value { get; }

        internal DispItem(string item, string value)
        {
            Item = item;
            Value = value;
        }
        internal DispItem(string item, int value) : this(item, value.ToString()) { }
        /// <summary>
        /// Example: 1234 with scale 0.01 becomes "12.34".
        /// </summary>
        internal DispItem(string item, int value, double scale) : this(item, (value * scale).ToString(Cal.Fmt(scale))) { }
    }
}
