/*
 * Window that runs an HL7 listener while monitoring is on. MonitorStart creates a fresh HL7Server
 * for each run. Each received message is shown raw, parsed into an HL7 object and acknowledged on
 * the session it came from. Its numeric data and alarms are then passed to the shared Caltetia
 * object. Raw bytes are saved when RecvDataFile is configured, and the constructor sets the static
 * HL7 options that every parse uses.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using CaltetiaCtrls;
using ObneRen;

namespace Vista300 {
    /// <summary>
    /// vista300.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : CaltetiaWindow {
        private const int DEFAULT_LISTEN_PORT   = 3359;

        private ObneRen.HL7Server hl7host = null;

        public MainWindow() {
            InitializeComponent();
            // Any value above zero makes HL7 keep the ACK built from MSH, so each message with a
            // header gets an acknowledgement.
            ObneRen.HL7.AckMode = 2;
            ObneRen.HL7.InvalidValues = new string[] {"-1000", "-1000.0"};
        }

        public override void OnLoaded(object sender, RoutedEventArgs e) {
            base.OnLoaded(sender, e);
            //  Initialize controller context
            SetBaseControl(WinBaseCtrl);
        }

        public override bool MonitorStart() {
            base.MonitorStart();
            CaltetiaWindow.Caltetia.IsMonitoring = true;
            // Port precedence: CaltetiaEnv.ListenPort if positive, else the numeric ListenPort
            // entry in Conf, else 3359.
            int port = (CaltetiaEnv.ListenPort > 0) ? CaltetiaEnv.ListenPort : (CaltetiaEnv.Conf.TryGetValue("ListenPort", out string lp) && Int32.TryParse(lp, out int prt)) ? prt : DEFAULT_LISTEN_PORT;
            // Any previous host is disposed before it is replaced.
            hl7host?.Dispose();
            hl7host = new ObneRen.HL7Server(IPAddress.Any, port);
            hl7host.StatusChanged += (s, ev) => {
                CaltetiaEnv.Log($"{ev.Status}: {ev.Message}");
                CaltetiaWindow.Caltetia.StatusMessage = ev.Message;
            };
            hl7host.HL7Received += async (s, ev) => {
                // Dispatcher.Invoke blocks the receive loop until the UI thread has shown the
                // text.
                Dispatcher.Invoke(() => BaseCtrl.SetRecvText(ev.HL7Text));    //  受信スレッドから呼ばれる
                HL7 hl7 = new ObneRen.HL7(ev.HL7Text);
                var ss = ev.HL7session;
                if (ss != null && !string.IsNullOrEmpty(hl7.AckText)) {
                    // The reply goes back through the session that delivered the message. The
                    // handler is async void, so the receive loop continues as soon as this await
                    // is pending.
                    await ss.SendHL7Async(hl7.AckText).ConfigureAwait(false);
                    CaltetiaEnv.Log("ACK:" + hl7.AckText);
                }
                if (hl7.CaltetiaDataList.Count > 0) {
                    CaltetiaWindow.Caltetia.SendNumData(hl7.CaltetiaDataList.ToArray(), DateTime.Now);
                    BaseCtrl.ShowCaltetiaData(hl7.CaltetiaDataList);
                }
                //  アラームは数値データが無いメッセージでも送る
                if (hl7.CaltetiaAlarmList.Count > 0) {
                    foreach (var msg in hl7.CaltetiaAlarmList) {
                        CaltetiaWindow.Caltetia.SendAlarm(msg, DateTime.Now);
                    }
                }
            };
            hl7host.Received += (s, data) => {
                if (CaltetiaEnv.Conf.ContainsKey("RecvDataFile")) {
                    CaltetiaEnv.SaveRecvData(data, 0);
                }
            };
            hl7host.Start();
            return true;
        }

        private async void StopHostAsync()
        {
            await hl7host.StopAsync();
        }

        public override bool MonitorStop() {
            base.MonitorStop();
            CaltetiaWindow.Caltetia.IsMonitoring = false;
            if (hl7host != null) {
                // StopHostAsync is not awaited, so MonitorStop returns before the host has
                // finished stopping.
                StopHostAsync();
            }
            return true;
        }
    }
}
