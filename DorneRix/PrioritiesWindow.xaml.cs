/*
 * Shows a list of PriorityConnection items that the user reorders and toggles before saving. Items
 * are reordered by dragging with the left button or through a right-click menu with move up, move
 * down, make first and make last. The menu also toggles each item's Exclude flag. After every
 * move, ChangePriorities renumbers each item's Priority from 1 in list order. Hit-testing for both
 * drag and right-click goes through GetIndexOfMouse, which compares the pointer with each row's
 * bounds. SetItems loads the list, GetPriorities copies the edited items into a new sorted set,
 * and Save closes the dialog with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BERFAC;

namespace DorneRix
{
    /// <summary>
    /// Interaction logic for PrioritiesWindow.xaml
    /// </summary>
    public partial class PrioritiesWindow : Window
    {
        //Drag n' Drop variables
        private PriorityConnection movedConnection;
        /// <summary>
        /// Row index under the pointer at left-button press; -1 when the press missed every row,
        /// which stops the matching release from moving anything.
        /// </summary>
        private int downIndex;

        //Right click menu variables
        private ContextMenu Menu;
        private MenuItem Exclude;
        /// <summary>
        /// Written on each right-button press and read by all menu handlers; the menu opens only
        /// when it is a valid row index.
        /// </summary>
        private int rightClickIndex = -1;

        public PrioritiesWindow()
        {
            InitializeComponent();
            InitContextMenu();
        }

        /// <summary>
        /// The Exclude item gets no header here; its text is chosen on each right-click to match
        /// the clicked item's state.
        /// </summary>
        private void InitContextMenu()
        {
            Menu = new ContextMenu();
            Exclude = new MenuItem(); 
            MenuItem Down = new MenuItem();
            MenuItem Up = new MenuItem();
            MenuItem First = new MenuItem();
            MenuItem Last = new MenuItem();
            Down.Header = "Move Down";
            Up.Header = "Move Up";
            First.Header = "Make First";
            Last.Header = "Make Last";
            Exclude.Click += new RoutedEventHandler(Exclude_Click);
            Up.Click += new RoutedEventHandler(MoveUP_Click);
            Down.Click += new RoutedEventHandler(MoveDwn_Click);
            First.Click += new RoutedEventHandler(MakeF_Click);
            Last.Click += new RoutedEventHandler(MakeL_Click);
            Menu.Items.Add(Exclude);
            Menu.Items.Add(Up);
            Menu.Items.Add(Down);
            Menu.Items.Add(First);
            Menu.Items.Add(Last);
        }

        /// <summary>
        /// Adds items in the set's enumeration order and leaves their Priority values as they are
        /// until the first reorder.
        /// </summary>
        public void SetItems(BERFAC.SortedSet<PriorityConnection> priCon)
        {
            PriorityList.Items.Clear();

            foreach (PriorityConnection item in priCon)
            {
                PriorityList.Items.Add(item);
            }
        }

        /// <summary>
        /// Adds the same PriorityConnection objects held by the list, so Priority and Exclude
        /// changes made in this window carry over into the returned set.
        /// </summary>
        public SortedPriorityConnectionSet GetPriorities()
        {
            SortedPriorityConnectionSet ret = new SortedPriorityConnectionSet(new PriorityConnectionComparator());
            foreach (PriorityConnection con in PriorityList.Items.Cast<PriorityConnection>())
            {
                ret.Add(con);
            }

            return ret;
        }

        /// <summary>
        /// movedConnection keeps its old value when the press misses every row; the release handler
        /// is protected by the downIndex check instead.
        /// </summary>
        private void PriorityList_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            downIndex = GetIndexOfMouse((IInputElement element) => e.GetPosition(element));
            if (downIndex >= 0)
            {
                movedConnection = PriorityList.Items.GetItemAt(downIndex) as PriorityConnection;
            }
        }

        /// <summary>
        /// Example with [A,B,C]: dragging A onto row 2 removes it, leaving [B,C], then inserts it
        /// at 2, giving [B,C,A]. Priorities become B=1, C=2, A=3.
        /// </summary>
        private void PriorityList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            int current = GetIndexOfMouse((IInputElement element) => e.GetPosition(element));
            if(current >= 0 && current != downIndex && downIndex >= 0)
            {
                PriorityList.Items.Remove(movedConnection);
                PriorityList.Items.Insert(current, movedConnection);
                // Clears the selection left over from the press so the highlight does not stay on
                // the old row.
                PriorityList.SelectedItem = null;

                ChangePriorities();
            }
        }

        /// <summary>
        /// Priority is rewritten in place and then Refresh is called, so the displayed rows re-read
        /// the new numbers.
        /// </summary>
        private void ChangePriorities()
        {
            //Change priorities
            for (int i = 0; i < PriorityList.Items.Count; i++)
            {
                PriorityConnection con = PriorityList.Items.GetItemAt(i) as PriorityConnection;
                con.Priority = i+1;
            }

            PriorityList.Items.Refresh();
        }

        /// <summary>
        /// Takes a position delegate so that both mouse handlers can get the pointer position
        /// relative to each row from their own event args.
        /// </summary>
        private int GetIndexOfMouse(GetPositionDelegate getPosition)
        {
            for (int i = 0; i < PriorityList.Items.Count; i++)
            {
                // Rows scrolled out of view may have no container under virtualization, giving
                // null here; such a row is skipped.
                ListViewItem lvi = GetListViewItemAtIndex(i);
                if (lvi != null && IsMouseOverItem(lvi, getPosition))
                {
                    return i;
                }
            }
            return -1;
        }

        private bool IsMouseOverItem(Visual item, GetPositionDelegate getPosition)
        {
            // Descendant bounds are in the item's own coordinates, matching the point obtained
            // relative to that same item.
            Rect area = VisualTreeHelper.GetDescendantBounds(item);
            Point point = getPosition((IInputElement)item);
            return area.Contains(point);
        }

        private delegate Point GetPositionDelegate(IInputElement element);

        private ListViewItem GetListViewItemAtIndex(int index)
        {
            // Before container generation finishes, every row reports null, so GetIndexOfMouse
            // returns -1 and the click is ignored.
            if (PriorityList.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                return null;
            }

            return PriorityList.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
        }

        /// <summary>
        /// Toggles Exclude and refreshes without changing order or priorities.
        /// </summary>
        private void Exclude_Click(object sender, RoutedEventArgs e)
        {
            PriorityConnection con = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;
            con.Exclude = !con.Exclude;
            PriorityList.Items.Refresh();
        }

        /// <summary>
        /// Example: index 1 of 3 items is removed and reinserted at 2, swapping it with the row
        /// below; the last row is left alone.
        /// </summary>
        private void MoveDwn_Click(object sender, RoutedEventArgs e)
        {
            if (rightClickIndex < PriorityList.Items.Count -1)
            {
                PriorityConnection con = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;

                PriorityList.Items.Remove(con);
                PriorityList.Items.Insert(rightClickIndex + 1, con);

                ChangePriorities();
            }
            
        }

        /// <summary>
        /// The first row cannot move up; any other row swaps with the row above.
        /// </summary>
        private void MoveUP_Click(object sender, RoutedEventArgs e)
        {
            if (rightClickIndex > 0)
            {
                PriorityConnection con = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;

                PriorityList.Items.Remove(con);
                PriorityList.Items.Insert(rightClickIndex - 1, con);

                ChangePriorities();
            }
        }

        private void MakeF_Click(object sender, RoutedEventArgs e)
        {
            if (rightClickIndex != 0)
            {
                PriorityConnection con = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;

                PriorityList.Items.Remove(con);
                PriorityList.Items.Insert(0, con);

                ChangePriorities();
            }
        }

        /// <summary>
        /// After Remove, Count is one smaller, so inserting at Count puts the item at the end.
        /// </summary>
        private void MakeL_Click(object sender, RoutedEventArgs e)
        {
            if (rightClickIndex != PriorityList.Items.Count - 1)
            {
                PriorityConnection con = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;

                PriorityList.Items.Remove(con);
                PriorityList.Items.Insert(PriorityList.Items.Count, con);

                ChangePriorities();
            }
        }

        /// <summary>
        /// Setting DialogResult on a dialog shown modally also closes it.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// A preview handler, so the index is captured before the ListView handles the press. A
        /// click on empty space sets -1 and no menu opens.
        /// </summary>
        private void PriorityList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            rightClickIndex = GetIndexOfMouse((IInputElement element) => e.GetPosition(element));
            if (rightClickIndex >= 0)
            {
                PriorityConnection con = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;

                if (!con.Exclude)
                    Exclude.Header = "Don't Use";
                else
                    Exclude.Header = "Use";

                Menu.Items.Refresh();
                Menu.IsOpen = true;
            }

        }
    }
}
