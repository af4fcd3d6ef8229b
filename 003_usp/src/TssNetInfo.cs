/*
 * Holds one numbered network profile: LAN and Wi-Fi addressing, the Wi-Fi encryption choice, the
 * server endpoint and the notification timing. Addresses are kept as plain strings, and the static
 * CheckIpAddress turns a dotted-quad string into an IPAddress or null so that input can be checked
 * before it is stored. WifiEncList is one shared list, and the position of an entry in it is the
 * number that other settings refer to.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace usp
{
	/// <summary>
	/// 通信環境設定（RACの設定No.ごと）
	/// </summary>
	public class TssNetInfo
	{
		public int No { get; set; }
		public string Name { get; set; }
		public bool IsProfEnable { get; set; }
		public bool IsLanEnable { get; set; }
		public string LanIP { get; set; }
		public string LanMask { get; set; }
		public string LanGW { get; set; }
		public bool IsWifiEnable { get; set; }
		public string WifiIP { get; set; }
		public string WifiMask { get; set; }
		public string WifiGW { get; set; }
		public int WifiSet1 { get; set; }
		// WifiEncListの番号
		public int WifiSet2 { get; set; }
		public string Ssid { get; set; }
		public string EncryptKey { get; set; }
		public string ServerIP { get; set; }
		public int ServerPort { get; set; }
		public bool IsPeriodicNotify { get; set; }
		public bool IsEventNotify { get; set; }
		public int PeriodicInterval { get; set; }
		public int WaitTimeOut { get; set; }

		/// <summary>
		/// Pairs a two-letter key code with a display name; ToString returns only the name, so a
		/// list control bound to WifiEncList shows the names.
		/// </summary>
		public class WifiEnc
		{
			public string RacKey { get; }
			public string Name { get; }
			public WifiEnc(string key, string name) { RacKey = key; Name = name; }
			public override string ToString() => Name;
		}

		/// <summary>
		/// 暗号化方式（TSSClient.EncryptTextと同じ順）
		/// </summary>
		public static List<WifiEnc> WifiEncList { get; } = new List<WifiEnc> {
			new WifiEnc("OP", "Open"), new WifiEnc("E1", "WEP1"), new WifiEnc("E2", "WEP2"),
			new WifiEnc("E3", "WEP3"), new WifiEnc("E4", "WEP4"), new WifiEnc("AT", "WPA/TKIP"),
			new WifiEnc("AA", "WPA/AES"), new WifiEnc("BT", "WPA2/TKIP"), new WifiEnc("BA", "WPA2/AES"),
		};

		public override string ToString()
		{
			// Two-digit number, then the name, with a suffix for a disabled profile: No 3, Name
			// "A", IsProfEnable false gives "03: A (無効)".
			return string.Format("{0:D2}: {1}{2}", No, Name, IsProfEnable ? "" : " (無効)");
		}

		/// <summary>
		/// ドット区切りのIPv4アドレスならIPAddressを返す．それ以外はnull
		/// </summary>
		public static IPAddress CheckIpAddress(string str)
		{
			// A null input makes s null through ?. and returns null; exactly four dot-separated
			// parts are required, so "192.168.0" and "1.2.3.4.5" both fail.
			var s = str?.Split('.');
			if (s == null || s.Length != 4) return null;
			var b = new byte[4];
			for (int i = 0; i < 4; i++) {
				// NumberStyles.None allows digits only, with no sign or spaces, and byte parsing
				// rejects values over 255, so "-1", "256" and the empty part in "1..2.3" all
				// return null.
				if (!byte.TryParse(s[i], NumberStyles.None, CultureInfo.InvariantCulture, out b[i])) return null;
			}
			return new IPAddress(b);
		}
	}
}
