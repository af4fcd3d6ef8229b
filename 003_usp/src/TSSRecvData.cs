/*
 * Parses a reply in one of two forms. A binary command reply has its result byte checked, and a
 * basic-status reply also has its state, flow, volume, dose and weight decoded. A rack XML element
 * is valid whenever it is present.
 */
using System;
using System.Xml.Linq;

namespace usp
{
	/// <summary>
	/// ポンプまたはRACからの応答データ
	/// </summary>
	class TSSRecvData
	{
		internal bool IsValid { get; }
		internal string ErrMessage { get; } = "";
		internal XElement XmlData { get; }
		// CMD応答（シーケンス, コマンド, サブコマンド2, 実行結果, データ...）
		internal byte[] Data { get; }
		// 基本動作状態（コマンド0x01/0x0000）の応答のときだけ以下が入る
		internal bool IsBasicStatus { get; }
		internal int State { get; }
		internal double Flow { get; }
		internal double Volume { get; }
		internal double DoseRate { get; }
		internal int DoseUnit { get; }
		internal double Weight { get; }

		/// <summary>
		/// CMD応答
		/// </summary>
		/// <param name="cmd"></param>
		internal TSSRecvData(byte[] cmd)
		{
			Data = cmd;
			// Shorter replies stay invalid, with only this message set.
			if (cmd.Length < 5) {
				ErrMessage = string.Format("応答データ長が不足しています: {0}", cmd.Length);
				return;
			}
			ErrMessage = cmd[4] switch {
				0x00 => "",
				0x11 => "コマンドまたはサブコマンドが不明です",
				0x12 => "現在実行できないコマンドです",
				0x13 => "メッセージが短すぎます",
				0x14 => "メッセージが長すぎます",
				0x15 => "パラメータが範囲外です",
				_ => string.Format("不明な実行結果です: {0:X2}", cmd[4])
			};
			IsValid = cmd[4] == 0x00;
			// Basic status needs result 0, command 0x01, subcommand 0x0000 and at least 34 bytes;
			// otherwise the decoded fields stay 0.
			if (!IsValid || cmd[1] != 0x01 || cmd[2] != 0x00 || cmd[3] != 0x00 || cmd.Length < 34) return;
			// 基本動作状態
			IsBasicStatus = true;
			// State is the upper nibble of byte 7. The values are big-endian in 0.01 steps, so
			// flow bytes 00 01 F4 give 5.00.
			State = cmd[7] >> 4;
			Flow = Cal.Bin2Dbl(0.01, cmd[16], cmd[17], cmd[18]);
			Volume = Cal.Bin2Dbl(0.01, cmd[19], cmd[20], cmd[21]);
			DoseRate = Cal.Bin2Dbl(0.01, cmd[25], cmd[26], cmd[27]);
			DoseUnit = cmd[28];
			// 0xFFFFは体重機能OFF
			Weight = (cmd[29] == 0xFF && cmd[30] == 0xFF) ? 0.0 : Cal.Bin2Dbl(0.1, cmd[29], cmd[30]);
		}

		/// <summary>
		/// RAC応答（RAC_DAT要素）
		/// </summary>
		/// <param name="racDat"></param>
		internal TSSRecvData(XElement racDat)
		{
			XmlData = racDat;
			IsValid = racDat != null;
		}
	}
}
