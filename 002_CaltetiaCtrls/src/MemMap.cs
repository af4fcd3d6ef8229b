/*
 * Keeps a list of window handles with their names and titles in a named 4096-byte shared memory
 * block, so processes opening the same name share one list. The static constructor opens or
 * creates the block and loads it into MmfAppList; AddMmfApp and RemoveMmfApp change that in-memory
 * list and then rewrite the whole block. The block holds an 8-byte handle, a 4-byte start time and
 * a 4-byte count, then for each entry an 8-byte handle and two length-prefixed UTF-16 strings.
 */
using System.Collections.ObjectModel;
using System.IO.MemoryMappedFiles;
using System.Linq;

namespace CaltetiaCtrls
{
    /// <summary>
    /// 共享内存类
    /// </summary>
    public static class MemMap
    {
        //共享内存大小
        private const string MemMapFileName = "paperChartModule";
        private const int MemMapDataLength = 4096;

        private static readonly MemoryMappedFile _memMapFile;
        private static readonly ObservableCollection<MmfApp> _mmfAppList;

        public static ObservableCollection<MmfApp> MmfAppList { get => _mmfAppList; }
        public static nint NvHwnd { get; private set; } = 0;
        public static int StartTime { get; private set; } = 0;

        /// <summary>
        /// A newly created mapping is zero-filled, so the first read finds a count of 0 and yields
        /// an empty list.
        /// </summary>
        static MemMap()
        {
            _memMapFile = MemoryMappedFile.CreateOrOpen(MemMapFileName, MemMapDataLength);
            _mmfAppList = [];
            ReadAppList();
        }

        public static ObservableCollection<MmfApp> ReadAppList()
        {
            if (_memMapFile == null) { return null; }
            using var accessor = _memMapFile.CreateViewAccessor();
            int offs = 0;
            NvHwnd = ReadIntPtr(accessor, ref offs);
            StartTime = ReadInt32(accessor, ref offs);
            int len = ReadInt32(accessor, ref offs);
            // The same collection instance is cleared and refilled, so anything bound to
            // MmfAppList sees the change through collection notifications.
            _mmfAppList.Clear();
            for (; len > 0; len--)
            {
                nint hwnd = ReadIntPtr(accessor, ref offs);
                // A zero handle ends the list early even if the count says more entries follow.
                if (hwnd == 0) { break; }
                string name = ReadStr(accessor, ref offs);
                string text = ReadStr(accessor, ref offs);
                _mmfAppList.Add(new MmfApp(hwnd, name, text));
            }
            accessor.Dispose();
            return _mmfAppList;
        }

        private static string ReadStr(MemoryMappedViewAccessor accessor, ref int offs)
        {
            // A string is a 4-byte char count followed by two bytes per char, so "AB" takes 4 + 4
            // = 8 bytes.
            int strLen = accessor.ReadInt32(offs);
            offs += 4;
            var chars = new char[strLen];
            accessor.ReadArray(offs, chars, 0, chars.Length);
            offs += 2 * strLen;
            return new string(chars);
        }

        private static nint ReadIntPtr(MemoryMappedViewAccessor accessor, ref int offs)
        {
            ulong val = accessor.ReadUInt64(offs);
            offs += 8;
            return (nint)val;
        }

        private static int ReadInt32(MemoryMappedViewAccessor accessor, ref int offs)
        {
            int val = accessor.ReadInt32(offs);
            offs += 4;
            return val;
        }

        public static void WriteAppList(ObservableCollection<MmfApp> lst)
        {
            using var accessor = _memMapFile.CreateViewAccessor();
            int offs = 0;
            // NvHwnd and StartTime are set only by ReadAppList, so writing puts back the values
            // last read.
            accessor.Write(offs, (ulong)NvHwnd);
            offs += 8;
            accessor.Write(offs, StartTime);
            offs += 4;
            accessor.Write(offs, lst.Count);
            offs += 4;
            foreach (var app in lst)
            {
                ulong val = (ulong)app.AppHwnd;
                accessor.Write(offs, val);
                offs += 8;
                WriteStr(accessor, ref offs, app.AppName);
                WriteStr(accessor, ref offs, app.AppText);
            }
            // A zero handle after the last entry matches the early stop in ReadAppList.
            accessor.Write(offs, 0UL);
            accessor.Dispose();
        }

        private static void WriteStr(MemoryMappedViewAccessor accessor, ref int offs, string str)
        {
            char[] chars = str.ToCharArray();
            accessor.Write(offs, chars.Length);
            offs += 4;
            accessor.WriteArray(offs, chars, 0, chars.Length);
            offs += 2 * chars.Length;
        }

        public static bool AddMmfApp(MmfApp app)
        {
            // Handles are unique in the list: a second entry with the same handle is refused and
            // nothing is written.
            if (_mmfAppList.FirstOrDefault(x => (nint)x.AppHwnd == app.AppHwnd) != null)
            {
                return false;
            }
            _mmfAppList.Add(app);
            WriteAppList(_mmfAppList);
            return true;
        }

        public static bool RemoveMmfApp(nint hwnd)
        {
            var app = _mmfAppList.FirstOrDefault(x => (nint)x.AppHwnd == hwnd);
            if (app != null)
            {
                _mmfAppList.Remove(app);
                WriteAppList(_mmfAppList);
                return true;
            }
            return false;
        }

    }
}
