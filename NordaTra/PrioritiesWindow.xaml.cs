/*
 * A dialog for reordering PriorityConnection rows in the PriorityList list view and toggling their
 * Exclude flag. The caller loads rows with SetItems. The user reorders by dragging with the left
 * button or through a right-click context menu, and every move renumbers Priority as 1..n in list
 * order through ChangePriorities. Save sets DialogResult true, and the caller reads the result
 * back through GetPriorities. The list holds the same objects taken from the set given to
 * SetItems, so Priority and Exclude are changed on those objects directly. A mouse-down/up pair
 * shares downIndex and movedConnection, and the right-click handler sets rightClickIndex, which
 * every menu handler then reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BERFAC;

namespace NordaTra
{
    /// <summary>
    /// Interaction logic for PrioritiesWindow.xaml
    /// </summary>
    public partial class PrioritiesWindow : Window
    {
        /// <summary>
        /// Built in code and opened by the right-click handler rather than attached to the list in
        /// markup.
        /// </summary>
        ContextMenu Menu;
        /// <summary>
        /// Kept as a field so its header can switch between "Don't Use" and "Use" for each row
        /// clicked.
        /// </summary>
        MenuItem Exclude;
        /// <summary>
        /// Row under the pointer when the left button went down; it is the row moved on release.
        /// </summary>
        PriorityConnection movedConnection = null;
        int downIndex = 0;
        /// <summary>
        /// Index of the last right-clicked row; the menu opens only when it is 0 or more, so menu
        /// handlers never see -1.
        /// </summary>
        int rightClickIndex = -1;

        public PrioritiesWindow()
        {
            InitializeComponent();
            InitContextMenu();
        }

        private void InitContextMenu()
        {
            Menu = new ContextMenu();
            //Defaults
            Exclude = new MenuItem();
            MenuItem Up = new MenuItem();
            MenuItem Down = new MenuItem();
            MenuItem First = new MenuItem();
            MenuItem Last = new MenuItem();
            Down.Header = "Move Down";
            Up.Header = "Move Up";
            First.Header = "Make First";
            Last.Header = "Make Last";

            //Events
            Exclude.Click += Exclude_Click;
            Up.Click += MoveUP_Click;
            Down.Click += MoveDwn_Click;
            First.Click += MakeF_Click;
            Last.Click += MakeL_Click;

            //Adding
            Menu.Items.Add(Exclude);
            Menu.Items.Add(Up);
            Menu.Items.Add(Down);
            Menu.Items.Add(First);
            Menu.Items.Add(Last);
        }


        /// <summary>
        /// Rows start in the order the set enumerates them.
        /// </summary>
        public void SetItems(BERFAC.SortedSet<PriorityConnection> priCon)
        {
            PriorityList.Items.Clear();
            foreach (PriorityConnection p in priCon)
            {
                PriorityList.Items.Add(p);
            }
        }

        /// <summary>
        /// The result's order comes from PriorityConnectionComparator rather than from the row
        /// order, so it reflects the Priority values that ChangePriorities wrote.
        /// </summary>
        public SortedPriorityConnectionSet GetPriorities()
        {
            SortedPriorityConnectionSet ret = new SortedPriorityConnectionSet(new PriorityConnectionComparator());
            foreach (PriorityConnection p in PriorityList.Items.Cast<PriorityConnection>())
                ((BERFAC.SortedSet<PriorityConnection>)ret).Add(p);
            return ret;
        }



        /// <summary>
        /// A press outside every row gives -1, which later stops the drop.
        /// </summary>
        private void PriorityList_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            downIndex = GetIndexOfMouse(e.GetPosition);
            if (downIndex >= 0)
                movedConnection = PriorityList.Items.GetItemAt(downIndex) as PriorityConnection;
        }

        /// <summary>
        /// Remove then Insert places the row at the release index. For example, with A,B,C,D,
        /// dragging A (0) onto C (2) gives B,C,D after the removal and B,C,A,D after the insert,
        /// and then priorities B=1, C=2, A=3, D=4.
        /// </summary>
        private void PriorityList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            int upIndex = GetIndexOfMouse(e.GetPosition);
            if (upIndex >= 0 && upIndex != downIndex && downIndex >= 0)
            {
                PriorityList.Items.Remove(movedConnection);
                PriorityList.Items.Insert(upIndex, movedConnection);
                PriorityList.SelectedItem = null;
                ChangePriorities();
            }
        }

        /// <summary>
        /// Priorities are 1-based and follow row position. Refresh redraws the rows so the new
        /// numbers and Exclude state show.
        /// </summary>
        private void ChangePriorities()
        {
            PriorityConnection item;
            for (int i = 0; i < PriorityList.Items.Count; i++)
            {
                item = (PriorityList.Items.GetItemAt(i) as PriorityConnection);
                item.Priority = i + 1;
            }
            PriorityList.Items.Refresh();
        }

        /// <summary>
        /// A linear hit test over the rows. The event's GetPosition is passed in so the pointer can
        /// be measured relative to each row's own container. It returns -1 when no row contains the
        /// pointer, including when containers are not yet generated.
        /// </summary>
        private int GetIndexOfMouse(GetPositionDelegate getPosition)
        {
            ListViewItem itemAtIndex;
            for (int i = 0; i < PriorityList.Items.Count; i++)
            {
                itemAtIndex = GetListViewItemAtIndex(i);
                if (itemAtIndex != null && IsMouseOverItem(itemAtIndex, getPosition))
                    return i;
            }
            return -1;
        }

        private bool IsMouseOverItem(Visual item, GetPositionDelegate getPosition)
        {
            // Bounds and pointer position are both in the row's own coordinates, so a plain
            // Contains check suffices.
            System.Windows.Rect rect = VisualTreeHelper.GetDescendantBounds(item);
            Point mousePosition = getPosition((IInputElement)item);
            return rect.Contains(mousePosition);
        }

        /// <summary>
        /// Returns null until the generator reports ContainersGenerated; a row without a container
        /// is skipped by the hit test.
        /// </summary>
        private ListViewItem GetListViewItemAtIndex(int index)
        {
            if (PriorityList.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                return null;
            return PriorityList.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
        }

        /// <summary>
        /// Matches the signature of MouseButtonEventArgs.GetPosition.
        /// </summary>
        private delegate Point GetPositionDelegate(IInputElement element);

        /// <summary>
        /// Toggles rather than sets, so the same menu item both excludes and re-includes a row.
        /// </summary>
        private void Exclude_Click(object sender, RoutedEventArgs e)
        {
            PriorityConnection con = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;
            con.Exclude = !con.Exclude;
            PriorityList.Items.Refresh();
        }

        /// <summary>
        /// The guard keeps the last row in place. For example, a row at index 1 of 4 is removed and
        /// reinserted at 2.
        /// </summary>
        private void MoveDwn_Click(object sender, RoutedEventArgs e)
        {
            if (rightClickIndex < PriorityList.Items.Count - 1)
            {
                PriorityConnection con = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;
                PriorityList.Items.Remove(con);
                PriorityList.Items.Insert(rightClickIndex + 1, con);
                ChangePriorities();
            }
        }

        /// <summary>
        /// The guard keeps the first row in place; otherwise the row swaps with the one above it.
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
        /// After Remove the count is one less, so inserting at Count appends the row at the end.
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
        /// Setting DialogResult on a window shown as a dialog also closes it.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        } 

        /// <summary>
        /// Uses the preview event so the index and menu header are set before the menu opens at the
        /// pointer. A right-click on empty space leaves rightClickIndex at -1 and opens no menu.
        /// </summary>
        private void PriorityList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

            rightClickIndex = GetIndexOfMouse(e.GetPosition);
            if (rightClickIndex >= 0)
            {
                PriorityConnection rightClickedCon = PriorityList.Items.GetItemAt(rightClickIndex) as PriorityConnection;
                if (rightClickedCon.Exclude == false)
                    Exclude.Header = "Don't Use";
                else
                    Exclude.Header = "Use";
                Menu.Items.Refresh();
                Menu.IsOpen = true;
            }
        }
    }
}
