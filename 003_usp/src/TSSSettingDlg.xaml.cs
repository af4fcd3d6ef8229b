/*
 * Shows a WPF dialog that lists network settings taken from either a pump object or a rack client,
 * lets the user pick one entry, and checks IP address fields when they lose focus. Each
 * constructor sets only one of the two sources. Loading and reloading then query that source
 * asynchronously and bind the result to the list. Selecting an item makes it the active entry and
 * binds the detail grid to it. The update button checks that entry and asks for confirmation.
 * Status-bar messages clear themselves after a delay.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace usp
{
    /// <summary>
    /// TSSSettingDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class TSSSettingDlg : Window
    {
        private readonly TSSPump _tssp;
        private readonly TSSClient _rac;
        /// <summary>
        /// Stays null until the user selects a list item, which is why the update button checks it
        /// first.
        /// </summary>
        private TssNetInfo _activeNetInfo;

        internal TSSSettingDlg(TSSPump tssp)
        {
            InitializeComponent();
            _tssp = tssp;
        }

        internal TSSSettingDlg(TSSClient tssClient)
        {
            InitializeComponent();
            _rac = tssClient;
            this.Title = "ラック通信設定";
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InfoSBar.Content = "ネットワーク情報を取得中...";
            // The pump is used only when it and its tssc member are both non-null; otherwise the
            // rack client is tried, and if neither is set the list stays unbound.
            if (_tssp?.tssc != null)
            {
                NetSetNameListView.DataContext = await _tssp.GetPumpNetList();
                SetInfoMessage(_tssp.GetNetListResult, 2000);

            }
            else if(_rac != null)
            {
                NetSetNameListView.DataContext = await _rac.GetRacNetList();
                SetInfoMessage("ラックのネットワーク情報を取得しました", 2000);
            }
            // Runs after the awaited fetch finishes, whichever branch ran.
            LoadingIndicator.Visibility = Visibility.Collapsed;
        }

        private void ListViewItem_Selected(object sender, RoutedEventArgs e)
        {
            // The item's DataContext is its bound entry, so the grid shows the same object that is
            // stored as active.
            _activeNetInfo = (sender as ListViewItem).DataContext as TssNetInfo;
            InfoGrid.DataContext = _activeNetInfo;
        }

        /// <summary>
        /// Being async void, callers do not wait: the message appears at once and is removed nTime
        /// milliseconds later, for example after two seconds when 2000 is passed.
        /// </summary>
        private async void SetInfoMessage(string newMsg, int nTime = 6000)
        {
            this.Dispatcher.Invoke(() =>
            {
                return InfoSBar.Content = newMsg;
            });
            await Task.Delay(nTime);
            // Cleared after its time unless a newer message has replaced it.
            this.Dispatcher.Invoke(() =>
            {
                if (InfoSBar.Content as string == newMsg) InfoSBar.Content = null;
            });
        }

        private void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_activeNetInfo == null)
            {
                MessageBox.Show("ネットワーク情報が指定されていません．リストから選択してください", "選択エラー",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A missing or whitespace-only key stops the update before the confirmation prompt.
            if (string.IsNullOrWhiteSpace(_activeNetInfo.EncryptKey))
            {
                MessageBox.Show("暗号化キーが入力されていません．正しく入力してください", "入力エラー",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (MessageBox.Show("現在使用しているネットワーク設定を変更すると，接続できなくなる可能性があります．\r\n" +
                "再度確認の上，それでも実行しますか", "設定変更確認", MessageBoxButton.YesNo, MessageBoxImage.Question)
                 != MessageBoxResult.Yes) return;


            MessageBox.Show("未実装機能です", "Sorry", MessageBoxButton.OK, MessageBoxImage.Information);

        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox box = sender as TextBox;

            string tmpStr = box.Text.Trim();
            // An empty or blank field is left as it is, without any check.
            if (string.IsNullOrEmpty(tmpStr)) return;

            // A parsed address is written back in its ToString form; a null result warns the user
            // and marks the event handled.
            IPAddress tmpIp = TssNetInfo.CheckIpAddress(tmpStr);
            if (tmpIp != null)
            {
                box.Text = tmpIp.ToString();
            }
            else
            {
                MessageBox.Show("正しいIPアドレスを指定してください");
                e.Handled = true;
            }
        }

        private async void ReloadBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadingIndicator.Visibility = Visibility.Visible;
            // Uses the same order as loading, but the rack branch here sets no status message.
            if (_tssp?.tssc != null)
            {
                NetSetNameListView.DataContext = await _tssp.GetPumpNetList();
                SetInfoMessage(_tssp.GetNetListResult, 2000);

            }
            else if (_rac != null)
            {
                NetSetNameListView.DataContext = await _rac.GetRacNetList();
            }
            LoadingIndicator.Visibility = Visibility.Collapsed;
        }
    }
}
