/*
 * Window that shows and edits starting share balances in a grid bound to the shared
 * StartingShareBalanceViewModel. GetSSBWindow creates a single instance lazily and returns it on
 * every later call. The Save button's Command runs the view model's SaveSSBdvCMD, and its Click
 * runs SaveSSBData.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridezo.BankViewUI
{
    /// <summary>
    /// Interaction logic for StartingShareBalanceWindow.xaml
    /// </summary>
    public partial class StartingShareBalanceWindow : Window
    {
        private static StartingShareBalanceWindow _ssbWindow;

        private StartingShareBalanceWindow()
        {
            InitializeComponent();
            
            // The DataContext is the view model's single instance, so the grid always shows the
            // same loaded DataView.
            DataContext = StartingShareBalanceViewModel.TheObject;
        }

        public static StartingShareBalanceWindow GetSSBWindow
        {
            get { return _ssbWindow != null ? _ssbWindow : _ssbWindow = new StartingShareBalanceWindow(); }
        }

        /// <summary>
        /// Runs on the Save button's Click event, before the button's Command: commits the cell
        /// being edited, so that the command saves its value too.
        /// </summary>
        public void SaveSSBData(object sender, RoutedEventArgs args)
        {
            datagridStartingShrBalance.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }
}
