/*
 * Tests CaltetiaFile.ParseCaltetiaTextFile on a Shift_JIS record in a temp file. The checks cover
 * how the touch and monitor lines become update and recording times, and how the demographics,
 * calculations, remarks and administrations sections fill their maps. The second test checks that
 * a missing file leaves the previous maps in place, while a file that fails the format checks
 * empties them. Expected times come from UnixTime.FromUnixTime, so they are Japan wall-clock
 * times.
 */
using System;
using System.IO;
using CaltetiaCtrls;
using Xunit;

namespace Tests
{
    public class CaltetiaFileTests
    {
        const int T0 = 1700000000;  // 2023-11-15 07:13:20 JST
        /// <summary>
        /// Builds expected remark times in the current culture's short time format, so the asserts
        /// do not fix a format.
        /// </summary>
        static string Tm(int t) => UnixTime.FromUnixTime(t).ToShortTimeString();

        static string Write(string name, params string[] lines)
        {
            // A GUID name keeps temp files apart, and the suffix sets the extension, which the
            // wrong-file test varies with .dat.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
            File.WriteAllLines(path, lines, Const.SJIS);
            return path;
        }

        // The record as the viewer writes it: the sections the modules send
        // (SendDemographs, SendRemarks, SendAdministration, SendBodyWeight) under the touch line.
        static string WriteRecord() => Write(".txt",
            $"/touch/NV/PC01/(0){T0}",
            $"/touch/NV/PC01/(0){T0 + 7200}",
            $"/monitor/{T0}/{T0 + 7200}/",
            "/demographs/",
            "\tID==12345",
            "\t漢字姓名==山田 太郎",
            "\t性別==男",
            "\t備考",
            "",
            "/remarks/",
            "\t麻酔",
            $"\t\t()1e{T0 + 3600},\u0013",
            $"\t\t()1b{T0 + 600},\u0013",
            "\t\t!1b0,skipped",
            "\t\t()xx0,unknown",
            "\t手術",
            $"\t\t()10n{T0 + 1200},\u0013執刀",
            "/administrations/",
            "\tP01?プロポフォール,,,BP,mg/kg/h,0.1",
            $"\t\t(){T0},5,*,500,50,b",
            $"\t\t(){T0 + 1800},10,*,500,50,c",
            "\tフェンタニル,,,BP,μg,0",
            $"\t\t(){T0 + 60},2,*,100,2,b",
            "/calculations/",
            "\tID==calc",
            "\tBMI==22.5",
            "/adm_bw/",
            "\t65.0",
            "/checksum/ABCD/");

        [Fact]
        public void ViewerRecordFillsAllMaps()
        {
            var path = WriteRecord();
            try
            {
                var f = new CaltetiaFile();
                Assert.True(f.ParseCaltetiaTextFile(path));

                // Both touch times go into 更新時刻, joined by ", " in year/month/day hour:minute
                // form, and GetItemDate for that key gives the second one, T0 + 7200.
                Assert.Equal("2023/11/15 07:13, 2023/11/15 09:13", f.GetItemStr("更新時刻"));
                Assert.Equal(UnixTime.FromUnixTime(T0 + 7200), f.GetItemDate("更新時刻"));
                Assert.Equal(new DateTime(2023, 11, 15, 7, 13, 20), f.GetItemDate("記録開始"));
                // 記録開始 and 記録時間 come from the two numbers of the monitor line, with the range
                // joined by " - ".
                Assert.Equal(Tm(T0) + " - " + Tm(T0 + 7200), f.GetItemStr("記録時間"));

                Assert.Equal("山田 太郎", f.Demographs["漢字姓名"]);
                // 備考 has no ==, so it adds no entry; the /adm_bw/ value and the /checksum/ text
                // are stored under 設定体重 and checksum.
                Assert.False(f.Demographs.ContainsKey("備考"));
                Assert.Equal("65.0", f.Demographs["設定体重"]);
                Assert.Equal("ABCD", f.Demographs["checksum"]);
                Assert.Equal("22.5", f.Calculations["BMI"]);
                // Demographs come first in the lookup order.
                Assert.Equal("12345", f.GetItemStr("ID"));

                // Begin and end share one text whatever their order; "!" and unknown kinds are skipped.
                Assert.Equal(Tm(T0 + 600) + " - " + Tm(T0 + 3600), f.Remarks["麻酔時間1"]);
                // Code 1b gives 麻酔開始1 and 1e gives 麻酔終了1 in RemarkTime, even though the end line
                // comes first in the file.
                Assert.Equal(UnixTime.FromUnixTime(T0 + 600), f.RemarkTime["麻酔開始1"]);
                Assert.Equal(UnixTime.FromUnixTime(T0 + 3600), f.RemarkTime["麻酔終了1"]);
                // Code 10n is a single time, so 手術時間10 holds one time and no range, and RemarkTime
                // has 手術10.
                Assert.Equal(Tm(T0 + 1200), f.Remarks["手術時間10"]);
                Assert.Equal(UnixTime.FromUnixTime(T0 + 1200), f.RemarkTime["手術10"]);
                // Four entries in all, so the '!' line and the unknown xx line add nothing beyond
                // what the valid lines make.
                Assert.Equal(4, f.Remarks.Count);

                // Each dose line gives its time, with the second field in brackets: T0 with 5 and
                // T0 + 1800 with 10; the name is keyed without its P01? prefix.
                Assert.Equal("07:13[5], 07:43[10]", f.Administrations["プロポフォール"]);
                Assert.Equal("07:14[2]", f.Administrations["フェンタニル"]);

                Assert.Null(f.GetItemStr("none"));
                Assert.False(f.TryItemDate("none", out _));
                Assert.Equal(DateTime.MinValue, f.GetItemDate("none"));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void MissingFileKeepsMapsAndWrongFileClearsThem()
        {
            var good = WriteRecord();
            // header has no touch line, shortFile has a touch line but no monitor line, and ext is
            // a copy of the good record with a .dat extension; the parser must refuse all three.
            var header = Write(".txt", $"/monitor/{T0}/{T0}/", "/demographs/", "\tID==1", "/adm_bw/", "\t60");
            var shortFile = Write(".txt", $"/touch/NV/PC01/(0){T0}", "/adm_bw/", "\t60");
            var ext = Write(".dat", File.ReadAllLines(good, Const.SJIS));
            try
            {
                var f = new CaltetiaFile();
                Assert.True(f.ParseCaltetiaTextFile(good));
                // A missing file returns false but keeps the maps from the previous good parse, as
                // the ID lookup shows.
                Assert.False(f.ParseCaltetiaTextFile(good + ".missing.txt"));
                Assert.Equal("12345", f.GetItemStr("ID"));

                foreach (var bad in new[] { header, shortFile, ext })
                {
                    // The good record is parsed again before each bad file, so the maps are full
                    // and the emptiness checks mean something.
                    Assert.True(f.ParseCaltetiaTextFile(good));
                    Assert.False(f.ParseCaltetiaTextFile(bad));
                    Assert.Empty(f.Demographs);
                    Assert.Empty(f.Remarks);
                    Assert.Empty(f.RemarkTime);
                }
            }
            finally { foreach (var p in new[] { good, header, shortFile, ext }) File.Delete(p); }
        }
    }
}
