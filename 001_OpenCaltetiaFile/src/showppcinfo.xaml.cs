/*
 * A WPF window that parses a file with CaltetiaFile and shows its key/value items in a ListView,
 * with one list per tab. GetCaltetiaFileInfo stores the file name and custom item names, then
 * fills six lists: four category lists, one combined list, and one list of the requested custom
 * items found in the file. Changing tabs points the ListView's ItemsSource at the matching list,
 * and reloading refills the same list objects in place before refreshing the view. The context
 * menu copies the shown list as tab-separated lines, and dragging a row copies its Value as
 * Unicode text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CaltetiaCtrls;
using System.Windows.Media;

namespace OpenCaltetiaFile 
{
    public partial class ShowCaltetiaInfo : Window
    {
        /// <summary>
        /// These list instances are created once and only ever cleared and refilled, so a ListView
        /// bound to one of them keeps a valid reference after a reload.
        /// </summary>
        readonly List<CaltetiaItemClass> dmgList;
        readonly List<CaltetiaItemClass> remList;
        readonly List<CaltetiaItemClass> admList;
        readonly List<CaltetiaItemClass> calcList;
        readonly List<CaltetiaItemClass> allList;
        readonly List<CaltetiaItemClass> selList;

        /// <summary>
        /// The file name and custom item names are kept so ReloadMenuItem_Click can repeat the same
        /// load.
        /// </summary>
        string caltetiaFileName;
        string[] custumItems;

        public ShowCaltetiaInfo()
        {
            InitializeComponent();

            dmgList = new List<CaltetiaItemClass>();
            remList = new List<CaltetiaItemClass>();
            admList = new List<CaltetiaItemClass>();
            calcList = new List<CaltetiaItemClass>();
            allList = new List<CaltetiaItemClass>();
            selList = new List<CaltetiaItemClass>();
        }

        /// <summary>
        /// When cust is null, the selection list ends up empty.
        /// </summary>
        public void GetCaltetiaFileInfo(string file, string[] cust = null)
        {
            caltetiaFileName = file;
            custumItems = cust;

            caltetiaInfoToItemClass(file, cust);
        }

        private void caltetiaInfoToItemClass(string file, string[] cust)
        {
            CaltetiaFile caltetiaFile = new CaltetiaFile();
            // If parsing fails, the method returns before any list is cleared, so the lists keep
            // their previous contents.
            if (!caltetiaFile.ParseCaltetiaTextFile(file)) return;

            // allList is cleared once before the four loops, so it collects items in order:
            // demographs, remarks, administrations, then calculations. Each entry is a separate
            // object from the one in its category list.
            allList.Clear();

            dmgList.Clear();
            foreach (var item in caltetiaFile.Demographs)
            {
                dmgList.Add(new CaltetiaItemClass(item.Key, item.Value));
                allList.Add(new CaltetiaItemClass(item.Key, item.Value));
            }

            remList.Clear();
            foreach (var item in caltetiaFile.Remarks)
            {
                remList.Add(new CaltetiaItemClass(item.Key, item.Value));
                allList.Add(new CaltetiaItemClass(item.Key, item.Value));
            }

            admList.Clear();
            foreach (var item in caltetiaFile.Administrations)
            {
                admList.Add(new CaltetiaItemClass(item.Key, item.Value));
                allList.Add(new CaltetiaItemClass(item.Key, item.Value));
            }

            calcList.Clear();
            foreach (var item in caltetiaFile.Calculations)
            {
                calcList.Add(new CaltetiaItemClass(item.Key, item.Value));
                allList.Add(new CaltetiaItemClass(item.Key, item.Value));
            }

            selList.Clear();
            if (cust != null)
                foreach (var item in cust)
                {
                    // Names that GetItemStr does not find are skipped. A name repeated in cust
                    // produces a repeated row.
                    if (caltetiaFile.GetItemStr(item) != null)
                        selList.Add(new CaltetiaItemClass(item, caltetiaFile.GetItemStr(item)));
                }
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The cast yields null when no list has been assigned yet, and then nothing is copied.
            var lst = CaltetiaInfoListView.ItemsSource as List<CaltetiaItemClass>;

            if (lst != null)
            {
                StringBuilder strb = new StringBuilder(2048);
                foreach (var item in lst)
                    strb.Append(item.Item + "\t" + item.Value + Environment.NewLine);

                Clipboard.SetText(strb.ToString());
            }
        }

        private void ReloadMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (caltetiaFileName != null)
            {
                caltetiaInfoToItemClass(caltetiaFileName, custumItems);
                // The lists are refilled in place: the ListView still holds the same list, so its
                // items are refreshed to show the new contents.
                selectCaltetiaInfoItem(CaltetiaInfoTabCtrl.SelectedIndex);
                CaltetiaInfoListView.Items.Refresh();
            }
        }

        private void CaltetiaInfoTabCtrl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabc = sender as TabControl;
            selectCaltetiaInfoItem(tabc.SelectedIndex);
        }

        private void selectCaltetiaInfoItem(int index)
        {
            // An index of -1, meaning no tab is selected, or any index outside the tab count is
            // ignored. Indexes from 0 to 5 map in order to the six lists.
            if (index < 0 || index >= CaltetiaInfoTabCtrl.Items.Count)
                return;

            switch (index)
            {
                case 0:
                    CaltetiaInfoListView.ItemsSource = dmgList;
                    break;
                case 1:
                    CaltetiaInfoListView.ItemsSource = remList;
                    break;
                case 2:
                    CaltetiaInfoListView.ItemsSource = admList;
                    break;
                case 3:
                    CaltetiaInfoListView.ItemsSource = calcList;
                    break;
                case 4:
                    CaltetiaInfoListView.ItemsSource = allList;
                    break;
                case 5:
                    CaltetiaInfoListView.ItemsSource = selList;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A null value means either that no press is pending or that the drag for the current
        /// press has already started.
        /// </summary>
        Point? startPoint;
        private void CaltetiaInfoListView_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The position is taken relative to the window, because null is passed as the
            // reference element.
            startPoint = e.GetPosition(null);
        }

        private void CaltetiaInfoListView_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (startPoint == null) return;
            Point mp = e.GetPosition(null);

            Vector diff = startPoint.Value - mp;

            // A drag starts only while the left button is held and the pointer has moved past the
            // system threshold on either axis. For example, with a threshold of 4, moving 5 pixels
            // horizontally is enough.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed &&
                (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                ListView lv = sender as ListView;
                // OriginalSource is the element under the pointer, such as a text element inside
                // the row, so the code walks up the visual tree to find the row container.
                ListViewItem lvitm = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

                if(lv != null && lvitm != null)
                {
                    CaltetiaItemClass caltetiaItem = (CaltetiaItemClass)lv.ItemContainerGenerator.ItemFromContainer(lvitm);

                    if (caltetiaItem != null)
                    {
                        DataObject dragData = new DataObject(DataFormats.UnicodeText, caltetiaItem.Value);
                        // DoDragDrop does not return until the drop completes or is cancelled.
                        DragDrop.DoDragDrop(lvitm, dragData, DragDropEffects.Copy);
                    }
                }
                // startPoint is cleared so that one press starts at most one drag.
                startPoint = null;
            }
        }

        /// <summary>
        /// Returns obj itself if it is already a T, otherwise the nearest visual ancestor of type
        /// T, or null if there is none.
        /// </summary>
        static T FindAnchestor<T>(DependencyObject obj) where T : DependencyObject
        {
            while (obj != null)
            {
                if (obj is T t) return t;
                obj = VisualTreeHelper.GetParent(obj);
            }

            return null;
        }
    }

    /// <summary>
    /// Holds the key/value pair for one row, which the copy and drag handlers read.
    /// </summary>
    internal class CaltetiaItemClass
    {
        public string Item { get; set; }
        public string Value { get; set; }

        public CaltetiaItemClass(string itm, string val) { Item = itm; Value = val; }
    }
}
