/*
 * Builds a WPF window that lists cases from text files in a data folder, filtered by a date range
 * and an optional room. Window_Loaded reads CaltetiaEnv.Items, CaltetiaEnv.Conf and an optional
 * dircnf.txt to fill the room combo box, the folder menu entries, DateItem, CustomList and the
 * grid columns, and GetFileList depends on _dispItemList and DateItem being set there. The folder
 * menus, the folder dialog and the search button all end in GetFileList, which remembers the
 * folder in preFolder. Double click, Enter or the open menu pass the selected row's file to
 * OpenChartFile, and header clicks sort the rows by the column's binding path.
 */
#pragma warning disable CS0108

namespace OpenCaltetiaFile
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Linq;
    using System.Text.RegularExpressions;

    using CaltetiaCtrls;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved in Window_Loaded and left null when no setting exists; File.Exists(null) is
        /// false, so OpenChartFile then shows its error message.
        /// </summary>
        private string NvExePath;
        /// <summary>
        /// Name of the chart item whose date decides whether a case is inside the range; that date
        /// also fills the first list column.
        /// </summary>
        private string DateItem;
        /// <summary>
        /// Folder of the last listing, reused by the search button; it may stay null when no folder
        /// setting was found, in which case GetFileList shows the folder message.
        /// </summary>
        private string preFolder;
        /// <summary>
        /// True for the single-day choices; GetFileList then uses the start date as both ends and
        /// ignores the end picker.
        /// </summary>
        private bool isOneDay;
        /// <summary>
        /// First name part of each display column spec, in column order; an entry may hold
        /// '|'-separated item names tried in turn, and entry 0 is never read because column 0
        /// always shows the date.
        /// </summary>
        private List<string> _dispItemList;
        /// <summary>
        /// Trimmed summary item names handed to the info window; null when the summary setting is
        /// absent.
        /// </summary>
        private string[] CustomList = null;
        /// <summary>
        /// Polled during a scan so that holding Esc stops reading further files.
        /// </summary>
        private const int VK_ESCAPE = 0x1B;
        /// <summary>
        /// List-type settings may separate entries by comma or tab.
        /// </summary>
        private readonly char[] SepChars = { ',', '\t' };
        /// <summary>
        /// Used with a split count of 2, so an '=' inside the value stays part of it.
        /// </summary>
        private readonly char[] EQUAL = { '=' };

        #region ﾒｯｾｰｼﾞﾌｨﾙﾀ代替

        /// <summary>
        /// A negative result means the high bit is set, i.e. the key is down at the moment of the
        /// call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern short GetAsyncKeyState(int vKey);

        #endregion

        #region ｿｰﾄ機能 http://msdn.microsoft.com/ja-jp/expression/gg559144

        /// <summary>
        /// Remembered so a second click on the same header can reverse the order.
        /// </summary>
        private GridViewColumnHeader lastHeaderClicked = null;

        private ListSortDirection lastDirection = ListSortDirection.Ascending;

        #endregion

        #region ﾌｧｲﾙ名にﾊﾟｽ文字ｺｰﾄﾞ引用ﾃﾞｰﾀを用いる正規表現

        /// <summary>
        /// The lazy group captures the text between each pair of double quotes, without the quotes;
        /// for "D:\data" "Main" the captures are D:\data and Main.
        /// </summary>
        private const string QUOTE_EXPRESSION = @"\""(.*?)\""";

        #endregion

        public MainWindow()
        {
            InitializeComponent();

            // These texts must match the case labels in DateTypeComboBox_SelectionChanged exactly,
            // or the default branch runs.
            DateTypeComboBox.ItemsSource = new string[]
            {
                "本日", "指定日", "期間指定",
                "今週", "先週", "今月", "先月", "全データ"
            };
            // Both pickers get a date here, so reading SelectedDate.Value in GetFileList does not
            // meet an empty picker at first.
            StartDatePicker.SelectedDate = EndDatePicker.SelectedDate = DateTime.Today;
            // Index 2 selects the range choice.
            DateTypeComboBox.SelectedIndex = 2;

            // Upper limits on how many matching cases one listing adds.
            CaseNumComboBox.ItemsSource = new int[]{ 20, 50, 100, 500, 1000, 2000, 10000 };
            // Index 2 makes 100 the default limit.
            CaseNumComboBox.SelectedIndex = 2;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs in Loaded, after the window has a native handle, so the helper returns a real
            // handle; both handles are shown as eight hex digits.
            CaltetiaEnv.MyHwnd = new WindowInteropHelper(this).Handle;
            MyHwndSBItem.Content = CaltetiaEnv.MyHwnd.ToString("X8");
            CaltetiaHwndSBItem.Content = CaltetiaEnv.NvHwnd.ToString("X8");

            // ｺﾝﾎﾞﾎﾞｯｸｽ 手術室
            List<string> l = new List<string>() { "--" };
            string s;
            // The first of op_room, room and OR that is present wins; later keys are ignored.
            if      (CaltetiaEnv.Items.ContainsKey("op_room")) s = CaltetiaEnv.Items["op_room"];
            else if (CaltetiaEnv.Items.ContainsKey("room"))    s = CaltetiaEnv.Items["room"];
            else if (CaltetiaEnv.Items.ContainsKey("OR"))      s = CaltetiaEnv.Items["OR"];
            else                                          s = null;
            if(s is not null)
            {
                // Entries are not trimmed, so spaces around a name become part of the room text
                // used in the file pattern; the leading "--" entry means any room.
                l.AddRange(s.Split(SepChars));
            }
            OpRoomComboBox.ItemsSource = l;
            OpRoomComboBox.SelectedIndex = 0;

            // NV.exe path
            if (CaltetiaEnv.Items.TryGetValue("path", out s)
             || CaltetiaEnv.Items.TryGetValue("nv_path", out s)
             || CaltetiaEnv.Conf.TryGetValue("NvPath", out s) )
            {
                // Only the first double-quoted part of a settings value is used; an unquoted path
                // yields an empty string, so File.Exists fails later and opening charts shows the
                // error. NvPath, found beside the program, is stored without quotes and used as is.
                NvExePath = CaltetiaEnv.Conf.TryGetValue("NvPath", out string nv) && s == nv ? nv : ExtractFirstQuote(s);
                CaltetiaEnv.Log($"NV.exe: {NvExePath}");
            }
            else
            {
                CaltetiaEnv.Log($"NV.exe が指定されていません");
            }

            // Insertion index, so folder entries appear at the top of the File menu in the order
            // found, ahead of its existing items.
            int menuSeq = 0;
            // Holds the first folder found, which becomes the default search folder.
            string lastFolder = null;

            #region add items by env

            if (CaltetiaEnv.Items.TryGetValue("data_directory", out lastFolder)
                || CaltetiaEnv.Items.TryGetValue("data_folder", out lastFolder))
            {
                var item = new MenuItem
                {
                    Header = "データフォルダ",
                    ToolTip = "データフォルダ (" + lastFolder + ")",
                    Tag = lastFolder
                };
                item.Click += FolderMenuSelected;
                // Each folder item carries its path in Tag, which FolderMenuSelected reads back.
                FileMenu.Items.Insert(menuSeq++, item);
            }

            if (CaltetiaEnv.Conf.TryGetValue("DataDirectory", out string td))
            {
                var item = new MenuItem
                {
                    Header = "ローカルフォルダ",
                    ToolTip = "ローカルフォルダ (" + td + ")",
                    Tag = td
                };
                item.Click += FolderMenuSelected;
                FileMenu.Items.Insert(menuSeq++, item);

                // The local folder only becomes the default when the environment gave none.
                if (string.IsNullOrEmpty(lastFolder))
                {
                    lastFolder = td;
                }
            }

            // Looks for dircnf.txt in the ConfDirectory setting, else in the program's base
            // directory; td is reused here and overwritten.
            var dircnf = Path.Combine( 
                CaltetiaEnv.Conf.TryGetValue("ConfDirectory", out td) ? td 
                : AppDomain.CurrentDomain.BaseDirectory, 
                "dircnf.txt");
            CaltetiaEnv.Log($"dircnf.txt: {dircnf}");
            if (File.Exists(dircnf))
            {
                // Read with the Const.SJIS encoding.
                string[] lines = File.ReadAllLines(dircnf, Const.SJIS);
                foreach(var line in lines)
                {
                    if(string.IsNullOrWhiteSpace(line)){
                        continue;
                    }
                    // A line starting with "//" or '#' is skipped; otherwise any text from "//"
                    // onward is cut off as a comment.
                    var pos = line.IndexOf("//");
                    if( pos == 0 || line[0] == '#' ){
                        continue;
                    }
                    var sln = (pos > 0) ? line.Substring(0, pos) : line;
                    sln = sln.Trim();
                    // Only lines beginning with these two keys are used; all other lines are
                    // ignored.
                    if(sln.StartsWith("data_directory") || sln.StartsWith("save_directory"))
                    {
                        var items = sln.Split( EQUAL, 2 );
                        // The first quoted value is the folder and an optional second is the
                        // caption; a line without quotes is skipped.
                        var args = ExtractAllQuotes(items[1]);
                        if(args.Count==0){
                            continue;
                        }
                        // Without a caption the key becomes the header, e.g. save_directory =
                        // "D:\out" gives header "save directory" and tag D:\out.
                        var name = args.Count > 1 ? args[1] : items[0].Trim().Replace('_', ' ');
                        var item = new MenuItem
                        {
                            Header  = name, 
                            ToolTip = name + " (" + args[0] + ")",
                            Tag     = args[0]
                        };
                        item.Click += FolderMenuSelected;
                        FileMenu.Items.Insert(menuSeq++, item);

                        // Only takes effect when no folder was found earlier, since lastFolder is
                        // still null then.
                        lastFolder ??= args[0];
                    }
                }
            }
            else
            {
                CaltetiaEnv.Log($"dircnf.txt が見つかりません");
            }

            #endregion

            // The first folder found is shown in the status bar and reused by the search button.
            preFolder = lastFolder;
            CaltetiaFileSBItem.Content = lastFolder;

            #region date item
            DateItem = null;
            if( CaltetiaEnv.Items.ContainsKey("date_item") )
            {
                DateItem = CaltetiaEnv.Items["date_item"];
            }
            else if( CaltetiaEnv.Items.ContainsKey("base_item") )
            {
                DateItem = CaltetiaEnv.Items["base_item"];
            }
            else
            {
                // Fallback item name when neither date_item nor base_item is set.
                DateItem = "記録開始";
            }
            #endregion

            #region custom list
            if (CaltetiaEnv.Items.ContainsKey("summary"))
            {
                CustomList = CaltetiaEnv.Items["summary"].Split(SepChars).Select(x => x.Trim()).ToArray();
            }
            #endregion

            // Each entry is names?header:width, and names may list '|'-alternatives;
            // "実施術名1|予定術名1?術式:200" looks up 実施術名1, then 予定術名1, under header 術式 with width 200.
            const string displayDefault = "手術日時:110,手術室:50,ID:80,漢字姓名?氏名:100,性別:40,科別?診療科:50,実施術名1|予定術名1?術式:200,麻酔1?麻酔科医:80";
            string disp;
            if      (CaltetiaEnv.Items.ContainsKey("display"))   disp = CaltetiaEnv.Items["display"];
            else if (CaltetiaEnv.Items.ContainsKey("listitems")) disp = CaltetiaEnv.Items["listitems"];
            else                                            disp = displayDefault;

            _dispItemList = new List<string>();
            int num = 0;
            var doi = disp.Split(SepChars);
            foreach (string item in doi)
            {
                var tokens = item.Split(':');
                // Width falls back to 60 when there is no ':' or the part after it is not a
                // number.
                int width = (tokens.Count() > 1 && int.TryParse(tokens[1], out int n)) ? n : 60;
                var names = tokens[0].Split('?').Select(x => x.Trim()).ToArray();
                // Header text is the part after '?', else the item name itself.
                string hedr = names.Count() > 1 ? names[1] : names[0];
                _dispItemList.Add(names[0]);

                // Column n binds to OpCaseList.Items[n]; num rises once per spec, so columns and
                // row cells line up, and this path is also the sort key in OpCaseListHeader_Click.
                var cb = new Binding($"Items[{num++}]");

                OpCaseLvGrid.Columns.Add( new GridViewColumn
                {
                    Header = hedr,
                    Width = width,
                    DisplayMemberBinding = cb
                } );
            }
        }

        #region ﾒﾆｭｰ操作

        /// <summary>
        /// ﾌｧｲﾙが指定されたﾌｫﾙﾀﾞを検索する
        /// </summary>
        private void FolderMenuSelected(object sender, RoutedEventArgs e)
        {
            // Tag holds the folder string stored when the menu item was built.
            var folder = (e.Source as MenuItem).Tag as string;

            CaltetiaFileSBItem.Content = folder;

            Mouse.OverrideCursor = Cursors.Wait;
            if (Directory.Exists(folder))
            {
                // GetFileList sets and clears the wait cursor itself as well.
                GetFileList(folder);
            }
            else
            {
                MessageBox.Show("Path: " + folder + "にアクセスできません",
                    "アクセスエラー", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// 閉じるﾒﾆｭｰ
        /// </summary>
        private void FileExitMenu_Click(object sender, RoutedEventArgs e)
        {
            if( MessageBox.Show( "アプリケーションを終了します",  "終了確認",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes )
            {
                Application.Current.Shutdown();
            }
        }

        // 編集メニュー - コピー
        private void EditCopyMenu_Click(object sender, RoutedEventArgs e)
        {
            // 選択した症例の行を列ごとにﾀﾌﾞ区切りでｺﾋﾟｰする
            OpCaseList sel = OpCaseListView.SelectedItem as OpCaseList;
            if (sel is not null)
            {
                // Cells are joined with tabs and the line ends with a newline; string.Join writes
                // null cells as empty text.
                Clipboard.SetText(string.Join("\t", sel.Items) + Environment.NewLine);
            }
        }

        #endregion

        #region コントロール操作

        // 検索
        private void SearchFileButton_Click(object sender, RoutedEventArgs e)
        {
            // 最後に検索したﾌｫﾙﾀﾞを表示する
            GetFileList(preFolder);
        }

        /// <summary>
        /// フォルダを選択
        /// </summary>
        private void FileSelFolderMenu_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder dialog from WPF.
            var dialog = new System.Windows.Forms.FolderBrowserDialog();

            dialog.Description = "paperChartのデータが保存されているフォルダを選択してください";
            dialog.ShowNewFolderButton = false;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var folder = dialog.SelectedPath;
                CaltetiaFileSBItem.Content = folder;
                GetFileList(folder);
            }
        }

        /// <summary>
        /// Returns how many cases were listed, or 0 when the folder does not exist.
        /// </summary>
        private int GetFileList(string folder)
        {
            if (!Directory.Exists(folder))
            {
                MessageBox.Show($"データフォルダを正しく指定してください", folder, 
                                    MessageBoxButton.OK, MessageBoxImage.Hand);
                return 0;
            }
            // Stores the folder so the search button repeats this listing.
            if( string.IsNullOrEmpty(preFolder) || preFolder != folder )
            {
                CaltetiaFileSBItem.Content = preFolder = folder;
            }

            var start = StartDatePicker.SelectedDate.Value;
            // In single-day mode both ends are the start date.
            var end   = isOneDay ? start : EndDatePicker.SelectedDate.Value;

            #region サーチファイルの変更

            // Builds a three-character name prefix for year, month and day; a position stays '?'
            // unless start and end agree on it and on the positions before it, so the file filter
            // only narrows what is certain. Example: start and end in the same year but different
            // months give "Y??", where Y is the year code, even on the same day number.
            var pattern = new char[] { '?', '?', '?' };
            if (start.Year == end.Year)
            {
                pattern[0] = Const.Num36Char(start.Year - 2000, wildValue: '-');
                if (start.Month == end.Month)
                {
                    pattern[1] = Const.Num36Char(start.Month, wildValue: '-');
                    if (start.Day == end.Day)
                    {
                        pattern[2] = Const.Num36Char(start.Day, wildValue: '-');
                    }
                }
            }
            // Pattern for DirectoryInfo.GetFiles: three date characters, one '?', then the room
            // text or "??" for "--", then .txt.
            var fname = new string(pattern) + "?" 
                + (OpRoomComboBox.Text == "--" ? "??" : OpRoomComboBox.Text) + ".txt";
            // Resets the count before scanning.
            CenterSBItem.Content = "000例";
            RightSBItem.Content = fname;

            #endregion

            // Adds one day so cases during the last selected day pass the range test below; the
            // end of the range is exclusive, so a case stamped exactly at midnight after the end
            // date is left out.
            end = end.Add(TimeSpan.FromDays(1));
            int okCount = 0;
            // Number of cases at which the scan stops.
            var csn = (int)CaseNumComboBox.SelectedValue;

            #region リストビュー

            List<OpCaseList> itemList = new List<OpCaseList>();
            // A new list replaces the rows of any earlier listing.
            OpCaseListView.ItemsSource = itemList;

            var di = new DirectoryInfo(folder);
            // One parser is reused; each file is parsed before any item is read from it.
            var ppcf = new CaltetiaFile();

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                FileInfo[] files = di.GetFiles(fname);
                foreach (var f in files)
                {
                    // Files that fail to parse are skipped and not counted.
                    if (ppcf.ParseCaltetiaTextFile(f.FullName))
                    {
                        var opDate = ppcf.GetItemDate(DateItem);
                        // Start is inclusive and the adjusted end exclusive.
                        if (opDate >= start && opDate < end)
                        {
                            // Column 0 is always the formatted date, whatever the first display
                            // spec names.
                            var items = new List<string>() { opDate.ToString("yyyy/MM/dd HH:mm") };
                            // Starts at 1 because column 0 was filled above.
                            for (int i = 1; i < _dispItemList.Count(); i++)
                            {
                                // Alternatives are tried in order and the first non-empty value
                                // wins; if none has a value, str keeps the last lookup's result.
                                var tokens = _dispItemList[i].Split('|');
                                string str = null;
                                for(int j=0; j < tokens.Count(); j++)
                                {
                                    str = ppcf.GetItemStr(tokens[j]);
                                    if (!string.IsNullOrEmpty(str))
                                    {
                                        break;
                                    }
                                }
                                items.Add(str);
                            }

                            // Tooltip with ID, name, birth date and sex on separate lines.
                            var tip = $"{ppcf.GetItemStr("ID")}\r\n{ppcf.GetItemStr("漢字姓名")}\r\n{ppcf.GetItemStr("生年月日")}\r\n{ppcf.GetItemStr("性別")}";

                            itemList.Add(new OpCaseList(items.ToArray(), f.FullName, tip));

                            // Stops once the chosen limit is reached, leaving later files unread.
                            if (++okCount >= csn)
                            {
                                break;
                            }
                        }
                        // Esc is checked only after a file parses, so a long run of unparsable
                        // files is not interrupted.
                        if (GetAsyncKeyState(VK_ESCAPE) < 0 )
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                // Any exception ends the scan; rows already added stay, and the count below covers
                // them.
                MessageBox.Show(ex2.Message,
                                    "読み込みエラー", MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
            }
            // Reached after an exception too, since the catch does not rethrow.
            Mouse.OverrideCursor = null;

            #endregion

            // Pads to three digits, e.g. 7 cases show as "007例".
            CenterSBItem.Content = string.Format("{0:000}例", okCount);
            return okCount;
        }

        /// <summary>
        /// 抽出期間の選択
        /// </summary>
        private void DateTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var today = DateTime.Today;
            // Sunday is 0 and Saturday 6, so weeks run Sunday to Saturday; on a Wednesday (3) this
            // week spans today-3 to today+3, last week today-10 to today-4.
            int dayI = (int)today.DayOfWeek;
            string selected = (DateTypeComboBox.SelectedItem as string);
            switch (selected)
            {
                case "本日":
                    StartDatePicker.SelectedDate = EndDatePicker.SelectedDate = today;
                    isOneDay = true;
                    break;
                case "指定日":
                    // Keeps the date the user picked on the start picker; only the end picker is
                    // disabled.
                    isOneDay = true;
                    break;
                case "期間指定":
                    isOneDay = false;
                    break;
                case "今週":
                    StartDatePicker.SelectedDate = today.AddDays(-dayI);
                    EndDatePicker.SelectedDate   = today.AddDays(6 - dayI);
                    isOneDay = false;
                    break;
                case "先週":
                    StartDatePicker.SelectedDate = today.AddDays(-(dayI + 7));
                    EndDatePicker.SelectedDate   = today.AddDays(-(dayI + 1));
                    isOneDay = false;
                    break;
                case "今月":
                    // End is the day before the next month's first, so a 30-day month ends on day
                    // 30.
                    today = new DateTime(today.Year, today.Month, 1);
                    StartDatePicker.SelectedDate = today;
                    EndDatePicker.SelectedDate   = today.AddMonths(1).AddDays(-1);
                    isOneDay = false;
                    break;
                case "先月":
                    // Start is the first of the previous month and end the last day of that month.
                    today = new DateTime(today.Year, today.Month, 1);
                    StartDatePicker.SelectedDate = today.AddMonths(-1);
                    EndDatePicker.SelectedDate = today.AddDays(-1);
                    isOneDay = false;
                    break;
                case "全データ":
                    // Start and end years then usually differ, so the file pattern keeps all three
                    // date positions as '?'.
                    StartDatePicker.SelectedDate = new DateTime(2000, 1, 1);
                    EndDatePicker.SelectedDate   = today;
                    isOneDay = false;
                    break;
                default:
                    StartDatePicker.SelectedDate = EndDatePicker.SelectedDate = today;
                    isOneDay = true;
                    break;
            }
            // The end picker is only editable when a range is in use.
            EndDatePicker.IsEnabled = !(isOneDay);
        }

        /// <summary>
        /// 症例選択ﾘｽﾄをﾀﾞﾌﾞﾙｸﾘｯｸしたとき
        /// </summary>
        private void OpCaseListView_DblClick(object sender, MouseButtonEventArgs e)
        {
            // The handler receives the row item, whose DataContext is the row's OpCaseList.
            if ((sender as ListViewItem).DataContext is OpCaseList sel)
            {
                OpenChartFile(sel.FileName);
            }
        }

        /// <summary>
        /// Chartﾌｧｲﾙを開く (w-ﾌｧｲﾙにする)
        /// </summary>
        private void OpenChartFile(string path)
        {
            // Opens the file with the same name and a .wna extension instead of the listed .txt.
            path = Path.ChangeExtension(path, ".wna");
            // When started from paperChart with a known window handle, the path is sent to that
            // window and this program exits; otherwise NV.exe is launched with the path.
            if( CaltetiaEnv.IsStartByPaperChart && CaltetiaEnv.NvHwnd != IntPtr.Zero){
                var caltetia = new CaltetiaCtrl();
                caltetia.SendTextData(path, 32);
                Application.Current.Shutdown();
            }else if(File.Exists(NvExePath)){
                System.Diagnostics.Process.Start(NvExePath, path);
            }else{
                MessageBox.Show("paperChart(NV.exe)を起動することができません",
                        "NV:"+NvExePath, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        
        // Enterｷｰでﾁｬｰﾄﾌｧｲﾙを開く
        private void OpCaseListView_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter opens the selected case, like a double click.
            if (e.Key == Key.Return)
            {
                OpCaseList sel;
                if ((sel = OpCaseListView.SelectedItem as OpCaseList) is not null)
                {
                    OpenChartFile(sel.FileName);
                }
            }
        }

        /// <summary>
        /// ﾌｧｲﾙ情報
        /// </summary>
        private void FileCaltetiaInfoMenu_Click(object sender, RoutedEventArgs e)
        {
            OpCaseList sel = OpCaseListView.SelectedItem as OpCaseList;
            if (sel is not null)
            {
                // Shows the selected file's details, including the CustomList items.
                var ci = new ShowCaltetiaInfo();
                ci.GetCaltetiaFileInfo(sel.FileName, CustomList);
                ci.Show();
            }
        }
        private void FileOpenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpCaseList sel = OpCaseListView.SelectedItem as OpCaseList;
            if (sel is not null)
            {
                OpenChartFile(sel.FileName);
            }
        }

        /// <summary>
        /// ListViewのヘッダーをクリックしたとき
        /// </summary>
        private void OpCaseListHeader_Click(object sender, RoutedEventArgs e)
        {
            // Replaces any earlier sort with a single key and refreshes the view.
            void Sort(string sortBy, ListSortDirection direction, ListView lv)
            {
                ICollectionView dataView = CollectionViewSource.GetDefaultView(lv.ItemsSource);

                dataView.SortDescriptions.Clear();
                SortDescription sd = new SortDescription(sortBy, direction);
                dataView.SortDescriptions.Add(sd);
                dataView.Refresh();
            }

            // Clicks on the padding header, the empty area to the right of the last column, are
            // ignored.
            if (e.OriginalSource is GridViewColumnHeader headerClicked
                    && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                // A new column, or a second click after a descending sort, gives ascending;
                // clicking the same column again after ascending gives descending.
                var direction = (!Equals(headerClicked, lastHeaderClicked)
                                    || lastDirection != ListSortDirection.Ascending)
                        ? ListSortDirection.Ascending
                        : ListSortDirection.Descending;

                // Sorts by the binding path, e.g. Items[2], and falls back to the header text when
                // the column has no binding.
                Sort(((headerClicked.Column.DisplayMemberBinding as Binding)?.Path.Path
                                                ?? headerClicked.Column.Header as string),
                    direction, sender as ListView);
                lastHeaderClicked = headerClicked;
                lastDirection = direction;
            }
        }

        #endregion

        /// <summary>
        /// Returns the text inside the first pair of quotes, or an empty string when there is none.
        /// </summary>
        private static string ExtractFirstQuote(string text)
        {
            var match = Regex.Match(text, QUOTE_EXPRESSION);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
        /// <summary>
        /// Returns every quoted part in order; an empty list makes the dircnf.txt loop skip the
        /// line.
        /// </summary>
        private static List<string> ExtractAllQuotes(string text)
        {
            var result = new List<string>();
            var matches = Regex.Matches(text, QUOTE_EXPRESSION);
            foreach (Match match in matches)
            {
                result.Add(match.Groups[1].Value);
            }
            return result;
        }
    }

    #region 各症例の患者情報

    /// <summary>
    /// ﾘｽﾄﾋﾞｭｰのﾃﾞｰﾀ表示部
    /// </summary>
    class OpCaseList
    {
        /// <summary>
        /// Row cells in column order; each grid column binds to one index.
        /// </summary>
        public string[] Items { get; set; }
        /// <summary>
        /// Full path of the listed .txt file, turned into the .wna path when opened.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Tooltip text with the patient summary lines.
        /// </summary>
        public string Tips { get; set; }
        public OpCaseList(string[] items, string fullName, string tip)
        {
            Items = items;
            FileName = fullName;
            Tips = tip;
        }
    }

    #endregion

}
