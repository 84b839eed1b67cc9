using System;
using System.ComponentModel;
using System.Windows;
using TubeStorage.Persistence;
using TubeSystem.Objects.Orders;

namespace TubeWpfControls.Workflow
{
    /// <summary>
    /// Lists the sealed rolls of the rewinder's queue folder, kept up to date while files come and
    /// go, and hands the chosen one on to be loaded (inverted when the roll is rewound the other
    /// way round). Closing only hides it, so the rewinder can show it again.
    /// </summary>
    public partial class WPFRewinderGetRollDialog : Window
    {
        private readonly WatchingDirectoryQueue<RollTicket> sealedRolls;

        public event Action<RollTicket, bool> RollSelected;
        public event Action<bool> RollUnloaded;

        public WPFRewinderGetRollDialog(WatchingDirectoryQueue<RollTicket> sealedRolls)
        {
            this.sealedRolls = sealedRolls;
            InitializeComponent();
            RefreshRolls();
            // The folder watcher reports on a thread of its own.
            sealedRolls.Changed += queue => Dispatcher.BeginInvoke(new Action(RefreshRolls));
        }

        private void RefreshRolls()
        {
            SealedRollsGrid.ItemsSource = sealedRolls.Items;
        }

        private void ButtonLoad_Click(object sender, RoutedEventArgs e)
        {
            if (SealedRollsGrid.SelectedItem is RollTicket ticket)
            {
                Hide();
                RollSelected?.Invoke(ticket, InvertCheckBox.IsChecked == true);
            }
        }

        private void ButtonUnload_Click(object sender, RoutedEventArgs e)
        {
            RollUnloaded?.Invoke(false);
        }

        private void ButtonUnloadAndClose_Click(object sender, RoutedEventArgs e)
        {
            RollUnloaded?.Invoke(true);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }
    }
}
