/*
 * Wraps a serial port so that open and write failures are logged and returned as false instead of
 * thrown. It also reassembles received bytes into frames that start at StxChr and end at EtxChr.
 * The frame buffer lives across DataReceived events, so a frame split over several reads reaches
 * RecvDone whole.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace usp
{
    /// <summary>
    /// ポンプ用シリアルポート。StxChr から EtxChr までを1電文として RecvDone に渡す
    /// </summary>
    internal class PumpComPort : SerialPort
    {
        internal byte StxChr = 0xFF;    // TE の電文開始
        internal byte EtxChr = 0x00;    // TE の電文終了
        internal Action<byte[], int> RecvDone;
        /// <summary>
        /// Empty between frames; bytes that arrive then are discarded.
        /// </summary>
        readonly List<byte> _frame = new List<byte>();

        /// <summary>
        /// portParam は "COM3" または "COM3:..." (':' までがポート名)
        /// </summary>
        internal PumpComPort(string portParam, int baud, Parity parity, StopBits stopBits, int dataBits)
            : base(portParam.Split(':')[0], baud, parity, dataBits, stopBits)
        {
        }

        /// <summary>
        /// Hides rather than overrides SerialPort.Open, so a call through a SerialPort reference
        /// still throws.
        /// </summary>
        internal new bool Open()
        {
            try {
                base.Open();
                return true;
            } catch (Exception ex) {
                CaltetiaCtrls.CaltetiaEnv.Log(PortName + " をオープンできません: " + ex.Message);
                return false;
            }
        }

        internal bool Write(byte[] data)
        {
            try {
                base.Write(data, 0, data.Length);
                return true;
            } catch (Exception ex) {
                CaltetiaCtrls.CaltetiaEnv.Log(PortName + " 送信エラー: " + ex.Message);
                return false;
            }
        }

        internal new bool Write(string str)
        {
            try {
                base.Write(str);
                return true;
            } catch (Exception ex) {
                CaltetiaCtrls.CaltetiaEnv.Log(PortName + " 送信エラー: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 受信イベント。StxChr から EtxChr まで (両端を含む) を集めて RecvDone へ
        /// </summary>
        internal void DefDataRecv(object sender, SerialDataReceivedEventArgs e)
        {
            while (BytesToRead > 0) {
                var buf = new byte[BytesToRead];
                int len = Read(buf, 0, buf.Length);
                for (int i = 0; i < len; i++) {
                    byte b = buf[i];
                    // A start byte always restarts the frame, dropping any partial one.
                    if (b == StxChr) _frame.Clear();
                    else if (_frame.Count == 0) continue;   // 電文外
                    _frame.Add(b);
                    // An end-byte value inside the payload also closes the frame. Example: 12 FF
                    // 01 02 00 yields FF 01 02 00 with length 4, and the 12 is discarded.
                    if (b == EtxChr) {
                        RecvDone?.Invoke(_frame.ToArray(), _frame.Count);
                        _frame.Clear();
                    }
                }
            }
        }
    }
}
