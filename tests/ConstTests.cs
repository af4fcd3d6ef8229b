/*
 * Tests the shared helpers in Const, CcittCrc and UnixTime: base-36 digit characters, the unit
 * name and code table in both directions, 16-bit CCITT CRCs over protocol packets and the standard
 * check string, and conversion between Unix time and Japan wall-clock DateTime.
 */
using System;
using System.Text;
using CaltetiaCtrls;
using Xunit;

namespace Tests
{
    public class ConstTests
    {
        [Fact]
        public void Num36CharGivesDigitOrWildValue()
        {
            // 0–9 and A–Z cover 0 to 35; any value outside that range gives the wild value, which
            // is '-' unless another is passed.
            Assert.Equal('0', Const.Num36Char(0));
            Assert.Equal('A', Const.Num36Char(10));
            Assert.Equal('Z', Const.Num36Char(35));
            Assert.Equal('-', Const.Num36Char(36));
            Assert.Equal('-', Const.Num36Char(-1));
            Assert.Equal('*', Const.Num36Char(36, wildValue: '*'));
        }

        [Fact]
        public void UnitNameAndCodeLookUpEachOther()
        {
            Assert.Equal("mmHg", Const.UnitName(0x0F20));
            Assert.Null(Const.UnitName(0x9999));
            // UnitCode matches only the exact table name: mg/hour gives 0x0D32 and mg/h gives 0,
            // while CaltetiaAgent reaches the same code from mg/hr.
            Assert.Equal(0x0D32u, Const.UnitCode("mg/hour"));
            Assert.Equal(0u, Const.UnitCode("mg/h"));
        }

        [Fact]
        public void CcittCrcMatchesCheckValues()
        {
            // Runs the CRC over the whole ASCII string from the XMODEM start value.
            ushort Crc(string s) { var b = Encoding.ASCII.GetBytes(s); return CcittCrc.CalcCrc(b, b.Length, CcittCrc.START_XMODEM); }
            // pump-protocol.md: packet data with CcittCrc.START_XMODEM
            Assert.Equal(0x8411, Crc("<?xml version=\"1.0\"?><REQ><DEVID></DEVID></REQ>"));
            Assert.Equal(0xD38C, Crc("<?xml version=\"1.0\"?><REP><DEVID>000100700000001201000001</DEVID></REP>"));
            Assert.Equal(0xA9A4, Crc("<?xml version=\"1.0\"?><REQ><DEVID>000100700000001201000001</DEVID><CMD>AQEAAA==</CMD></REQ>"));
            Assert.Equal(0x901D, Crc("<?xml version=\"1.0\"?><REP><DEVID>000100700000001201000001</DEVID><CMD>AAEAAAAEAwAQAAAAAFUABgAAAAAAAO7u7gAAAAgCvAAD6BOZmQAAhgAAAAAAAAAAAAALAAIBAgAo////AZASAHj6AEL3AAAAAAAAAAAAAAAARQApAAAT</CMD></REP>"));
            // CRC-16/CCITT-FALSE and XMODEM check values
            var data = Encoding.ASCII.GetBytes("123456789");
            // With no start value, the result is the CCITT-FALSE check value 0x29B1 for
            // "123456789".
            Assert.Equal(0x29B1, CcittCrc.CalcCrc(data, data.Length));
            // The offset form cuts a length that runs past the array.
            Assert.Equal(0x31C3, CcittCrc.CalcCrc(Encoding.ASCII.GetBytes("xx123456789"), 2, 100, 0));
        }

        [Fact]
        public void UnixTimeGivesJapanWallClock()
        {
            // Unix time 0 reads as 09:00, so FromUnixTime adds nine hours whatever the machine's
            // own zone is.
            Assert.Equal(new DateTime(1970, 1, 1, 9, 0, 0), UnixTime.FromUnixTime(0));
            Assert.Equal(new DateTime(2023, 11, 15, 7, 13, 20), UnixTime.FromUnixTime("1700000000"));
            // String input must be plain digits; exponent form throws FormatException.
            Assert.Throws<FormatException>(() => UnixTime.FromUnixTime("17e8"));
            // A UTC DateTime converts directly: 22:13:20 UTC is 1700000000.
            Assert.Equal(1700000000, UnixTime.GetUnixTime(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc)));
            // On a machine in Japan time the wall clock goes back to the same Unix time, and
            // Now() is real Unix time.
            var tz = Environment.GetEnvironmentVariable("TZ");
            // On Linux, .NET takes the local zone from TZ; ClearCachedData makes TimeZoneInfo see
            // the change, and the finally restores both.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Equal(1700000000, UnixTime.GetUnixTime(UnixTime.FromUnixTime(1700000000)));
                // ±1 second allows for the clock ticking between the two reads.
                Assert.InRange(UnixTime.Now() - UnixTime.GetUnixTime(DateTime.Now), -1, 1);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
