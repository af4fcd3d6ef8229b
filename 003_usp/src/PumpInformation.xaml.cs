/*
 * Shows one pump's information rows in a list; closing only hides the window and keeps it alive
 * for reuse.
 */
using System.Collections.Generic;
using System.Windows;

namespace usp
{
    /// <summary>
    /// PumpInformation.xaml の相互作用ロジック
    /// </summary>
    public partial class PumpInformation : Window
    {
        public PumpInformation(SPump pump)
        {
            InitializeComponent();
            Title = "ポンプ情報 " + pump.PumpItem.PortName;
        }

        internal void SetPumpInfo(List<DispItem> items)
        {
            // The list is replaced as a whole; a null list empties the view.
            InfoLv.ItemsSource = items;
        }

        // SPump が保持して再表示するので閉じずに隠す
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }
    }
}
