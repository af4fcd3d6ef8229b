/*
 * Dialog that shows a received message text passed in at construction.
 */
using System.Windows;

namespace usp
{
    /// <summary>
    /// RecvMessageDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class RecvMessageDlg : Window
    {
        public RecvMessageDlg(string msg)
        {
            InitializeComponent();
            MessageTbx.Text = msg;
        }
    }
}
