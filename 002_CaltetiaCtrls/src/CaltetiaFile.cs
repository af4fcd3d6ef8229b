/*
 * Reads a slash-headed, tab-indented text export into keyed string tables and a table of
 * timestamps. ParseCaltetiaTextFile walks the lines once. A line starting with "/" names a
 * section, which either takes values from the header itself or consumes the tab-led body lines
 * after it. Text results go into four dictionaries, which CaltetiaInfo exposes in a fixed order,
 * and parsed times go into RemarkTime. The getters read that shared state afterwards, so they
 * reflect only the last parse of an existing file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CaltetiaCtrls
{
    public class CaltetiaFile
    {
        const string TMSEP = " - ";
        const char TAB = '\t';
        /// <summary>
        /// Set once any calculations body line is read; the parser's Clear calls do not reset it,
        /// so it stays true across later parses.
        /// </summary>
        bool _isDone;

        /// <summary>
        /// Lookup order for GetItemStr and TryItemStr: Demographs, Remarks, Administrations,
        /// Calculations. A key present in two tables resolves to the earlier one.
        /// </summary>
        public Dictionary<string, string>[] CaltetiaInfo { get; }
        public Dictionary<string, string> Demographs { get; }
        public Dictionary<string, string> Remarks { get; }
        public Dictionary<string, string> Administrations { get; }
        public Dictionary<string, string> Calculations { get; }
        public Dictionary<string, DateTime> RemarkTime { get; }

        public CaltetiaFile()
        {
            Demographs = new Dictionary<string, string>();
            Remarks = new Dictionary<string, string>();
            Administrations = new Dictionary<string, string>();
            Calculations = new Dictionary<string, string>();
            RemarkTime = new Dictionary<string, DateTime>();
            CaltetiaInfo = new Dictionary<string, string>[] { Demographs, Remarks, Administrations, Calculations };
        }

        /// <summary>
        /// Returns false for a missing file, a name not ending in .txt (case-insensitive), fewer
        /// than four lines or a first line without "/touch/". Otherwise returns true after the
        /// scan; exceptions from malformed lines are not caught here.
        /// </summary>
        public bool ParseCaltetiaTextFile(string file)
        {
            if (!File.Exists(file))
                return false;

            // Clearing runs before the extension and header checks, so an existing but rejected
            // file still wipes the previous results.
            Demographs.Clear();
            Remarks.Clear();
            Administrations.Clear();
            Calculations.Clear();
            RemarkTime.Clear();

            if (!file.EndsWith(".txt", StringComparison.CurrentCultureIgnoreCase)) return false;
            var lines = File.ReadAllLines(file, Const.SJIS);
            if (lines.Length < 4 || !lines[0].StartsWith("/touch/"))
                return false;

            string s, s1;
            // max is the last index, so the section loops (while i < max) can always read lines[i
            // + 1]. Each consumed body line advances i so the outer loop skips it.
            int max = lines.Length - 1;
            for (int i = 0; i < lines.Length; i++)
            {
                var l = lines[i];
                if (!string.IsNullOrWhiteSpace(l) && l.StartsWith("/"))
                {
                    var items = l.Split('/');
                    if (items.Length < 2)
                        continue;

                    switch (items[1])
                    {
                        case "touch":
                        {
                            // The time is the text after the first ')' in the fifth field.
                            // Repeated touch headers append to a comma list in Remarks, while
                            // RemarkTime keeps only the latest.
                            var dt = UnixTime.FromUnixTime(items[4].Split(')')[1]);
                            RemarkTime["更新時刻"] = dt;
                            s = dt.ToString("yyyy/MM/dd HH:mm");
                            if (Remarks.ContainsKey("更新時刻"))
                                Remarks["更新時刻"] += ", " + s;
                            else
                                Remarks["更新時刻"] = s;
                            continue;
                        }
                        case "monitor":
                            var dt1 = UnixTime.FromUnixTime(items[2]);
                            var dt2 = UnixTime.FromUnixTime(items[3]);
                            RemarkTime["記録開始"] = dt1;
                            RemarkTime["記録終了"] = dt2;
                            Remarks["記録時間"] = dt1.ToShortTimeString() + TMSEP + dt2.ToShortTimeString();
                            continue;
                        case "demographs":
                            // Section bodies are the following lines that start with a tab; the
                            // loop stops at the first other line, an empty one included, so the
                            // outer loop can read it as a header.
                            while (i < max)
                            {
                                l = lines[i + 1];
                                if (l.Length == 0 || l[0] != TAB)
                                    break;

                                // "\tkey==value" splits to ["key", "value"]. Lines without both
                                // parts are consumed but store nothing, and a repeated key keeps
                                // its last value.
                                string[] ss = l.Split(new string[] { "\t", "==" }, StringSplitOptions.RemoveEmptyEntries);
                                if (ss.Length > 1)
                                    Demographs[ss[0]] = ss[1];
                                i++;
                            }
                            continue;
                        case "calculations":
                            while (i < max)
                            {
                                l = lines[i + 1];
                                if (l.Length == 0 || l[0] != TAB)
                                    break;

                                string[] ss = l.Split(new string[] { "\t", "==" }, StringSplitOptions.RemoveEmptyEntries);
                                if (ss.Length > 1)
                                    Calculations[ss[0]] = ss[1];
                                if (!_isDone)
                                    _isDone = true;
                                i++;
                            }
                            continue;
                        case "remarks":
                            s = "";
                            while (i < max)
                            {
                                l = lines[i + 1];
                                if (l.Length == 0 || l[0] != TAB)
                                    break;

                                // A single-tab line sets the group name s. A two-tab line is an
                                // event unless its third character is '!', in which case it is
                                // only consumed.
                                if (l[1] != TAB)
                                    s1 = s = l.Trim();
                                else if (l[2] != '!')
                                {
                                    // ss[3] is the text between the first ')' and the next ','.
                                    // Its letter at index 1 or 2 picks the kind, and what precedes
                                    // that letter becomes the prefix p.
                                    var ss = l.Split(new char[] { TAB, ')', ',' });
                                    var c = ss[3][1];
                                    string p;
                                    int len;

                                    // unixtime
                                    if (c == 'b' || c == 'e' || c == 'n')
                                    {
                                        p = ss[3].Substring(0, 1);
                                        len = Convert.ToInt32(ss[3].Substring(2));
                                    }
                                    else
                                    {
                                        c = ss[3][2];
                                        if (c == 'b' || c == 'e' || c == 'n')
                                        {
                                            p = ss[3].Substring(0, 2);
                                            len = Convert.ToInt32(ss[3].Substring(3));
                                        }
                                        else
                                        {
                                            // Lines whose kind letter is not b, e or n are
                                            // skipped; i must advance here, since continue
                                            // bypasses the i++ at the loop end.
                                            i++;
                                            continue;
                                        }
                                    }

                                    var dt = UnixTime.FromUnixTime(len);
                                    // For group "A" with p "1", the time key becomes "A開始1" for
                                    // 'b', "A終了1" for 'e' and "A1" for 'n'. All three share the
                                    // display key "A時間1".
                                    s1 = s + (c == 'e' ? "終了" : (c == 'b' ? "開始" : "")) + p;
                                    RemarkTime[s1] = dt;
                                    s1 = s + "時間" + p;

                                    var tm = dt.ToShortTimeString();
                                    string val;
                                    // 'b' and 'e' fill the two halves of one "start - end" string
                                    // in either order. 'b' at 9:00 gives "9:00 - ", and a later
                                    // 'e' at 10:30 splits that on " - " and yields "9:00 - 10:30".
                                    // An 'e' first gives " - 10:30", and 'b' then keeps ss2[1]. An
                                    // 'n' on an existing key leaves its value as is.
                                    if (Remarks.ContainsKey(s1))
                                    {
                                        val = Remarks[s1];
                                        var ss2 = val.Split(new string[] { TMSEP }, StringSplitOptions.None);
                                        if (c == 'b')
                                        {
                                            val = tm + TMSEP;
                                            if (ss2.Length > 1)
                                                val += ss2[1];
                                        }
                                        else if (c == 'e')
                                            val = ss2[0] + TMSEP + tm;
                                    }
                                    else
                                        val = c == 'n' ? tm : (c == 'e' ? TMSEP + tm : (c == 'b' ? tm + TMSEP : '[' + tm + ']'));
                                    Remarks[s1] = val;
                                }
                                i++;
                            }
                            continue;
                        case "administrations":
                            s = "";

                            while (i < max)
                            {
                                l = lines[i + 1];
                                if (l.Length == 0 || l[0] != TAB)
                                    break;

                                if (l[1] != TAB)
                                {
                                    var ss = l.Trim().Split(',');

                                    // HHmmss_(memo)memo - a[6]([a-z]+)b[7]()c[8]
                                    var p = ss[0].IndexOf('?');
                                    // Only the first comma field is used. If it holds '?' after
                                    // its first character, only the text after that '?' is kept.
                                    s = p > 0 ? ss[0].Substring(p + 1) : ss[0];
                                }
                                else if (l[2] != '!')
                                {
                                    // ss[1] is the text from the first ')' to the next ',', read
                                    // as unix time, and ss[2] is the next field. For example,
                                    // "\t\tx)1600000000,5" appends that time as "HH:mm[5]" to a
                                    // comma list under the current name.
                                    var ss = l.Split(new char[] { ')', ',' });
                                    //   \a?unixtime(62,a,b,c)
                                    var dt = UnixTime.FromUnixTime(Convert.ToInt32(ss[1]));
                                    var val = dt.ToString("HH:mm") + '[' + ss[2] + ']';
                                    if (Administrations.ContainsKey(s))
                                        Administrations[s] += ", " + val;
                                    else
                                        Administrations[s] = val;
                                }
                                i++;
                            }
                            continue;
                        case "adm_bw":
                            // The whole next line, trimmed, is taken whatever it starts with, and
                            // ++i consumes it. A header on the last line hits break and stores
                            // nothing.
                            if (i < max)
                            {
                                // body weight
                                Demographs["設定体重"] = (lines[++i]).Trim();
                                continue;
                            }
                            break;
                        case "checksum":
                            Demographs["checksum"] = items[2];
                            break;
                    }
                    continue;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when none of the four tables holds the key.
        /// </summary>
        public string GetItemStr(string key)
        {
            foreach (var d in CaltetiaInfo)
            {
                if (d.ContainsKey(key))
                    return d[key];
            }
            return null;
        }

        public bool TryItemStr(string key, out string v)
        {
            foreach (var d in CaltetiaInfo)
            {
                if(d.ContainsKey(key))
                {
                    v = d[key];
                    return true;
                }
            }
            v = null;
            return false;
        }

        /// <summary>
        /// DateTime.MinValue marks a missing key, so it cannot be told apart from a stored
        /// MinValue; TryItemDate reports the miss directly.
        /// </summary>
        public DateTime GetItemDate(string key)
        {
            if (!RemarkTime.ContainsKey(key))
                return DateTime.MinValue;

            return RemarkTime[key];
        }

        public bool TryItemDate(string key, out DateTime d)
        {
            if (RemarkTime.ContainsKey(key))
            {
                d = RemarkTime[key];
                return true;
            }

            d = DateTime.MinValue;
            return false;
        }
    }
}
