/*
 * Tests that CaltetiaEnv.ParseConfFile reads a settings file in UTF-8 or Shift_JIS into the server
 * name and port, the raw Items map and the parsed ItemUnit map, and that CheckUTF8 tells the two
 * encodings apart. The shared xUnit collection keeps these tests from running in parallel with
 * other tests that change CaltetiaEnv's static settings.
 */
using System;
using System.IO;
using System.Text;
using CaltetiaCtrls;
using Xunit;

namespace Tests
{
    [Collection("CaltetiaEnv")]
    public class CaltetiaEnvTests
    {
        static void Parse(Encoding enc, string text)
        {
            // GetTempFileName creates an empty file, and the finally deletes it even when parsing
            // throws.
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, enc.GetBytes(text));
                CaltetiaEnv.ParseConfFile(path);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void SettingsFileInUtf8OrShiftJisGivesServerAndItems()
        {
            // ServerName and ServerPort are static, so they are saved here and put back in the
            // finally, keeping later tests unaffected.
            var (name, port) = (CaltetiaEnv.ServerName, CaltetiaEnv.ServerPort);
            try
            {
                // UTF8Encoding(false) writes no byte-order mark, so the parser has to recognise
                // UTF-8 from the bytes themselves; the text mixes CRLF and LF line ends.
                Parse(new UTF8Encoding(false),
                    "// comment=1\r\n# TestSkip=1\r\n\r\nserver = 127.0.0.1:6000\r\n" +
                    "TestHR = 心拍数, bpm   // trailing comment\nTestBP=血圧:mmHg\nno equal sign\n");
                Assert.Equal("127.0.0.1", CaltetiaEnv.ServerName);
                Assert.Equal(6000, CaltetiaEnv.ServerPort);
                // The trailing // comment and the spaces around the value are cut, while the comma
                // inside the value is kept.
                Assert.Equal("心拍数, bpm", CaltetiaEnv.Items["TestHR"]);
                Assert.False(CaltetiaEnv.Items.ContainsKey("comment"));
                Assert.False(CaltetiaEnv.Items.ContainsKey("# TestSkip"));
                var hr = CaltetiaEnv.ItemUnit["TestHR"];
                Assert.Equal("心拍数", hr.Item);
                // The unit text after the comma, bpm, gives 0x0AA0; in TestBP a colon separates
                // the item from the unit, and mmHg gives 0x0F20.
                Assert.Equal(0x0AA0u, hr.Unit);
                Assert.Equal(0x0F20u, CaltetiaEnv.ItemUnit["TestBP"].Unit);

                // Shift_JIS (not valid UTF-8); a server without a port keeps the earlier port.
                Parse(Const.SJIS, "server=localhost\r\nTestBT=体温,ﾟC,LI|1.8|32.0\r\nTestHR=脈拍\r\n");
                Assert.Equal("localhost", CaltetiaEnv.ServerName);
                Assert.Equal(6000, CaltetiaEnv.ServerPort);
                var bt = CaltetiaEnv.ItemUnit["TestBT"];
                Assert.Equal("体温", bt.Item);
                // ﾟC gives 0x17A0, and LI|1.8|32.0 adds a linear transform: 37.0 × 1.8 + 32.0 =
                // 98.6.
                Assert.Equal(0x17A0u, bt.Unit);
                Assert.Equal(98.6, bt.Trans(37.0));
                Assert.Equal("脈拍", CaltetiaEnv.ItemUnit["TestHR"].Item);
                // The second parse replaces TestHR; with no unit text its unit code is 0x200.
                Assert.Equal(0x200u, CaltetiaEnv.ItemUnit["TestHR"].Unit);
            }
            finally { (CaltetiaEnv.ServerName, CaltetiaEnv.ServerPort) = (name, port); }
        }

        [Fact]
        public void CheckUTF8TellsUtf8FromShiftJis()
        {
            var utf8 = Encoding.UTF8.GetBytes("abc 心拍数 😀");
            Assert.True(CaltetiaEnv.CheckUTF8(Encoding.ASCII.GetBytes("port=COM1")));
            Assert.True(CaltetiaEnv.CheckUTF8(utf8));
            Assert.False(CaltetiaEnv.CheckUTF8(Const.SJIS.GetBytes("心拍数")));
            Assert.False(CaltetiaEnv.CheckUTF8(Const.SJIS.GetBytes("ﾟC")));
            // 0xE5 starts a three-byte sequence, but only one continuation byte follows, so the
            // data is rejected.
            Assert.False(CaltetiaEnv.CheckUTF8(new byte[] { 0xE5, 0xBF }));
            // nMax limits the check; a sequence cut off at the limit is not UTF-8.
            Assert.True(CaltetiaEnv.CheckUTF8(utf8, 7));
            Assert.False(CaltetiaEnv.CheckUTF8(utf8, 6));
        }
    }
}
