/*
 * Tests the HL7 message parser and the HL7Server and HL7Client pair. Parsed messages are checked
 * against the sample Vista300.txt settings: which OBX observations become CaltetiaData items,
 * paired values and alarms, what the ACK text is, and how stale or repeated observation times are
 * dropped. A loopback test sends a whole frame and a split frame through a real TCP session, then
 * checks the ACK and the shutdown order. The class joins the CaltetiaEnv collection because it
 * changes static settings.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using CaltetiaCtrls;
using ObneRen;
using Xunit;

namespace Tests
{
    [Collection("CaltetiaEnv")]
    public class HL7Tests
    {
        /// <summary>
        /// The ACK built from this header swaps the sender and receiver and echoes the control ID
        /// MSG0001; the observation-age checks measure against the MSH time of 12:00:00.
        /// </summary>
        const string Msh = "MSH|^~\\&|VISTA300|MON1|RECV|HOSP|20250101120000||ORU^R01|MSG0001|P|2.6\r";
        const string Pid = "PID|||12345||Test^Taro||19700101|M|||\r";

        /// <summary>
        /// The value type goes in OBX-2, the identifier in OBX-3, the value in OBX-5, the units in
        /// OBX-6 and the observation time in OBX-14.
        /// </summary>
        static string Obx(string type, string id, string value, string unit, string time = "") =>
            $"OBX|1|{type}|{id}||{value}|{unit}||||||||{time}\r";

        // Vista300's MainWindow sets these before any message arrives.
        static HL7Tests()
        {
            // AckMode 2 makes the parser build an ACK and AckMode 0 gives none; -1000 is listed as
            // invalid, so the SpO2 reading below is left out.
            HL7.AckMode = 2;
            HL7.InvalidValues = new string[] { "-1000", "-1000.0" };
        }

        static void ParseSampleSettings([CallerFilePath] string self = "")
        {
            // ListenPort is saved and put back so the sample file's 3359 does not carry over into
            // other tests.
            var port = CaltetiaEnv.ListenPort;
            // CallerFilePath gives this source file's path, so the sample settings are found from
            // the source tree wherever the tests run.
            CaltetiaEnv.ParseConfFile(Path.Combine(Path.GetDirectoryName(self), "..", "005_ObneRen", "Vista300.txt"));
            Assert.Equal(3359, CaltetiaEnv.ListenPort);
            CaltetiaEnv.ListenPort = port;
        }

        [Fact]
        public void MessageGivesSettingsItemsPairsAlarmAndAck()
        {
            ParseSampleSettings();
            // Only identifiers named in the settings become items: 999999 is dropped, the ST alarm
            // OBX goes to CaltetiaAlarmList, and the ST note adds nothing to either list.
            var hl7 = new HL7(Msh + Pid +
                Obx("NM", "147842^MDC_ECG_HEART_RATE^MDC", "72", "264864^MDC_DIM_BEAT_PER_MIN^MDC") +
                Obx("NM", "150021^MDC_PRESS_BLD_NONINV_SYS^MDC", "120", "266016^MDC_DIM_MMHG^MDC") +
                Obx("NM", "150022^MDC_PRESS_BLD_NONINV_DIA^MDC", "80", "266016^MDC_DIM_MMHG^MDC") +
                Obx("NM", "150456^MDC_PULS_OXIM_SAT_O2^MDC", "-1000", "262688^MDC_DIM_PERCENT^MDC") +
                Obx("NM", "150364^MDC_TEMP_BODY^MDC", "36.5", "268192^MDC_DIM_DEGC^MDC") +
                Obx("NM", "999999^UNKNOWN", "5", "") +
                Obx("ST", "196670^MDC_EVT_HI", "HR HIGH", "") +
                Obx("ST", "0^NOTE", "text with unit", "mmHg"));

            Assert.Collection(hl7.CaltetiaDataList,
                hr => { Assert.Equal("HR", hr.Item); Assert.Equal(0x0AA0u, hr.Unit); Assert.Equal(72, hr.Mantissa); Assert.False(hr.isPaired); },
                bp => {
                    // Systolic and diastolic share one paired NIBP item: slot 0 stays null, and
                    // slots 1 and 2 hold 120 and 80.
                    Assert.Equal("NIBP", bp.Item); Assert.Equal(0x0F20u, bp.Unit); Assert.True(bp.isPaired);
                    Assert.Null(bp.Data[0]); Assert.Equal(120, bp.Data[1].Mantissa); Assert.Equal(80, bp.Data[2].Mantissa);
                },
                // no unit in the settings: the OID of OBX-6 without its partition
                t => { Assert.Equal("Temp", t.Item); Assert.Equal(0x17A0u, t.Unit); Assert.Equal(365, t.Mantissa); Assert.Equal(-1, t.Exponent); });
            Assert.Equal(new[] { "HR HIGH" }, hl7.CaltetiaAlarmList);
            // The ACK swaps MSH-3/4 with MSH-5/6, keeps the message time and control ID, and
            // answers AA.
            Assert.Equal("MSH|^~\\&|RECV|HOSP|VISTA300|MON1|20250101120000||ACK|MSG0001|P|2.6\rMSA|AA|MSG0001\r", hl7.AckText);

            HL7.AckMode = 0;
            // Restored in the finally so a failed assert does not leave AckMode 0 for other tests.
            try { Assert.Null(new HL7(Msh).AckText); }
            finally { HL7.AckMode = 2; }
            // A message whose first segment is not MSH has no msh and no ACK, even though an MSH
            // follows.
            var bad = new HL7("garbage\r" + Msh);
            Assert.Null(bad.msh);
            Assert.Null(bad.AckText);
        }

        [Fact]
        public void ObservationOlderThanFourSecondsOrRepeatedIsLeftOut()
        {
            ParseSampleSettings();
            string Hr(string time) => Obx("NM", "147842^HR", "72", "", time);
            // Against the 12:00:00 MSH time, 11:59:55 is 5 seconds old and dropped, while 11:59:57
            // is 3 seconds old and kept.
            Assert.Empty(new HL7(Msh + Hr("20250101115955")).CaltetiaDataList);
            Assert.Single(new HL7(Msh + Hr("20250101115957")).CaltetiaDataList);
            // the same observation time in the next frame is shown once only
            Assert.Empty(new HL7(Msh + Hr("20250101115957")).CaltetiaDataList);
            // The repeat check spans separate HL7 objects, so a repeated 11:59:57 is dropped while
            // a new 11:59:58 is shown.
            Assert.Single(new HL7(Msh + Hr("20250101115958")).CaltetiaDataList);
        }

        [Fact]
        public void ServerReceivesClientMessageWholeAndSplitAndAnswersAck()
        {
            // Binding port 0 lets the system pick a free port, which is read and released for the
            // server to use.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // Blocking collections and events hand results from the network callbacks to the test
            // thread, and each wait has a timeout.
            var got = new BlockingCollection<string>();
            var acks = new BlockingCollection<string>();
            var left = new ManualResetEventSlim();
            var connected = new ManualResetEventSlim();
            var sessionEnded = new ManualResetEventSlim();
            // The using blocks dispose both ends even when an assert fails.
            using (var server = new HL7Server(IPAddress.Loopback, port))
            using (var client = new HL7Client("127.0.0.1", port))
            {
                // as Vista300's MonitorStart does: show, then answer with the ACK
                server.HL7Received += async (s, e) => {
                    got.Add(e.HL7Text);
                    // The handler is async void; its ACK comes from parsing the received text, as
                    // in the application.
                    await e.HL7session.SendHL7Async(new HL7(e.HL7Text).AckText);
                };
                server.StatusChanged += (s, e) => { if (e.Status == HostStatus.Disconnected) sessionEnded.Set(); };
                client.HL7Received += (s, e) => acks.Add(e.HL7Text);
                // Picks the event for Connected or Disconnected; any other status gives null, and
                // ?. skips Set.
                client.StatusChanged += (s, e) => (e.Status == HostStatus.Connected ? connected : e.Status == HostStatus.Disconnected ? left : null)?.Set();
                server.Start();
                client.Start();
                // Sending starts only after the client reports Connected.
                Assert.True(connected.Wait(5000));

                var msg = Msh + Pid + Obx("NM", "147842^HR", "72", "");
                // longer than the session's 8192-byte read buffer, so its frame comes in two reads
                var big = msg + "NTE|1||" + new string('x', 9000) + "\r";
                foreach (var m in new[] { msg, big })
                {
                    // Each message must arrive as exactly the text sent, and an ACK ending in the
                    // echoed control ID must come back to the client.
                    Assert.True(client.SendHL7Async(m).Wait(5000));
                    Assert.True(got.TryTake(out var r, 5000));
                    Assert.Equal(m, r);
                    Assert.True(acks.TryTake(out var ack, 5000));
                    Assert.EndsWith("MSA|AA|MSG0001\r", ack);
                }

                // Close while the monitor stays connected: the server stops, its session reports
                // the end, and the client is let go
                Assert.True(server.StopAsync().Wait(5000));
                // Order checked: the server's session reports its end first, the client then sees
                // Disconnected, and only after that is the client stopped.
                Assert.True(sessionEnded.Wait(5000));
                Assert.True(left.Wait(5000));
                Assert.True(client.StopAsync().Wait(5000));
            }
        }
    }
}
