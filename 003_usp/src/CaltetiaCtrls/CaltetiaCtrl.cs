using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Windows;

namespace CaltetiaCtrls
{
	/// <summary>
	/// Caltetia Control Class
	/// </summary>
	internal class CaltetiaCtrl : INotifyPropertyChanged
	{
		/// <summary>
		/// Access right to open the mutex (MUTEX_ALL_ACCESS)
		/// </summary>
		private const uint MUTEX_ALL_ACCESS = 0x001F0001;

		/// <summary>
		/// Window message to send a command (WM_COMMAND)
		/// </summary>
		private const uint WM_COMMAND = 0x0111;

		/// <summary>
		/// To Notify that the status is changed
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Nihon Kohdhen W-520 handle
		/// </summary>
		private IntPtr NvHwnd => CaltetiaEnv.NvHwnd;

		/// <summary>
		/// This program window handle
		/// </summary>
		private IntPtr MyHwnd => CaltetiaEnv.MyHwnd;

		/// <summary>
		/// Paper Chart frame window handle
		/// </summary>
		private IntPtr FrameHwnd => CaltetiaEnv.FrameHwnd;

		/// <summary>
		/// Nihon Kohdhen W-520 handle as int
		/// </summary>
		public uint NvHandle => (uint)(int)NvHwnd;

		/// <summary>
		/// This program window handle as int
		/// </summary>
		public uint MyHandle => (uint)(int)MyHwnd;

		/// <summary>
		/// Start Time
		/// </summary>
		public int StartTime => CaltetiaEnv.StartTime;

		/// <summary>
		/// Std. ExeMode 
		/// </summary>
		public string ExeMode => CaltetiaEnv.IsStartByPaperChart ? "Caltetia" : "Std";

		/// <summary>
		/// Port name to receive signal from W520 
		/// </summary>
		private string _portInfo = "---";
		public string PortInfo
		{
			get => _portInfo;
			set
			{
				_portInfo = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PortInfo)));
			}
		}

		/// <summary>
		/// Time of receiving signal from W520
		/// </summary>
		private string _recvTime = "00:00:00";
		public string RecvTime
		{
			get => _recvTime;
			set
			{
				_recvTime = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RecvTime)));
			}
		}

		/// <summary>
		/// Current Status Message
		/// </summary>
		private string _message;
		public string StatusMessage
		{
			get => _message;
			set
			{
				_message = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusMessage)));
			}
		}

		/// <summary>
		/// Current Status 
		/// </summary>
		private bool _isMonitoring = false;
		public bool IsMonitoring
		{
			get => _isMonitoring;
			set
			{
				_isMonitoring = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMonitoring)));
			}
		}

		/// <summary>
		/// Notify Property Change
		/// </summary>
		/// <param name="propName">Changed Property</param>
		public void NotifyPropertyChanged(string propName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
		}

		/// <summary>
		/// Notify Property Change (multi-properties)
		/// </summary>
		/// <param name="props">array of names of Changed Property</param>
		public void NotifyPropertyChanged(params string[] props)
		{
			foreach (var prop in props)
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
		}

		/// <summary>
		/// Timer occured 
		/// </summary>
		internal event EventHandler<ElapsedEventArgs> OnTimer;

		/// <summary>
		/// Main Window object
		/// </summary>
		internal Window AppWin;

		/// <summary>
		/// Timer of nLib.NetDll.ReceiveFromHsPort(...)
		/// </summary>
		private System.Timers.Timer _caltetiaTimer;

		/// <summary>
		/// Initialize with Main Window object
		/// </summary>
		/// <param name="wnd">Main Window object</param>
		internal CaltetiaCtrl(Window wnd) : base()
		{
			AppWin = wnd;
		}

		/// <summary>
		/// Start timer if start is True
		/// </summary>
		/// <param name="msec">Timer Interval in msec</param>
		/// <param name="start">set True if start timer</param>
		internal void SetTimer(int msec, bool start = false)
		{
			// The timer and its handler are created once; later calls only change the interval and
			// never stop a running timer.
			if (_caltetiaTimer == null)
			{
				// create a timer to poll nvData
				_caltetiaTimer = new System.Timers.Timer();
				_caltetiaTimer.Elapsed += TimerElapsed;
			}
			_caltetiaTimer.Interval = msec;
			_caltetiaTimer.AutoReset = true;         // repeat
			if (start && !_caltetiaTimer.Enabled)
				_caltetiaTimer.Start();       // start
		}

		/// <summary>
		/// Start timer
		/// </summary>
		/// <returns>True if success, otherwise False</returns>
		internal bool StartTimer()
		{
			// This is false until SetTimer has created the timer.
			if (_caltetiaTimer == null)
			{
				CaltetiaEnv.Log("StartTimer: Timer is null");
				return false;
			}

			if (!_caltetiaTimer.Enabled)
				_caltetiaTimer.Start();
			return true;
		}

		/// <summary>
		/// Stop timer
		/// </summary>
		internal void StopTimer()
		{
			_caltetiaTimer?.Stop();
		}

		/// <summary>
		/// Stop and destroy timer
		/// </summary>
		internal void KillTimer()
		{
			if (_caltetiaTimer != null && _caltetiaTimer.Enabled)
			{
				_caltetiaTimer.Stop();
				_caltetiaTimer.Elapsed -= TimerElapsed;
			}
			// SetTimer will build a new timer after this.
			_caltetiaTimer = null;
		}

		/// <summary>
		/// Timer hanndler
		/// </summary>
		/// <param name="sender">param name: `...,ElapsedEventArgs e)` </param>
		/// <param name="e">param as `OnTimer?.Invoke(sender, e);`</param>
		private void TimerElapsed(object sender, ElapsedEventArgs e)
		{
			// With no subscribers, nothing is dispatched to the UI thread.
			if (OnTimer == null)
				return;

			// Elapsed fires on a thread-pool thread. Dispatcher.Invoke runs the handlers on the UI
			// thread and blocks the timer thread until they finish.
			if (AppWin.CheckAccess())
			{
				// UI Thread
				OnTimer?.Invoke(sender, e);
			}
			else
			{
				// other Thread
				AppWin.Dispatcher.Invoke(OnTimer, sender, e);
			}
		}

		/// <summary>
		/// Check running Mutex
		/// </summary>
		/// <param name="mutex">mutex name (default is "metaChartIsMonitoring")</param>
		/// <returns>True if Mutex is exist, otherwise False</returns>
		internal static bool CheckMutex(string mutex = "metaChartIsMonitoring")
		{
			IntPtr hMutex = Win32Api.OpenMutex(MUTEX_ALL_ACCESS, false, mutex);
			if (hMutex == IntPtr.Zero)
				return false;
			// Only existence is tested. The handle is closed at once so this process does not keep
			// the mutex alive. Refused access also yields false.
			Win32Api.CloseHandle(hMutex);
			return true;
		}

		/// <summary>
		/// Check whether W-520 is monitoring or not
		/// </summary>
		/// <returns>True if W-520 is monitgin, otherwise False</returns>
		internal static bool IsCaltetiaMonitoring()
		{
			return CheckMutex();
		}

		/// <summary>
		/// Send Text Data to W-520
		/// </summary>
		/// <param name="text">Text Data</param>
		/// <param name="uCmd">command id of the data</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendTextData(string text, uint uCmd = 21)
		{
			if (NvHwnd == IntPtr.Zero || !Win32Api.IsWindow(NvHwnd))
				return false;

			byte[] dat = Const.SJIS.GetBytes(text);
			int len = dat.Length;

			// One extra byte holds a zero terminator, which is counted in cbData.
			IntPtr pDat = Marshal.AllocHGlobal(len + 1);
			Marshal.Copy(dat, 0, pDat, len);
			Marshal.WriteByte(pDat, len, 0);    // null teminate

			Win32Api.COPYDATASTRUCT cdStruct = new Win32Api.COPYDATASTRUCT
			{
				dwData = (IntPtr)uCmd,          // Set 21 to TextData
				cbData = (uint)(len + 1),
				lpData = pDat
			};
			Win32Api.SendMessage(NvHwnd, Win32Api.WM_COPYDATA, MyHwnd, ref cdStruct);
			// SendMessage returns only after the target has handled WM_COPYDATA, so the block can
			// be freed here. True means the window existed, not that it accepted the data.
			Marshal.FreeHGlobal(pDat);
			return true;
		}

		/// <summary>
		/// Send Demographics information to W-520
		/// </summary>
		/// <param name="dmg">Demographics string</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendDemographs(string dmg)
		{
			return SendTextData("/demographs/\r\n\t" + dmg);
		}

		/// <summary>
		/// Send Demographics information to W-520 <br/>
		/// </summary>
		/// <param name="arDemographs">array of Demographics string </param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendDemographs(string[] arDemographs)
		{
			StringBuilder sb = new StringBuilder("/demographs/");
			foreach (string dmg in arDemographs)
			{
				// Each entry goes on its own CRLF-tab line; an empty array sends only the header.
				sb.Append("\r\n\t").Append(dmg);
			}
			return SendTextData(sb.ToString());
		}

		/// <summary>
		/// Send Remarks information to W-520
		/// </summary>
		/// <param name="rem">Remarks data</param>
		/// <param name="time">time</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendRemarks(CaltetiaRemarks rem, DateTime time)
		{
			// Both SendRemarks overloads build the same text and must stay in step. The remark
			// goes on its own line, then "()" directly followed by type and Unix time, a comma,
			// 0x13 and the comment. A null type becomes empty.
			string remarks = string.Format("/remarks/\r\n\t{0}\r\n\t\t(){1}{2},\u0013{3}",
					rem.Remark, rem.RemType ?? "", UnixTime.GetUnixTime(time), rem.Comment);
			return SendTextData(remarks);
		}

		/// <summary>
		/// Send Remarks information to W-520
		/// </summary>
		/// <param name="remk">Remark string</param>
		/// <param name="comt">Comment string</param>
		/// <param name="typ">type of Remark</param>
		/// <param name="time">time</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendRemarks(string remk, string comt, string typ, DateTime time)
		{
			string remarks = string.Format("/remarks/\r\n\t{0}\r\n\t\t(){1}{2},\u0013{3}",
					remk,  typ ?? "", UnixTime.GetUnixTime(time), comt);

			return SendTextData(remarks);
		}

		/// <summary>
		/// Send Administration information to W-520
		/// </summary>
		/// <param name="agent">Administration param</param>
		/// <param name="flow">Flow</param>
		/// <param name="injtype">Injection Type</param>
		/// <param name="time">time</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendAdministration(CaltetiaAgent agent, double flow, char injtype, DateTime time)
		{
			// Example: AgentDose 2 and AgentFactor 1000 give a dose of 2000. The "*" field is sent
			// literally.
			double dose = agent.AgentDose * agent.AgentFactor;
			string txDat = string.Format("/administrations/\r\n\t{0}\r\n", agent.AgentParam);
			txDat += string.Format("\t\t(){0},{1},*,{2},{3},{4}",
					UnixTime.GetUnixTime(time), flow, dose, agent.AgentVolume, injtype);

			return SendTextData(txDat);
		}

		/// <summary>
		/// Previous body weight
		/// </summary>
		private double _fPrevWeight;

		/// <summary>
		/// Send BodyWeight data to W-520
		/// </summary>
		/// <param name="bw">body weight in kg</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendBodyWeight(double bw)
		{
			// 肉眼で確認した値が 12.3456k 等とモニタに表示されていると  12345600 等と受信し、
			// On が有る度に受信して交互にセットされた場合に取り違え処理が発生するため
			// 一度受信した値（但し 0.5kg 以下は除外＝0.1k等のノイズ）を保存し、２度同じ＝０合わせとする
			if (bw != _fPrevWeight &&  bw > 0.5 && bw < 200.0)
			{
				// Only values strictly between 0.5 and 200 kg that differ from the last one are
				// sent. The value is stored before sending, so a failed send is not retried for
				// the same weight.
				_fPrevWeight = bw;
				// One decimal place, e.g. 62.34 becomes "62.3".
				string txDat = string.Format("/adm_bw/\r\n\t{0:0.0}", bw);
				return SendTextData(txDat);
			}
			return false;
		}

		/// <summary>
		/// Send OpenFile data to W-520
		/// </summary>
		/// <param name="file">file</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendOpenFile(string file)
		{
			string wna = Path.ChangeExtension(file, ".wna");
			// The path of the .wna file beside the given file is sent as text with command 32, not
			// its contents. If that file does not exist, nothing is sent.
			return !File.Exists(wna) ? false : SendTextData(wna, 32);
		}

		/// <summary>
		/// Set Unixtime to Buffer
		/// </summary>
		/// <param name="buf">buffer</param>
		/// <param name="offs">buffer ofsset position</param>
		/// <param name="time">set time</param>
		/// <returns>next Index</returns>
		private int SetUnixTime(byte[] buf, ref int offs, DateTime time)
		{
			// check Future Time 
			if (time > DateTime.Now)
				time = DateTime.Now;
			var unixtm = UnixTime.GetUnixTime(time);
			// Milliseconds since StartTime, written big-endian; future times were clamped to now,
			// and times at or before StartTime become 0. Example: StartTime 1000 and time 1005
			// give 5000 ms, written 00 00 13 88 and then 0xff. The value must fit 32 bits, about
			// 49.7 days.
			uint utime = (uint)(unixtm > StartTime ? (unixtm - StartTime) * 1000 : 0);
			buf[offs++] = (byte)((utime >> 24) & 0xff);
			buf[offs++] = (byte)((utime >> 16) & 0xff);
			buf[offs++] = (byte)((utime >> 8) & 0xff);
			buf[offs++] = (byte)(utime & 0xff);
			buf[offs++] = 0xff;         // Unixtime end mark

			return offs;
		}

		/// <summary>
		/// Set CaltetiaNumData to buffer
		/// </summary>
		/// <param name="buf">buffer</param>
		/// <param name="offs">buffer offset position</param>
		/// <param name="pnd">CaltetiaNumData</param>
		/// <returns>next Index</returns>
		private int SetCaltetiaNumData(byte[] buf, ref int offs, CaltetiaNumData pnd)
		{
			if (pnd.isPaired)
			{
				for (var i = 0; i < 3; i++)
				{
					if (pnd.Data[i] == null)
						continue;

					SetNumItem(ref offs, (byte)i, buf, pnd);
					// A 0xff separator goes only between entries that are present, never after the
					// last. Example: with Data[0] and Data[2] set and Data[1] null, the output is
					// entry 0, 0xff, entry 2. If all three are null, nothing is written.
					if (i == 0 && (pnd.Data[1] != null || pnd.Data[2] != null) || i == 1 && pnd.Data[2] != null)
						buf[offs++] = 0xff;         // mark to separate
				}
			}
			else
			{
				SetNumItem(ref offs, 0, buf, pnd);
			}

			return offs;
		}

		/// <summary>
		/// Send Binary data to W-520
		/// </summary>
		/// <param name="data">binary data</param>
		/// <param name="len">length of binary data</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendBinaryData(byte[] data, int len)
		{
			if (NvHwnd == IntPtr.Zero || !Win32Api.IsWindow(NvHwnd))
				return false;

			// Prepare the numData to send
			IntPtr pDat = Marshal.AllocHGlobal(len + 1);
			Marshal.Copy(data, 0, pDat, len);
			Marshal.WriteByte(pDat, len, 0);    // null teminate


			Win32Api.COPYDATASTRUCT cdStruct = new Win32Api.COPYDATASTRUCT
			{
				dwData = (IntPtr)12,      // Set to 12 to send NumData
				cbData = (uint)len,
				lpData = pDat
			};
			Win32Api.SendMessage(NvHwnd, Win32Api.WM_COPYDATA, MyHwnd, ref cdStruct);
			Marshal.FreeHGlobal(pDat);
			return true;
		}

		/// <summary>
		/// Send Alarm to W-520
		/// </summary>
		/// <param name="alarm">Alarm string</param>
		/// <param name="time">time</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendAlarm(string alarm, DateTime time)
		{
			if (string.IsNullOrWhiteSpace(alarm))
				return false;

			var sendTxt = Const.SJIS.GetBytes(alarm);
			var sendLen = sendTxt.Length;
			// The message needs 1 type byte, 5 time bytes, the text and 1 zero, i.e. sendLen + 7;
			// 16 leaves spare room.
			var buff = new byte[sendLen + 16];
			int ofsx = 0;
			buff[ofsx++] = 0x04;        // alarm
			SetUnixTime(buff, ref ofsx, time);
			Buffer.BlockCopy(sendTxt, 0, buff, ofsx, sendLen);
			ofsx += sendLen;
			// The zero is counted in ofsx and is therefore sent.
			buff[ofsx++] = 0;           // null terminate (for safety)

			return SendBinaryData(buff, ofsx);
		}

		/// <summary>
		/// Send NumData to W-520
		/// </summary>
		/// <param name="pnd">NumData</param>
		/// <param name="time">time</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendNumData(CaltetiaNumData pnd, DateTime time)
		{
			// 256 bytes must hold the 6-byte header plus up to three entries of this item.
			const int itslen = 256;
			var buff = new byte[itslen];
			int ofsx = 0;
			buff[ofsx++] = 0x01;
			SetUnixTime(buff, ref ofsx, time);
			SetCaltetiaNumData(buff, ref ofsx, pnd);
			return SendBinaryData(buff, ofsx);
		}

		/// <summary>
		/// Send NumData to W-520
		/// </summary>
		/// <param name="arPnd">NumData array</param>
		/// <param name="time">time</param>
		/// <returns>True if success, otherwise False</returns>
		internal bool SendNumData(CaltetiaNumData[] arPnd, DateTime time)
		{
			int cnt = arPnd.Length;
			if (cnt < 1)
				return false;

			// The buffer allows 128 bytes per item, so the 6-byte header, the separators and every
			// entry must fit in that.
			int itslen = 128 * cnt;
			var buff = new byte[itslen];
			int ofsx = 0;
			buff[ofsx++] = 0x01;
			SetUnixTime(buff, ref ofsx, time);
			SetCaltetiaNumData(buff, ref ofsx, arPnd[0]);
			for (var i = 1; i < cnt; i++)
			{
				buff[ofsx++] = 0xff;         // mark to separate
				SetCaltetiaNumData(buff, ref ofsx, arPnd[i]);
			}
			return SendBinaryData(buff, ofsx);
		}

		/// <summary>
		/// Send Menu Id or Window Command to W-520
		/// </summary>
		/// <param name="nCmd">menu Id</param>
		/// <returns>True if success, otherwise False</returns>
		public bool SendMenuID(int nCmd)
		{
			if (FrameHwnd == IntPtr.Zero || !Win32Api.IsWindow(FrameHwnd))
				return false;
			// wParam carries the id with a zero high word, as for a menu command. SendMessage
			// waits until the frame window has handled it.
			Win32Api.SendMessage(FrameHwnd, WM_COMMAND, (IntPtr)nCmd, IntPtr.Zero);
			return true;
		}

		public static bool SendMenuID(IntPtr handle, int nCmd)
		{
			if (handle == IntPtr.Zero || !Win32Api.IsWindow(handle))
				return false;
			Win32Api.SendMessage(handle, WM_COMMAND, (IntPtr)nCmd, IntPtr.Zero);
			return true;
		}

		/// <summary>
		/// Disable close command
		/// </summary>
		public static void DisableCloseMenu(IntPtr handle)
		{
			IntPtr menu = Win32Api.GetSystemMenu(handle, 0);
			// Flag 0 removes the item by command id, which also disables the window's close
			// button.
			Win32Api.RemoveMenu(menu, Win32Api.SC_CLOSE, 0);
		}

		internal void DisableCloseMenu()
		{
			DisableCloseMenu(MyHwnd);
		}

		/// <summary>
		/// Write one item of CaltetiaNumData to buffer
		/// </summary>
		static int SetNumItem(ref int ofx, byte index, byte[] buf, CaltetiaNumData pnd)
		{
			// One entry is the item name bytes, an index byte only for 1 or 2, a 0x00 terminator,
			// the unit as two big-endian bytes, then exponent and 24-bit mantissa. Entry 0 carries
			// no index byte, so it looks like an unpaired item.
			var itmbuf = Const.SJIS.GetBytes(pnd.Item);
			for (int i = 0; i < itmbuf.Length; i++)
				buf[ofx++] = itmbuf[i];
			if (index != 0)
				buf[ofx++] = index;
			buf[ofx++] = 0x00;
			buf[ofx++] = (byte)((pnd.Unit >> 8) & 0xff);
			buf[ofx++] = (byte)(pnd.Unit & 0xff);
			var fv = pnd.Data[index];
			// A null value or a zero mantissa is sent as four zero bytes, and the exponent is
			// dropped.
			if (fv == null || fv.Mantissa == 0x00)
			{
				buf[ofx++] = 0x00;
				buf[ofx++] = 0x00;
				buf[ofx++] = 0x00;
				buf[ofx++] = 0x00;
			}
			else
			{
				buf[ofx++] = (byte)(fv.Exponent & 0xff);
				// Only the low 24 bits of the mantissa and the low 8 bits of the exponent are
				// kept.
				buf[ofx++] = (byte)((fv.Mantissa >> 16) & 0xff);
				buf[ofx++] = (byte)((fv.Mantissa >> 8) & 0xff);
				buf[ofx++] = (byte)(fv.Mantissa & 0xff);
			}

			return ofx;
		}
	}

}
