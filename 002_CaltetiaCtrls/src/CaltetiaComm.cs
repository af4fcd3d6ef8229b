/*
 * Wraps a serial port so incoming bytes are gathered into one receive buffer and each finished
 * message is handed to the owning CaltetiaCtrl through FireDataRecvComm. The DataReceived handler
 * reads whatever has arrived, logs and saves it raw, then passes it to the framing method held in
 * ParseRecvData. That method is RecvRawData by default, or RecvLineData, RecvStxEtxData or
 * RecvAdditionalByte. The framers share RecvBuffer and iRecvOffs, keep split-terminator state in
 * nEtc and nRestLen across reads, and end every message through RecvDone. Open, or InitReadBuffer,
 * must run before data arrives so that RecvBuffer exists.
 */
using System;
using System.IO.Ports;
using System.Windows;

namespace CaltetiaCtrls
{
    /// <summary>
    /// COMポートへのアクセス補助クラス
    /// </summary>
    public class CaltetiaComm : SerialPort
    {
        // Methods

        /// <summary>
        /// CaltetiaCommの作成
        /// </summary>
        /// <param name="ctrl"></param>
        public CaltetiaComm(CaltetiaCtrl ctrl)
        {
            Caltetia = ctrl;
            // Raw pass-through is the default framing; assign one of the other Recv methods to
            // split the stream into messages by terminator or by start and end bytes.
            ParseRecvData = RecvRawData;
            Step = CommStep.None;

            // SerialPort raises DataReceived on a secondary thread, so the framing method and
            // FireDataRecvComm both run on that thread.
            DataReceived += (sender, e) =>
            {
                int len = BytesToRead;
                byte[] buf = new byte[len];
                // Read can return fewer bytes than BytesToRead reported, so len is replaced by the
                // real count before the bytes are saved and parsed.
                len = Read(buf, 0, len);
                CaltetiaEnv.Log("Comm_DataReceived: " + len);
                CaltetiaEnv.SaveRawData(buf, len);
                ParseRecvData(buf, len);
            };

            // Every error type closes the port, so reception stops until Open is called again;
            // only an Overrun also discards the unread input first.
            ErrorReceived += (sender, e) =>
            {
                CaltetiaEnv.Log(e.EventType.ToString());
                SerialPort port = (SerialPort)sender;
                if (e.EventType == SerialError.Overrun)
                {
                    port.DiscardInBuffer();
                }
                port.Close();
            };
        }

        /// <summary>
        /// Returns false instead of throwing. Caltetia is readonly and set only in the constructor,
        /// so the null check fails only when null was passed there.
        /// </summary>
        public bool Open()
        {
            if (Caltetia == null)
            {
                CaltetiaEnv.Log("CaltetiaCommコンポーネントが初期化されていません");
                return (false);
            }
            try
            {
                // SerialPort rejects a ReadBufferSize change while the port is open, so the size
                // is set before base.Open.
                ReadBufferSize = 16 * 1024;
                base.Open();
                DiscardInBuffer();
                DiscardOutBuffer();
                // configuration of receiving data
                Step = CommStep.Open;
                // An existing RecvBuffer is kept, so a size chosen through InitReadBuffer survives
                // a reopen.
                if (RecvBuffer == null)
                {
                    RecvBuffer = new byte[iRecvBufferSize];
                }
                return (true);
            }
            catch (Exception exc)
            {
                Step = CommStep.None;
                CaltetiaEnv.Log(exc.Message + ":シリアルポートオープンエラー");
                return (false);
            }
        }

        public void Write(byte[] data)
        {
            base.Write(data, 0, data.Length);
        }

        // 受信プロセス:
        // 1. メッセージ受信
        // 2. 行終端記号判定
        // 3. 受信完了

        public void RecvDone()
        {
            // iRecvSize keeps the finished length and iRecvOffs goes back to 0. The next message
            // overwrites this same array, so a receiver must copy any data it keeps after
            // FireDataRecvComm returns.
            iRecvSize = iRecvOffs;
            iRecvOffs = 0;
            CaltetiaEnv.Log("RecvDone: " + iRecvSize);
            CaltetiaEnv.SaveRecvData(RecvBuffer, iRecvSize);
            Caltetia.FireDataRecvComm(RecvBuffer, iRecvSize);
        }

        /// <summary>
        /// 受信ストリームをそのまま後ろに繋げる
        /// </summary>
        public void RecvRawData(byte[] buf, int len)
        {
            // Each read becomes one or more messages of at most iRecvBufferSize bytes, always
            // copied from index 0. For example, with 512 and len 1200, messages of 512, 512 and
            // 176 bytes are delivered; with len 0 an empty message is still delivered.
            int offs = 0;
            while (len > iRecvBufferSize)
            {
                Array.Copy(buf, offs, RecvBuffer, 0, iRecvBufferSize);
                iRecvOffs = iRecvBufferSize;
                RecvDone();
                offs += iRecvBufferSize;
                len -= iRecvBufferSize;
            }
            Array.Copy(buf, offs, RecvBuffer, 0, len);
            iRecvOffs = len;
            RecvDone();
        }
        /// <summary>
        /// 行終端が来た時に集計結果を送信する
        /// </summary>
        public void RecvLineData(byte[] buf, int len)
        {
            int i = 0;

            // 改行の途中でデータが切れた場合
            // nEtc is cleared by the first byte of the next read, whatever it is; a byte other
            // than EOL[1] stays in the message and the line goes on.
            if ((nEtc == 1) && len > 0 && (nEtc = 0) == 0 && PutRecvByte(buf[i++]) == EOL[1])
            {
                if (EOL.Length == 2)
                {
                    RecvDone();
                    nEtc = 0;
                }
            }

            while (i < len)
            {
                byte b;
                b = PutRecvByte(buf[i++]);
                // Terminator bytes stay in the message, so "AB" CR LF is delivered as 4 bytes.
                if (b == EOL[0])
                {
                    if (EOL.Length == 1)
                    {
                        RecvDone();
                    }
                    else if (EOL.Length == 2)
                    {
                        // A CR that is the last byte of this read sets nEtc, so the LF can be
                        // matched at the start of the next read.
                        if (i >= len)
                        {
                            nEtc = 1;
                        }
                        else
                        {
                            // A byte other than EOL[1] stays in the message, and scanning goes on
                            // with the byte after it.
                            if (PutRecvByte(buf[i++]) == EOL[1])
                            {
                                RecvDone();
                            }
                        }
                    }
                }
            }
        }

        public void RecvStxEtxData(byte[] buf, int len)
        {
            int i = 0;

            while (i < len)
            {
                // Offset 0 means no message is under way, so bytes are dropped up to and including
                // the first STX, which is rewritten as byte 0. For example, "xx" STX "AB" ETX
                // gives a 4-byte message. A message cut by a read carries on into the next one,
                // because iRecvOffs stays above 0.
                if (iRecvOffs == 0)
                {
                    while (buf[i++] != StxEtx[0])
                    {
                        if (i >= len)
                        {
                            return;
                        }
                    }
                    RecvBuffer[0] = StxEtx[0];
                    iRecvOffs = 1;
                    continue;
                }

                if (PutRecvByte(buf[i++]) == StxEtx[1])
                {
                    RecvDone();
                    if (i >= len)
                    {
                        return;
                    }
                }
            }
        }

        public void RecvAdditionalByte(byte[] buf, int len)
        {
            int i = 0;

            // 改行の途中でデータが切れた場合
            if ((nEtc == 1) && len > 0 && (nEtc = 0) == 0 && PutRecvByte(buf[i++]) == EOL[1])
            {
                // A terminator split across reads completes here, and counting of the trailing
                // bytes starts.
                nRestLen = AdditionalLength;
            }

            while (i < len)
            {
                // Once a terminator is seen, the next AdditionalLength bytes are taken without
                // testing them. With 1, "AB" CR LF "X" ends as a 5-byte message.
                if (nRestLen > 0)
                {
                    // 最終バイトを受信し終わっている
                    PutRecvByte(buf[i++]);
                    if (--nRestLen == 0)
                    {
                        RecvDone();
                    }
                }
                else
                {
                    byte b;
                    b = PutRecvByte(buf[i++]);
                    if (b == EOL[0])
                    {
                        if (EOL.Length == 1)
                        {
                            nRestLen = AdditionalLength;
                        }
                        else if (EOL.Length == 2)
                        {
                            if (i >= len)
                            {
                                nEtc = 1;
                            }
                            else
                            {
                                if (PutRecvByte(buf[i++]) == EOL[1])
                                {
                                    nRestLen = AdditionalLength;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 受信バッファに1バイト追加する。バッファが満杯の場合は未完了のメッセージを破棄する
        /// </summary>
        private byte PutRecvByte(byte b)
        {
            // When the buffer is full, the offset wraps to 0, so the bytes gathered so far are
            // lost and this byte starts a new message.
            if (iRecvOffs >= RecvBuffer.Length)
            {
                CaltetiaEnv.Log("RecvBuffer overflow: " + iRecvOffs);
                iRecvOffs = 0;
            }
            RecvBuffer[iRecvOffs++] = b;
            return b;
        }

        public void InitReadBuffer(int iBufferSize = 0)
        {
            // A size of 0, or no argument, gives 512. The new array also drops any message that
            // was part-way through being received.
            iRecvBufferSize = ((iBufferSize != 0) ? iBufferSize : 512);
            RecvBuffer = new byte[iRecvBufferSize];
            iRecvOffs = iRecvSize = 0;
        }

        // members
        public enum CommStep
        {
            /// <summary>
            /// This class itself only assigns None and Open.
            /// </summary>
            None,
            Open,   // port is opened
            Init = 10,  // initialze monitor
            Connect = 20,   // connection to monitor
            ReqSend = 30,   // send wave monitor command
            ReqRecving = 31,    // receiving response
            ReqDone = 32,   // finish
        }
        /// <summary>
        /// Open sets this to Open on success and back to None when opening fails.
        /// </summary>
        public CommStep Step;

        // binary data receiving
        private byte[] RecvBuffer;
        /// <summary>
        /// Sets both the array size that Open allocates and the chunk size RecvRawData delivers.
        /// </summary>
        private int iRecvBufferSize = 512;
        /// <summary>
        /// Index of the next free byte and the length of the message so far; 0 means no message has
        /// started.
        /// </summary>
        private int iRecvOffs;
        private int iRecvSize;
        /// <summary>
        /// RecvLineData and RecvAdditionalByte handle terminators of one or two bytes; the default
        /// is CR LF.
        /// </summary>
        public byte[] EOL = { 0x0D, 0x0A };
        /// <summary>
        /// Index 0 starts a message for RecvStxEtxData, and index 1 ends it.
        /// </summary>
        public byte[] StxEtx = { 0x02, 0x03 };
        /// <summary>
        /// Number of bytes RecvAdditionalByte takes after the terminator before it delivers the
        /// message.
        /// </summary>
        public int AdditionalLength = 1;
        public Action<byte[], int> ParseRecvData;
        private readonly CaltetiaCtrl Caltetia;
        /// <summary>
        /// Set to 1 when the previous read ended just after EOL[0], so the next read begins by
        /// checking for EOL[1].
        /// </summary>
        private int nEtc;
        /// <summary>
        /// Number of trailing bytes RecvAdditionalByte still has to collect; 0 means it is still
        /// looking for the terminator.
        /// </summary>
        private int nRestLen;
    }
}
