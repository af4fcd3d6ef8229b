/*
 * Reads the process's command line and a key=value settings file into shared static state that the
 * rest of the program uses: paths, serial-port and network settings, and per-item entries. The
 * static constructor fills Conf and Argv from the arguments first. GetConfPathAndDirectories then
 * derives the install folders and picks the settings files, and ParseConfFile applies each file
 * and lays command-line overrides on top. AttachRunningNv and GetNvHwndWithExecNv find the window
 * handles of a running or newly started NV.exe. Log and the Save* methods write trace lines and
 * timestamped data files named from the parsed settings.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace CaltetiaCtrls {
    public static class CaltetiaEnv {
        public const string LISTENER_NAME = "CaltetiaTraceListener";
        public const string CALTETIA_GROUP = "ExampleLab";
        static int _unixStartTime = 0;
        public static string AppName;
        /// <summary>
        /// Also stores the given name in AppName as a side effect, so calling this is what sets
        /// AppName.
        /// </summary>
        public static string MutexName(string app) => (AppName = app) + "-paperChart-extension";
        public static IntPtr NvHwnd { get; private set; } = IntPtr.Zero;
        public static IntPtr FrameHwnd { get; private set; } = IntPtr.Zero;
        private static readonly char[] EQUAL = { '=' };
        /// <summary>
        /// "\r\n" is listed first so a CRLF pair is split as one line break rather than leaving an
        /// empty line between.
        /// </summary>
        private static readonly string[] NEWLINE = { "\r\n", "\n", "\r" };
        public static readonly Encoding SJIS = Encoding.GetEncoding("Shift_JIS");
        /// <summary>
        /// General string settings keyed by fixed names such as "AppDirectory", "LogFile" or
        /// "ConfFilePath", filled by the constructor, GetConfPathAndDirectories and ParseConfFile.
        /// </summary>
        public static readonly Dictionary<string, string> Conf = new Dictionary<string, string>();
        /// <summary>
        /// Command-line options keyed by the lowercased name; a bare word is stored with a null
        /// value, so ContainsKey is how flags such as "show" are tested.
        /// </summary>
        public static readonly Dictionary<string, string> Argv = new Dictionary<string, string>();
        /// <summary>
        /// Settings-file keys that are not built-in settings, with their raw values; ItemUnit holds
        /// a CaltetiaItemUnit built from the same value under the same key.
        /// </summary>
        public static readonly Dictionary<string, string> Items = new Dictionary<string, string>();
        public static readonly Dictionary<string, CaltetiaItemUnit> ItemUnit = new Dictionary<string, CaltetiaItemUnit>();

        public static bool IsStartByPaperChart { get; private set; } = false;

        public static string CaltetiaPortName { get; private set; } = null;
        public static int CaltetiaBaudRate { get; private set; } = 0;
        public static bool IsVisible = false;
        public static int ReqInterval = 0;
        public static bool IsSuppressZero = true;

        public static int ListenPort = 0;
        public static string ServerName = null;
        public static int ServerPort = 0;

        /// <summary>
        /// Full path from a conf= argument; when it names an existing file, it replaces the whole
        /// settings-file search.
        /// </summary>
        static string _argConfFile = null;

        public static IntPtr MyHwnd { get; set; }
        public static int StartTime { get => _unixStartTime; }
        /// <summary>
        /// argv[0] is the program path, and every later argument is either key=value or a bare
        /// word. Keys are trimmed and lowercased, so "HWND=1A2B" is stored as Argv["hwnd"] =
        /// "1A2B".
        /// </summary>
        static CaltetiaEnv() {
            string[] argv = Environment.GetCommandLineArgs();
            Conf["AppFullPath"] = argv[0];
            Conf["AppName"] = Path.GetFileNameWithoutExtension(argv[0]);
            Conf["AppDirectory"] = Path.GetDirectoryName(argv[0]);
            for (int i = 1; i < argv.Length; i++) {
                // Splits at the first '=' only, so "conf=a=b.txt" keeps "a=b.txt" as the value.
                string[] kv = argv[i].Split(EQUAL, 2);
                string k = kv[0].Trim().ToLower();
                if (String.IsNullOrEmpty(k)) {
                    continue;
                }
                if (kv.Length > 1) {      // オプション
                    string v = kv[1].Trim();
                    Argv[k] = v;
                    if (k == "hwnd") {
                        // The handle is read as hex without a prefix: "hwnd=1A2B" gives 0x1A2B,
                        // which is 6699. A value that doesn't parse leaves both handles at zero.
                        if (Int32.TryParse(v, System.Globalization.NumberStyles.HexNumber, null, out int hwnd)) {
                            NvHwnd = (IntPtr)hwnd;
                            FrameHwnd = Win32Api.GetParent(NvHwnd);
                        }
                    } else if (k == "start") {  // NV.exe の起動時刻
                        // A value that doesn't parse leaves the start time at 0, which later makes
                        // IsStartByPaperChart false.
                        Int32.TryParse(v, out _unixStartTime);
                    } else if (k == "conf") {
                        _argConfFile = Path.GetFullPath(v);
                    }
                } else if (k.EndsWith(".txt")) {
                    // The stored name is the trimmed, lowercased argument, because k was
                    // lowercased before this test.
                    Argv["textfile"] = Conf["CaltetiaTextFile"] = k;
                } else if( k.EndsWith(".wna")) {
                    Argv["wnafile"] = Conf["CaltetiaWnaFile"] = k;
                } else {
                    Argv[k] = null;
                }
            }
            // True only when both a parsable hwnd= and a nonzero start= were passed.
            IsStartByPaperChart = NvHwnd != IntPtr.Zero && _unixStartTime != 0;
        }
        /**
         * NV.exe の相対位置から conf/ フォルダがあるフォルダを見つけて絶対パスにして戻す
         */
        public static List<string> GetConfPathAndDirectories(params string[] confFiles) {
            // The first step guesses the BIN, monitors and extensions folders from where the
            // program sits. The test is case-sensitive, so a folder named "\bin" matches none of
            // these branches.
            string appDir = Conf["AppDirectory"];
            string binDir = null, confMonitorDir = null, confExtensionDir = null;
            if (appDir.EndsWith("\\monitors")) {
                confMonitorDir = appDir;
                binDir = Directory.GetParent(appDir).FullName;
                confExtensionDir = Path.Combine(binDir, "extensions");
            } else if (appDir.EndsWith("\\extensions")) {
                confExtensionDir = appDir;
                binDir = Directory.GetParent(appDir).FullName;
                confMonitorDir = Path.Combine(binDir, "monitors");
            } else if (appDir.EndsWith("\\BIN")) {
                binDir = appDir;
                confMonitorDir = Path.Combine(binDir, "monitors");
                confExtensionDir = Path.Combine(binDir, "extensions");
            }
            // A basedir= argument overrides the guess. If that folder has no BIN subfolder, binDir
            // becomes null and no base, CONF or NvPath entries are derived.
            if (Argv.TryGetValue("basedir", out string baseDir) && Directory.Exists(baseDir)) {
                if (Directory.Exists(binDir = Path.Combine(baseDir, "BIN"))) {
                    confMonitorDir = Path.Combine(binDir, "monitors");
                    confExtensionDir = Path.Combine(binDir, "extensions");
                } else {
                    binDir = null;
                }
            }
            // 見つかった BIN, extensions, monitors ディレクトリ を環境変数に設定
            if (binDir != null && Directory.Exists(binDir)) {
                Conf["BinDirectory"] = binDir;
            }
            if (confMonitorDir != null && Directory.Exists(confMonitorDir)) {
                Conf["BinMonitorDirectory"] = confMonitorDir;
            }
            if (confExtensionDir != null && Directory.Exists(confExtensionDir)) {
                Conf["BinExtensionDirectory"] = confExtensionDir;
            }

            string baseDirectory = null;
            if (binDir != null) {
                string nv = Path.Combine(binDir, "NV.exe");
                if (nv != null && File.Exists(nv)) {
                    Conf["NvPath"] = nv;
                }
                // The install base is the parent of BIN, and DATA, LOG and CONF are looked for
                // beside it.
                baseDirectory = Directory.GetParent(binDir).FullName;
                if (baseDirectory != null && Directory.Exists(baseDirectory)) {
                    Conf["paperChartDirectory"] = Conf["BaseDirectory"] = baseDirectory;
                    string dataDir = Path.Combine(baseDirectory, "DATA");
                    string logDir = Path.Combine(baseDirectory, "LOG");
                    if (dataDir != null && Directory.Exists(dataDir)) {
                        Conf["DataDirectory"] = dataDir;
                    }
                    if (logDir != null && Directory.Exists(logDir)) {
                        Conf["LogDirectory"] = logDir;
                    }
                } else {
                    baseDirectory = null;
                }
            }
            string confDir = null;
            // These names are reused from here on for CONF\monitors and CONF\extensions, which are
            // the settings folders actually searched below.
            confMonitorDir = null;
            confExtensionDir = null;
            if (baseDirectory != null) {
                string confDirectory = Path.Combine(baseDirectory, "CONF");  // (AC)calteTia 用, EPS 用の設定ファイルはここにある。
                confDir = confDirectory;
                if (confDirectory != null && Directory.Exists(confDir)) {
                    Conf["ConfDirectory"] = confDir;
                    string cmd = Path.Combine(confDir, "monitors");
                    confMonitorDir = cmd;
                    if (cmd != null && Directory.Exists(confMonitorDir)) {
                        Conf["ConfMonitorDirectory"] = confMonitorDir;
                    } else {
                        confMonitorDir = null;
                    }
                    string cex = Path.Combine(confDir, "extensions");
                    confExtensionDir = cex;
                    if (cex != null && Directory.Exists(confExtensionDir)) {
                        Conf["ConfExtensionDirectory"] = confExtensionDir;
                    } else {
                        confExtensionDir = null;
                    }
                } else {
                    confDir = null;
                }
            }
            List<string> confFileList = new List<string>();
            // An existing conf= file is returned alone, and no other file is searched.
            if(_argConfFile !=null && File.Exists(_argConfFile)) {
                confFileList.Add(Conf["ConfFilePath"] = _argConfFile);
                return confFileList;
            }
            List<string> files = confFiles.ToList();
            // The program's own "<AppName>.txt" is always added to the search. For AppName "Foo"
            // with no arguments, the list is just "Foo.txt".
            string confFile = Conf["AppName"] + ".txt";
            if (!files.Contains(confFile)) {
                files.Add(confFile);
            }
            foreach (string confFilename in files) {
                // A name that starts with '\' or has ':' as its second character, as in
                // "C:\x.txt", is taken as a full path and used only if it exists there.
                if (confFilename[0] == '\\' || confFilename[1] == ':') {
                    if (File.Exists(confFilename)) {
                        confFileList.Add(confFilename);
                    }
                } else {
                    // Search order is CONF\monitors, CONF\extensions, CONF, then the program
                    // folder. Every hit is added, so one name can appear several times, and the
                    // earliest folder comes first.
                    foreach (string d in new string[] { confMonitorDir, confExtensionDir, confDir, appDir }) {
                        if (d != null) {
                            string path = Path.Combine(d, confFilename);
                            // Names starting with '.', such as "..\shared.txt", are normalized to
                            // a full path.
                            if (confFilename[0] == '.') {   // 相対パスの場合
                                path = Path.GetFullPath(path);
                            }
                            if (File.Exists(path)) {
                                confFileList.Add(path);
                            }
                        }
                    }
                }
            }
            // Null, not an empty list, tells the caller that nothing was found.
            if (confFileList.Count == 0) {
                return null;
            }
            // The first hit, from the highest-priority folder, is recorded as the main settings
            // file.
            Conf["ConfFilePath"] = confFileList[0];
            return confFileList;
        }

        /// <summary>
        /// Applies one settings file to the static fields and dictionaries. Because every
        /// assignment overwrites, calling it for several files in turn lets later files override
        /// earlier values.
        /// </summary>
        public static void ParseConfFile(string confFile) {
            // Falls back to def when the text isn't an integer, so "baud=fast" gives 0.
            int getInt(string str, int def) => Int32.TryParse(str, out int v) ? v : def;
            // Case-insensitive membership test: for example, "startup=Show" gives true and
            // "startup=hide" gives false.
            bool getBool(string str, string[] lst) => lst.Any(l => String.Equals(l, str, StringComparison.OrdinalIgnoreCase));
            byte[] bytes = File.ReadAllBytes(confFile);
            string text;
            // A file that passes the UTF-8 byte check (an empty file does) is decoded as UTF-8;
            // otherwise it is decoded with Const.SJIS.
            if (CheckUTF8(bytes)) {
                text = Encoding.UTF8.GetString(bytes);
                Log("ConfFile: " + confFile + " (UTF8)");
            } else {
                text = Const.SJIS.GetString(bytes);
                Log("ConfFile: " + confFile + " (not UTF8. probably SJIS)");
            }
            foreach (string line in text.Split(CaltetiaEnv.NEWLINE, StringSplitOptions.None)) {
                if (String.IsNullOrWhiteSpace(line)) {
                    continue;
                }
                // A line is skipped if it starts with "//" or '#'. A "//" later in the line cuts
                // off the rest, so "port=COM3 // main" keeps "port=COM3", and a value that itself
                // contains "//" is cut as well.
                int comment = line.IndexOf("//");
                if (comment == 0 || line[0] == '#') {
                    continue;
                }
                string[] kv = (comment > 0 ? line.Substring(0, comment) : line).Trim().Split(EQUAL, 2);
                // Lines with no '=' are ignored.
                if (kv.Length == 2) {
                    string k = kv[0].Trim();
                    string v = kv[1].Trim();
                    switch (k.ToLower()) {
                    case "port":
                        CaltetiaPortName = v;
                        continue;
                    case "baud":
                        CaltetiaBaudRate = getInt(v, 0);
                        continue;
                    case "startup":
                        IsVisible = getBool(v, new string[] { "visible", "show" });
                        continue;
                    case "saveposition":
                        Conf["SavePosition"] = v;
                        continue;
                    case "logfile":
                    case "logfilename":
                        Conf["LogFile"] = v;
                        continue;
                    case "rawdatafile":
                        Conf["RawDataFile"] = v;
                        continue;
                    case "recvdatafile":
                        Conf["RecvDataFile"] = v;
                        continue;
                    case "reqinterval":
                    case "interval":
                        ReqInterval = getInt(v, 0);
                        continue;
                    case "suppresszero":
                        IsSuppressZero = getBool(v, new string[] { "true", "yes", "1" });
                        continue;
                    case "listenport":
                        ListenPort = getInt(v, 0);
                        continue;
                    case "server":
                        // "host:5000" sets ServerName "host" and ServerPort 5000. A value with no
                        // ':' sets only the name and leaves ServerPort as it was.
                        string[] host_port = v.Split(':');
                        ServerName = host_port[0];
                        if (host_port.Length > 1) {
                            ServerPort = getInt(host_port[1], 0);
                        }
                        continue;
                    case "servername":
                        ServerName = v;
                        continue;
                    case "serverport":
                        ServerPort = getInt(v, 0);
                        continue;
                    default:
                        // Unknown keys keep their case as written in Items and ItemUnit, whereas
                        // the switch above matched built-in keys case-insensitively.
                        Items[k] = v;
                        ItemUnit[k] = new CaltetiaItemUnit(v);
                        break;
                    }
                }
            }
            // Command-line options are applied after the file, so port=, log=, raw=, recv= and
            // show override it.
            if (Argv.TryGetValue("port", out string portname)) {
                Conf["CaltetiaPortName"] = CaltetiaPortName = portname;
            }
            if (Argv.TryGetValue("log", out string logfile)) {
                Conf["LogFile"] = logfile;
            }
            if (Argv.TryGetValue("raw", out string rawfile)) {
                Conf["RawDataFile"] = rawfile;
            }
            if (Argv.TryGetValue("recv", out string recvfile)) {
                Conf["RecvDataFile"] = recvfile;
            }
            if (Argv.ContainsKey("show")) {
                IsVisible = true;
            }
            if (Conf.TryGetValue("LogFile", out string lf)) {
                string logPath = null;
                // The log path counts as full by the same '\' or drive-letter test as above.
                // Otherwise it goes in LogDirectory, else in the program folder, else it stays as
                // given.
                if (lf[0] == '\\' || lf[1] == ':') {
                    logPath = lf;
                } else {
                    logPath = Conf.TryGetValue("LogDirectory", out string logDir) ? Path.Combine(logDir, lf) :
                                 Conf.TryGetValue("AppDirectory", out string appDir) ? Path.Combine(appDir, lf) : lf;
                }
                try {
                    System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(logPath, LISTENER_NAME));
                    // With AutoFlush on, each Log line reaches the file at once instead of waiting
                    // for a flush.
                    System.Diagnostics.Trace.AutoFlush = true;
                    Log("Trace Start.");
                } catch (ArgumentNullException e) {
                    Log(e.Message + "ログファイルエラー");
                }
            }
        }
        /// <summary>
        /// 起動中の paperChart (NV.exe) があれば、ハンドルと、起動時刻(文字列)を得る
        /// </summary>
        /// <returns>見付かった場合はtrue</returns>
        public static bool AttachRunningNv() {
            // Walks every process through WMI's Win32_Process and reads each command line to find
            // an NV.exe started with hwnd= and start= options.
            using (ManagementClass mcProcess = new ManagementClass("Win32_Process")) {
                using (ManagementObjectCollection procInstances = mcProcess.GetInstances()) {
                    foreach (ManagementObject procInstance in procInstances) {
                        object obj = procInstance.GetPropertyValue("CommandLine");
                        if (obj != null) {
                            string cmdLine = obj.ToString();
                            int i = cmdLine.IndexOf("hwnd=");
                            // The test i > 0 requires that "hwnd=" is not at the very start of the
                            // command line. The value runs to the next space, or to the end when
                            // there is none.
                            if (i > 0) {
                                i += "hwnd=".Length;
                                int j = cmdLine.IndexOf(' ', i) - i;
                                // Parsed as hex, as in the constructor. The handles are static, so
                                // a value found in one process stays set while later processes are
                                // scanned.
                                if (Int32.TryParse(j > 0 ? cmdLine.Substring(i, j) : cmdLine.Substring(i), System.Globalization.NumberStyles.HexNumber, null, out int hwnd)) {
                                    NvHwnd = (IntPtr)hwnd;
                                    FrameHwnd = Win32Api.GetParent(NvHwnd);

                                }
                                i = cmdLine.IndexOf("start=");
                                if (i > 0) {
                                    i += "start=".Length;
                                    int j2 = cmdLine.IndexOf(' ', i) - i;
                                    Int32.TryParse(j2 > 0 ? cmdLine.Substring(i, j2) : cmdLine.Substring(i), out _unixStartTime);
                                }
                                // Returns at the first point where both a nonzero handle and a
                                // positive start time are set. For example, "NV.exe hwnd=1A2B
                                // start=12345" succeeds on that process.
                                if (NvHwnd != IntPtr.Zero && _unixStartTime > 0) {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 指定した '*.exe' プロセスを起動（バックグラウンド)し、最初にハンドルを返す
        /// </summary>
        /// <param name="exePath">実行する '*.exe' の絶対パス</param>
        /// <returns>起動した exePath プロセスに 最初に見つけた ハンドル(なければ IntPtr.Zero)</returns>
        public static IntPtr GetNvHwndWithExecNv(string exePath) {
            using Process process = new Process();
            process.StartInfo.FileName = exePath;
            process.StartInfo.Arguments = "";
            // With UseShellExecute off, the Process object manages the new process directly, so
            // the main-window handle can be polled below.
            process.StartInfo.UseShellExecute = false;
            process.Start();
            process.WaitForInputIdle();
            // Polls about once per millisecond until the main window exists or the process exits.
            // Refresh is needed because MainWindowHandle is cached.
            while (process.MainWindowHandle == IntPtr.Zero && !process.HasExited) {
                Thread.Sleep(1);
                process.Refresh();
            }
            IntPtr framehWnd = process.MainWindowHandle;
            FrameHwnd = framehWnd;
            //---------- 子 ハンドルを得る ----------
            IntPtr findChildHandle = IntPtr.Zero;
            // Returning false from the callback stops the enumeration after the first child, so
            // the first child window becomes NvHwnd. With no child, the result is IntPtr.Zero.
            Win32Api.EnumChildWindows(framehWnd,
                (IntPtr hWnd, IntPtr lParam) => {
                    findChildHandle = hWnd;
                    return false;
                }, IntPtr.Zero);
            process.WaitForInputIdle();
            IntPtr nvHwnd = findChildHandle;
            NvHwnd = nvHwnd;
            return nvHwnd;
        }
        /// <summary>
        /// 引数が UTF8 なら true, UTF8 ではないなら false
        /// </summary>
        public static bool CheckUTF8(byte[] data, int nMax = 0) {
            int i = 0;
            // nMax of 0, or larger than the data, scans everything. Otherwise only the first nMax
            // bytes are checked, and a character cut off at that limit returns false.
            int n = nMax == 0 || data.Length < nMax ? data.Length : nMax;
            while (i < n) {
                byte b = data[i];
                if (b < 0x80) {
                    i += 1;
                } else if ((b & 0xE0) == 0xC0) {
                    // Fails if the sequence would run past the scanned length, so truncated input
                    // is not UTF-8.
                    if (i + 1 >= n || (data[i + 1] & 0xC0) != 0x80) {
                        return false;
                    }
                    i += 2;
                } else if ((b & 0xF0) == 0xE0) {
                    if (i + 2 >= n || (data[i + 1] & 0xC0) != 0x80 || (data[i + 2] & 0xC0) != 0x80) {
                        return false;
                    }
                    i += 3;
                } else if ((b & 0xF8) == 0xF0) {
                    if (i + 3 >= n || (data[i + 1] & 0xC0) != 0x80 || (data[i + 2] & 0xC0) != 0x80 || (data[i + 3] & 0xC0) != 0x80) {
                        return false;
                    }
                    i += 4;
                } else {
                    return false;
                }
            }
            // Empty input reaches this line, so it counts as UTF-8.
            return true;
        }
        public static string NowToTimeStamp() {
            // Local time as 12 digits, two each for year, month, day, hour, minute and second.
            // Files named with it change at most once per second.
            return DateTime.Now.ToString("yyMMddHHmmss");
        }
        public static void Log(string m) {
            Trace.WriteLine(NowToTimeStamp() + ": " + m);
        }
        private static readonly object _rawFileLock = new object();
        private static readonly object _recvFileLock = new object();
        /// <summary>
        /// The prefix comes from Conf, then Items, and the key name itself when neither has it. For
        /// example, RawDataFile "C:\raw\dump" gives "C:\raw\dump" plus 12 digits plus ".raw".
        /// Without the setting the file is "RawDataFile&lt;digits&gt;.raw", relative to the current
        /// directory.
        /// </summary>
        private static string MakeFileName(string key, string ext) {
            if (!Conf.TryGetValue(key, out string path) && !Items.TryGetValue(key, out path)) {
                return key + NowToTimeStamp() + ext;
            }
            return path = path + NowToTimeStamp() + ext;
        }
        /// <summary>
        /// Appends text as UTF-8 to a timestamped file named from key. Exceptions from opening or
        /// writing reach the caller through the returned task.
        /// </summary>
        public async static Task SaveToFile(string key, string ext, string text) {
            string path = MakeFileName(key, ext);
            if (String.IsNullOrEmpty(path)) {
                return;
            }
            // FileShare.None keeps other openers out while this append runs.
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: true))
            using (StreamWriter writer = new StreamWriter(fs, Encoding.UTF8)) {
                await writer.WriteAsync(text);
            }
        }
        /// <summary>
        /// Appends bytes to the raw-data file on a background task without waiting. len 0 means the
        /// whole array; otherwise the first len bytes are written.
        /// </summary>
        public static void SaveRawData(byte[] data, int len = 0) {
            string path = MakeFileName("RawDataFile", ".raw");
            if (String.IsNullOrEmpty(path)) {
                return;
            }
            // The task reads the caller's array when it runs, so the bytes written are whatever
            // the array holds at that time.
            _ = Task.Run(() => {
                // The lock makes raw-data writes run one at a time, so appends to the same file
                // cannot overlap. The received-data writes use their own lock.
                lock (_rawFileLock) {
                    try {
                        using (FileStream fs = new FileStream(path, FileMode.Append)) {
                            fs.Write(data, 0, len == 0 ? data.Length : len);
                        }
                    } catch (Exception e) {
                        Log("ファイル保存エラー: " + e.Message);
                    }
                }
            });
        }
        /// <summary>
        /// Same as SaveRawData, but with the RecvDataFile prefix, the ".dat" extension and a
        /// separate lock, so the two kinds of write don't block each other.
        /// </summary>
        public static void SaveRecvData(byte[] data, int len = 0) {
            string path = MakeFileName("RecvDataFile", ".dat");
            if (String.IsNullOrEmpty(path)) {
                return;
            }
            _ = Task.Run(() => {
                lock (_recvFileLock) {
                    try {
                        using (FileStream fs = new FileStream(path, FileMode.Append)) {
                            fs.Write(data, 0, len == 0 ? data.Length : len);
                        }
                    } catch (Exception e) {
                        Log("ファイル保存エラー: " + e.Message);
                    }
                }
            });
        }
    }
}
