/*
 * A WPF user control that shows received raw data and parsed measurement values in two text boxes,
 * with Open/Close buttons that call host-supplied start and stop actions. Its context menus show
 * and reload settings, choose the receive and log files, and copy, save or clear the text box the
 * menu was opened on. Callers push data in through SetRecvText and ShowCaltetiaData. Text or a
 * file dropped on the raw box goes to Caltetia.AppWin.DataRecv. Settings live in the shared static
 * CaltetiaEnv dictionaries, which several handlers read and change, so Caltetia must be assigned
 * before these paths run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using Microsoft.Win32;

using CaltetiaCtrls;


namespace CaltetiaCtrls
{
    public partial class BaseControl : UserControl
    {
        /// <summary>
        /// When true, SetRecvText appends incoming text instead of replacing it. It starts false,
        /// and only the context-menu toggle changes it.
        /// </summary>
        bool appendMode;
        /// <summary>
        /// Dereferenced without a null check by SetRecvText, the settings reload, the attach
        /// handler and the drop handler, so it must be set before any of them run.
        /// </summary>
        public CaltetiaCtrl? Caltetia;
        /// <summary>
        /// Called by the Open and Close button handlers. If an action is left null, clicking that
        /// button does nothing.
        /// </summary>
        public Action? MonitorStart;
        public Action? MonitorStop;

        public BaseControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the text directly on the UI thread. From any other thread it uses
        /// Dispatcher.Invoke, which blocks the caller until the UI thread has applied the text.
        /// </summary>
        internal void SetTbxText(TextBox tbx, string text)
        {
            if (Dispatcher.CheckAccess())
            {
                tbx.Text = text;
            }
            else
            {
                Dispatcher.Invoke(() => tbx.Text = text);
            }

        }

        /// <summary>
        /// Same marshaling as SetTbxText, but adds the text to the end of the existing content.
        /// </summary>
        internal void AppendTbxText(TextBox tbx, string text)
        {
            if (Dispatcher.CheckAccess())
            {
                tbx.AppendText(text);
            }
            else
            {
                Dispatcher.Invoke(() => tbx.AppendText(text));            
            }

        }

        /// <summary>
        /// tbxRawData にテキストをセットする
        /// </summary>
        /// <param name="text"></param>
        public void SetRecvText(string text)
        {
            if (appendMode)
            {
                // Called as a static method: member-call syntax would bind to TextBox's own
                // AppendText, which is not marshaled to the UI thread.
                TextBoxExtensions.AppendText(tbxRawData, text);
            }
            else
            {
                tbxRawData.SetText(text);
            }
            // Stamped on every call, in both append and replace mode, using the local long time
            // format.
            Caltetia.RecvTime = DateTime.Now.ToLongTimeString();
        }

        /// <summary>
        /// 解析データを TextBox に書き出し、ファイルに保存
        /// </summary>
        /// <param name="lst"></param>
        public void ShowCaltetiaData(List<CaltetiaNumData> lst)
        {
            StringBuilder sb = new StringBuilder(2048);
            foreach (CaltetiaNumData m in lst)
            {
                // Each line starts with the item name and its unit as four uppercase hex digits;
                // for example, unit 26 gives "Name (0x001A) = ".
                sb.Append(m.Item + " (0x" + m.Unit.ToString("X4") + ") = ");
                // Paired items print three Data entries; others print only the first. Null entries
                // are skipped, so a line can end right after "= ".
                int n = m.isPaired ? 3 : 1;
                for (int i = 0; i < n; i++)
                {
                    if (m.Data[i] != null)
                        sb.Append(m.Data[i].Mantissa.ToString() + "^" + m.Data[i].Exponent.ToString() + "\t");
                }
                sb.AppendLine();

            }

            string toWrite = sb.ToString();
            tbxAnalyzedData.SetText(toWrite);

            // The same text shown in the box is also passed to the file-save helper, under the
            // "ParseDataFile" key with the ".prs" extension.
            CaltetiaEnv.SaveToFile("ParseDataFile", ".prs", toWrite);

        }

        /// <summary>
        /// Open/Close ボタンの制御
        /// </summary>
        /// <param name="stat">0: 両方非表示,  1: 両方非アクティブ, 2: 両方表示・アクティブ(初期状態)</param>
        public void SetControlStat(int stat = 2)
        {
            // Any value other than 0 or 1, including negatives, takes the default branch. Case 0
            // hides the buttons but leaves IsEnabled as it was.
            switch (stat)
            {
                case 0:
                    tbxRawData.IsReadOnly = tbxAnalyzedData.IsReadOnly = true;
                    btnOpen.Visibility = btnClose.Visibility = Visibility.Hidden;
                    break;

                case 1:
                    tbxRawData.IsReadOnly = tbxAnalyzedData.IsReadOnly = true;
                    btnOpen.Visibility = btnClose.Visibility = Visibility.Visible;
                    btnOpen.IsEnabled = btnClose.IsEnabled = false;
                    break;

                default:
                    tbxRawData.IsReadOnly = tbxAnalyzedData.IsReadOnly = false;
                    btnOpen.Visibility = btnClose.Visibility = Visibility.Visible;
                    btnOpen.IsEnabled = btnClose.IsEnabled = true;
                    break;

            }
        }

        /// <summary>
        /// Each box is checked for null separately, so one missing box does not stop the other from
        /// being updated.
        /// </summary>
        public void SetTextBoxMode(bool readOnly = true)
        {
            if (tbxRawData != null)
            {
                tbxRawData.IsReadOnly = readOnly;
            }
            if (tbxAnalyzedData != null)
            {
                tbxAnalyzedData.IsReadOnly = readOnly;
            }
        }

        private void CtrlMonStart(object sender, RoutedEventArgs e)
        {
            MonitorStart?.Invoke();
        }

        private void CtrlMonStop(object sender, RoutedEventArgs e)
        {
            MonitorStop?.Invoke();
        }

        /// <summary>
        /// 設定コンテキストメニューの表示ボタンのイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CMenu_ViewConfig(object sender, RoutedEventArgs e)
        {
            SetConfToTextBox();
        }

        /// <summary>
        /// 設定コンテキストメニューの設定ファイル再読込ボタンのイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CMenu_ReloadConfig(object sender, RoutedEventArgs e)
        {
            string? cf;
            // The stored path is used only if the key exists and the file is still on disk.
            // Otherwise the user is asked, and cancelling returns without reloading anything.
            if (!(CaltetiaEnv.Conf.TryGetValue("ConfFilePath", out cf) && File.Exists(cf)))
            {
                OpenFileDialog openFileDlg = new OpenFileDialog
                {
                    Title = "設定ファイルを指定してください",
                    DefaultExt = ".txt",
                    Filter = "設定ファイル(*.txt)|*.txt|すべてのファイル|*.*",
                };

                if (openFileDlg.ShowDialog() == true)
                {
                    CaltetiaEnv.Conf["ConfFilePath"] = cf = openFileDlg.FileName;
                }
                else return;
            }

            // Order matters: the file is parsed first so ParsePortName sees the new values, then
            // PortName is raised so bindings refresh, then the updated settings are displayed.
            CaltetiaEnv.ParseConfFile(cf);
            Caltetia.ParsePortName();
            Caltetia.NotifyPropertyChanged("PortName");
            SetConfToTextBox();
        }

        /// <summary>
        /// 設定コンテキストメニューのRecvDataFile ファイル設定ボタンのイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CMenu_RecvDataFile(object sender, RoutedEventArgs e)
        {
            string fn;
            // With no stored RecvDataFile, the dialog suggests "rcvdata.dat".
            if (!CaltetiaEnv.Conf.TryGetValue("RecvDataFile", out fn)) fn = "rcvdata.dat";

            SaveFileDialog saveFileDlg = new SaveFileDialog
            {
                Title = "受信データ保存ファイル名を指定してください",
                FileName = fn,
                DefaultExt = ".dat",
                Filter = "受信データファイル(*.dat)|*.dat|すべてのファイル|*.*",
            };

            // Cancelling removes RecvDataFile, so a cancel clears any earlier choice instead of
            // keeping it.
            if (saveFileDlg.ShowDialog() == true)
            {
                CaltetiaEnv.Conf["RecvDataFile"] = saveFileDlg.FileName;
            }
            else CaltetiaEnv.Conf.Remove("RecvDataFile");
        }

        /// <summary>
        /// 設定コンテキストメニューのログファイル設定ボタンのイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CMenu_SetLogFile(object sender, RoutedEventArgs e)
        {
            string fn;
            if (!CaltetiaEnv.Conf.TryGetValue("LogFile", out fn)) fn = "module.log";

            SaveFileDialog saveFileDlg = new SaveFileDialog
            {
                Title = "ログファイル名を指定してください",
                FileName = fn,
                DefaultExt = ".log",
                Filter = "ログファイル(*.log)|*.log|テキストファイル(*.txt)|*.txt|すべてのファイル|*.*",
            };
            // Null when the dialog is cancelled. The old listener is removed either way.
            string? logfn = saveFileDlg.ShowDialog() == true ? saveFileDlg.FileName : null;
            try
            {
                // The listener is found by its name. The loop breaks right after Remove so
                // enumeration does not go on over the changed collection.
                foreach (var t in Trace.Listeners)
                {
                    if (((TraceListener)t).Name == "CaltetiaTraceListener")
                    {
                        Trace.Listeners.Remove(((TraceListener)t));
                        ((TraceListener)t).Close();     // 前のログファイルを閉じる
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and the new listener is still added below.
                CaltetiaEnv.Log("Trace Listener の更新に失敗しました:" + ex.Message);
            }

            if (logfn != null)
            {
                // The new listener reuses the same name so the next call can find and close it.
                // AutoFlush writes every trace line to the file at once.
                Trace.Listeners.Add(new TextWriterTraceListener(logfn, "CaltetiaTraceListener"));
                Trace.AutoFlush = true;
                CaltetiaEnv.Log("Trace Start.");
            }

            // If the dialog is cancelled, logfn is null. The old listener has already been
            // removed, so file logging stops and "LogFile" is removed (a null value would make
            // ParseConfFile throw on the next settings reload).
            if (logfn != null) CaltetiaEnv.Conf["LogFile"] = logfn;
            else CaltetiaEnv.Conf.Remove("LogFile");
        }

        /// <summary>
        /// 設定コンテキストメニューの動作中のNVプロセスに接続ボタンのイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CMenu_AttachRunningNv(object sender, RoutedEventArgs e)
        {
            if (CaltetiaEnv.AttachRunningNv())
            {
                CaltetiaEnv.Log("動作中のpaperChartに接続しました");
                // Raises change notifications for both properties in one call.
                Caltetia.NotifyPropertyChanged(["NvHandle","StartTime"]);
            }
            else
            {
                CaltetiaEnv.Log("paperChartへの接続に失敗しました");
            }
        }

        /// <summary>
        /// Module の設定と起動引数を tbxAnalyzedData に書き出す
        /// </summary>
        private void SetConfToTextBox()
        {
            // Fixed values come first, then the Conf, Argv and Items dictionaries in their
            // enumeration order.
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendLine("=== Base ===");
            sb.AppendLine("IsVisible=" + CaltetiaEnv.IsVisible.ToString());
            sb.AppendLine("ReqInterval=" + CaltetiaEnv.ReqInterval.ToString());
            sb.AppendLine("IsSuppressZero=" + CaltetiaEnv.IsSuppressZero.ToString());
            sb.AppendLine("ListenPort=" + CaltetiaEnv.ListenPort.ToString());
            sb.AppendLine("ServerName=" + CaltetiaEnv.ServerName);
            sb.AppendLine("ServerPort=" + CaltetiaEnv.ServerPort.ToString());
            // Window handles are shown as eight uppercase hex digits.
            sb.AppendLine("NV hWnd=" + CaltetiaEnv.NvHwnd.ToString("X8"));
            sb.AppendLine("Frame hWnd=" + CaltetiaEnv.FrameHwnd.ToString("X8"));
            sb.AppendLine("My hWnd=" + CaltetiaEnv.MyHwnd.ToString("X8"));
            sb.AppendLine("CaltetiaPortName=" + CaltetiaEnv.CaltetiaPortName);
            sb.AppendLine("CaltetiaBaudRate=" + CaltetiaEnv.CaltetiaBaudRate.ToString());
            sb.AppendLine("IsStartByPaperChart=" + CaltetiaEnv.IsStartByPaperChart.ToString());
            sb.AppendLine("StartTime=" + CaltetiaEnv.StartTime.ToString());
            sb.AppendLine("=== Conf ===");
            foreach (var m in CaltetiaEnv.Conf)
                sb.AppendLine(m.Key + "=" + m.Value);
            sb.AppendLine("=== Arg ===");
            foreach (var m in CaltetiaEnv.Argv)
                sb.AppendLine(m.Key + "=" + m.Value);
            sb.AppendLine("=== Items ===");
            foreach (var m in CaltetiaEnv.Items)
                sb.AppendLine(m.Key + "=" + m.Value);

            // This overwrites the parsed-data box. The next ShowCaltetiaData replaces it again.
            tbxAnalyzedData.Text = sb.ToString();

        }

        private void CMenuTbx_AllCopy(object sender, RoutedEventArgs e)
        {
            //context menu が参照している TextBox
            MenuItem m = sender as MenuItem;
            // PlacementTarget is the control the menu was opened on, so one handler serves both
            // text boxes. Targets that are not a TextBox are ignored.
            UIElement tbx = (m.Parent as ContextMenu).PlacementTarget;
            if (tbx is TextBox)
            {
                Clipboard.SetText((tbx as TextBox).Text);
            }
        }

        private void CMenuTbx_SaveAs(object sender, RoutedEventArgs e)
        {
            //context menu が参照している TextBox
            MenuItem m = sender as MenuItem;
            UIElement tbx = (m.Parent as ContextMenu).PlacementTarget;
            if (tbx is TextBox)
            {
                SaveFileDialog saveFileDlg = new SaveFileDialog
                {
                    Title = "保存するファイル名を指定してください",
                    FileName = "recv.txt",
                    DefaultExt = ".txt",
                    Filter = "テキストファイル(*.txt)|*.txt|すべてのファイル|*.*",
                };

                if (saveFileDlg.ShowDialog() == true)
                {
                    // OpenFile creates or overwrites the chosen file. StreamWriter writes the text
                    // as UTF-8.
                    using (Stream stream = saveFileDlg.OpenFile())
                    using (StreamWriter sw = new StreamWriter(stream))
                        sw.Write((tbx as TextBox).Text);
                }
            }
        }

        private void CMenuTbx_Clear(object sender, RoutedEventArgs e)
        {
            //context menu が参照している TextBox
            MenuItem m = sender as MenuItem;
            UIElement tbx = (m.Parent as ContextMenu).PlacementTarget;
            // Setting Text to null leaves the box empty.
            if (tbx is TextBox)
            {
                (tbx as TextBox).Text = null;
            }
        }

        private void MessageTbx_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Accepts dropped files, or text including formats that can convert to text, as a
            // copy. Marking the event handled keeps the TextBox's own drag logic from overriding
            // this effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text, true) ?
                DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void TbxRawData_Drop(object sender, DragEventArgs e)
        {
            byte[]? buf;
            // Text is checked before files, so data that offers both is read as text. ASCII
            // encoding turns any non-ASCII character into '?'.
            if (e.Data.GetDataPresent(DataFormats.Text, true))
            {
                buf= Encoding.ASCII.GetBytes(e.Data.GetData(DataFormats.Text, true) as string);
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Only the first dropped file is read; any others are ignored.
                if (files == null || !File.Exists(files[0]))
                    return;
                buf =  File.ReadAllBytes(files[0]);
            }
            else return;
            // The bytes are passed on with their full length.
            Caltetia.AppWin.DataRecv(buf, buf.Length);
        }

        private void CMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            // The check mark is synced from appendMode each time the menu opens, so it always
            // shows the current mode.
            CMenuAppendText.IsChecked = appendMode;
        }

        private void CMenu_AppendText(object sender, RoutedEventArgs e)
        {
            // Only the field is toggled here; the check mark is updated the next time the menu
            // opens.
            appendMode = !appendMode;
        }




    }
}
