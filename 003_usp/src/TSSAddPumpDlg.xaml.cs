/*
 * A window that holds a pump ID and an agent choice and exposes both, plus the shared agent list,
 * as properties, using itself as DataContext. It reports whether the user confirmed through
 * DlgResult, which the caller reads after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace usp {
    /// <summary>
    /// TSSAddPumpDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class TSSAddPumpDlg : Window
    {
	    public List<CaltetiaCtrls.CaltetiaAgent> AgentList {
		    get { return SPump.AgentList; }
	    }

	    public string PumpID { get; set; } = @"9999999999";
	    public string SelectedAgent { get; set; } = @"- none -";
	    /// <summary>
	    /// Stays false unless the register button or a double-click with a non-null agent sets it,
	    /// so closing the window any other way leaves it false.
	    /// </summary>
	    public bool DlgResult { get; private set; }

	    public TSSAddPumpDlg( string id, string agent = null )
	    {
		    InitializeComponent();
		    // Using the window as DataContext lets XAML bindings resolve against AgentList, PumpID
		    // and SelectedAgent.
		    DataContext = this;
		    PumpID = id;
            // A null agent keeps the "- none -" default.
            if ( agent != null ) {
			    SelectedAgent = agent;
            }
        }

        // 登録ボタンのクリックイベントハンドラ
        private void RegistButton_Click(Object sender, RoutedEventArgs e)
        {
            DlgResult = true;
            Close();
        }
        private void CancelButton_Click(Object sender, RoutedEventArgs e)
        {
            DlgResult = false;
            Close();
        }

	    private void AgentList_DblClick( object sender, MouseButtonEventArgs e )
	    {
		    // A double-click confirms only when SelectedAgent is non-null; otherwise the window
		    // stays open.
		    if ( SelectedAgent != null ) {
			    DlgResult = true;
			    Close();
		    }
	    }
    }
}
