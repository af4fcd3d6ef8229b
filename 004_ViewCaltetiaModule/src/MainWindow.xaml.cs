/*
 * Lists the module windows registered in shared memory and sends the selected one a show, hide,
 * bring-to-front or close request. Each button acts on the list view's current selection and does
 * nothing when nothing is selected. Loading the window and pressing Refresh reread the
 * registrations from shared memory.
 */
namespace ViewCaltetiaModule
{
    using System.Windows;
    using CaltetiaCtrls;

    /// <summary>
    /// 共有メモリに登録されたモジュールのウインドウを一覧し、表示・非表示・前面・終了を指示する。
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when nothing is selected or the item is not an MmfApp, so each handler below uses
        /// ?. or returns early.
        /// </summary>
        private MmfApp SelectedApp => AppListView.SelectedItem as MmfApp;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MemMap.ReadAppList();
        }

        private void Show_Click(object sender, RoutedEventArgs e)
        {
            SelectedApp?.Show();
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            SelectedApp?.Hide();
        }

        private void SetForground_Click(object sender, RoutedEventArgs e)
        {
            SelectedApp?.SetForground();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            var app = SelectedApp;
            if (app == null)
            {
                return;
            }
            app.Close();
            // 他のプロセスの登録を消さないよう、読み直してから外す
            MemMap.ReadAppList();
            MemMap.RemoveMmfApp(app.AppHwnd);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            MemMap.ReadAppList();
        }
    }
}
