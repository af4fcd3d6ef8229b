/*
 * Tests TssNetInfo.CheckIpAddress on good and malformed addresses, and TSSRecvData's decoding of a
 * device reply into state, flow, volume, dose unit and weight, along with error replies and
 * replies that are too short.
 */
using System;
using usp;
using Xunit;

namespace Tests
{
    public class UspTssTests
    {
        [Fact]
        public void CheckIpAddressTakesDottedIPv4Only()
        {
            Assert.Equal("192.168.0.10", TssNetInfo.CheckIpAddress("192.168.0.10")?.ToString());
            // These cover too few parts, a part over 255, a non-digit, an empty part, a sign and
            // empty input.
            foreach (var s in new[] { "192.168.0", "192.168.0.256", "1.2.3.x", "1..2.3", "-1.2.3.4", "" })
                Assert.Null(TssNetInfo.CheckIpAddress(s));
        }

        [Fact]
        public void BasicStatusReplyGivesStateFlowVolumeWeight()
        {
            // the example reply of pump-protocol.md: stopped, flow 0, volume 0, 70.0 kg
            var cmd = Convert.FromBase64String("AAEAAAAEAwAQAAAAAFUABgAAAAAAAO7u7gAAAAgCvAAD6BOZmQAAhgAAAAAAAAAAAAALAAIBAgAo////AZASAHj6AEL3AAAAAAAAAAAAAAAARQApAAAT");
            var d = new TSSRecvData(cmd);
            Assert.True(d.IsValid && d.IsBasicStatus);
            Assert.Equal((0, 0.0, 0.0, 8), (d.State, d.Flow, d.Volume, d.DoseUnit));
            Assert.Equal(70.0, d.Weight, 6);

            // infusing 12.34 mL/h, 5.00 mL delivered, weight off
            cmd[7] = 0x10; cmd[17] = 0x04; cmd[18] = 0xD2; cmd[20] = 0x01; cmd[21] = 0xF4; cmd[29] = cmd[30] = 0xFF;
            d = new TSSRecvData(cmd);
            Assert.Equal((1, 12.34, 5.0, 0.0), (d.State, Math.Round(d.Flow, 6), Math.Round(d.Volume, 6), d.Weight));

            // error result and too short a reply
            d = new TSSRecvData(new byte[] { 1, 1, 0, 0, 0x12 });
            Assert.False(d.IsValid || d.IsBasicStatus);
            Assert.Equal("現在実行できないコマンドです", d.ErrMessage);
            Assert.False(new TSSRecvData(new byte[] { 1, 1, 0, 0 }).IsValid);
        }
    }
}
