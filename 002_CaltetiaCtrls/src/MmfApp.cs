using System.Text;

namespace CaltetiaCtrls
{
    public class MmfApp
    {
        /// <summary>
        /// The receiving window must handle this message: Show sends wParam 1 and Hide sends 0.
        /// CaltetiaStartup.InitWindow hooks it for every module window.
        /// </summary>
        public const int WM_PC_FORM = 0x87DB;

        public nint AppHwnd { get; set; }
        public string AppName { get; set; }
        public string AppText { get; set; }

        public MmfApp(nint hwnd, string name, string text)
        {
            AppHwnd = hwnd;
            AppName = name;
            AppText = text;
        }

        /// <summary>
        /// The title is read from the window now; a title longer than the 160-char buffer is cut
        /// short.
        /// </summary>
        public MmfApp(nint hwnd, string name)
        {
            AppHwnd = hwnd;
            AppName = name;
            var sb = new StringBuilder(160);
            Win32Api.GetWindowText(hwnd, sb, 160);
            AppText = sb.ToString();
        }

        /// <summary>
        /// 显示窗口
        /// </summary>
        /// <param name="nCmd"> 显示命令 </param>
        public void ShowWindow(int nCmd)
        {
            Win32Api.ShowWindow(AppHwnd, nCmd);
        }

        public void SetForground()
        {
            Win32Api.SetForegroundWindow(AppHwnd);
        }

        public void Close()
        {
            // SendMessage waits until the target window has processed the message, so a hung
            // window blocks the caller.
            Win32Api.SendMessage(AppHwnd, Win32Api.WM_CLOSE, 0, 0);
        }

        public void Show()
        {
            Win32Api.SendMessage(AppHwnd, WM_PC_FORM, 1, 0);
        }

        public void Hide()
        {
            Win32Api.SendMessage(AppHwnd, WM_PC_FORM, 0, 0);
        }
    }
}
