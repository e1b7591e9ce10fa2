/*
 * Drives the main tabbed window, which has bank and investment transaction grids, an editable
 * accounts grid and an add-account form, and keeps its status-bar bindings in step with two
 * singleton view models. Accounts-grid editing is tracked here: checking a row's Modify or Show
 * Password box records that row's DataGridCells in _hashDCG, keyed by row index and then by tag,
 * and sets each cell's Tag. The XAML styles read that Tag to unlock text boxes and checkboxes or
 * to swap the PasswordBox for a TextBox. Save pushes every tracked cell's explicit binding into
 * the view model. Unchecking Modify pulls the view-model values back into the cells and discards
 * the edits.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows;
using System.Diagnostics;
using System.Collections.Generic;
using System;
using System.Data;
using System.Configuration;
using System.ComponentModel;
using log4net;
using log4net.Core;
using log4net.Layout;
using log4net.Util;
using Bridezo.BankView;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Input;

namespace Bridezo.BankViewUI
{
    /// <summary>
    /// Interaction logic for TabWindow.xaml
    /// </summary>
    public partial class TabWindow : Window, INotifyPropertyChanged
    {
        private ILog _logger;
        private string _assemblyVersion;
        /// <summary>
        /// Stays null until the Control Panel button first creates the filter window, which is why
        /// the closing handler uses a null-conditional call.
        /// </summary>
        private TransactionFilterWindow _tfw;
        /// <summary>
        /// Holds the index of the last transaction tab selected, 0 or 1, so it can be reselected
        /// when the filter window closes.
        /// </summary>
        private int _lastTransactionTabIndex;
        /// <summary>
        /// The ordinals match the XAML column order of AccntVwDataGrid, so the enum values are
        /// column indices: for example, OFXURL is 5 (the "OFX URL" column) and PSSWRD is 10 (the
        /// "Password" column). Reordering either side would make GetCell return the wrong cell.
        /// </summary>
        private enum UIAccountCols { 
            MODIFYROW, NAME, TYPE, ISACTIVE, WORKINGOFX, OFXURL, ORG, 
            FID, OFXNUMBR, OFXUSERID, PSSWRD, VIEWPSSWRD, };
        /// <summary>
        /// Maps a row index, stored as a string such as "2", to a dictionary from tag (for example
        /// "UserID") to the DataGridCell being tracked for that row.
        /// </summary>
        Dictionary<string, Dictionary<string, DataGridCell>> _hashDCG;
        /// <summary>
        /// Maps a row index to the Modify checkbox last clicked on that row, so the Show Password
        /// branch can tell whether the row is also open for modification.
        /// </summary>
        Dictionary<int, CheckBox> _hashModifyChkBx;
        Dictionary<int, CheckBox> _hashShowPasswordChkBx;
        /// <summary>
        /// Counts the rows whose Modify box is checked. AccntInModState is true while it is above
        /// zero, and that enables the Save Account Changes button.
        /// </summary>
        int _accntmodstatecounter;
        bool _accntmodstate;

        public TabWindow()
        {
            _logger = LogManager.GetLogger("TabWindow");

            InitializeComponent();

            // Closing the main window also closes the filter window, if one was created.
            Closing += (x, y) => TabWindowClosingHandler(x, y);
            // Changes in the filter view model are relayed as this window's own property changes,
            // so the status-bar bindings refresh.
            TFVM.PropertyChanged += PropChangeHandler;
            AVM.AccountAddedEvent += AccountAddedHandler;
            TabController.SelectionChanged += TabSelectionChangeHandler;
            this.Title = "BankView";
            _hashDCG = new Dictionary<string, Dictionary<string, DataGridCell>>();
            // Reads the version shown in the status bar from appSettings. If the key is absent,
            // the value is null.
            _assemblyVersion = ConfigurationManager.AppSettings["ProductVersion"];
            _hashModifyChkBx = new Dictionary<int, CheckBox>();
            _hashShowPasswordChkBx = new Dictionary<int, CheckBox>();
        }

        /// <summary>
        /// Retrives local instance of a Singleton
        /// </summary>
        public TransactionFilterViewModel TFVM
        {
            // Returns the shared instance on each call; nothing is cached in this window.
            get { return TransactionFilterViewModel.TheObject; }
        }

        /// <summary>
        /// Retrieves local instance of a Singleton
        /// </summary>
        public AccountsViewModel AVM
        {
            get { return AccountsViewModel.TheObject; }
        }

        /// <summary>
        /// App Version Number
        /// </summary>
        public string AssemblyVersion { get { return _assemblyVersion; } }

        /// <summary>
        /// Count of Accounts in either first or second tab.
        /// </summary>
        public int BorIAccountsCount
        {
            get
            {
                // Computes the count from whichever tab is selected. Tabs other than the two
                // transaction tabs yield -1.
                string tabSelection = ((TabItem)TabController.SelectedItem).Name;
                return tabSelection == "TransactTab" ? TFVM.BankAccntsDataView.Count :
                    tabSelection == "InvsTransTab" ? TFVM.InvsAccntsDataView.Count : -1;
            }
            // The setter ignores its value and only raises PropertyChanged, so bindings re-read
            // the getter. Callers assign any value to force a refresh.
            set { OnPropertyChanged("BorIAccountsCount"); }
        }

        /// <summary>
        /// Indicates whether the currently selected tab has any transactions available to process
        /// </summary>
        public bool BorIHasTransactions
        {
            get
            {
                // Any tab other than the bank transactions tab reports the investment flag,
                // including the accounts and add-account tabs.
                return ((TabItem)TabController.SelectedItem).Name == "TransactTab" 
                    ? TFVM.HasBankTransactions : TFVM.HasInvsTransactions;
            }
            set { OnPropertyChanged("BorIHasTransactions"); }
        }

        public bool AccntInModState
        {
            get { return _accntmodstate; }
            set
            {
                _accntmodstate = value;
                OnPropertyChanged("AccntInModState");
            }
        }

        // Property Changed event
        public event PropertyChangedEventHandler PropertyChanged;

        // Invoke the Property Changed event
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// This event refreshes the account count and transaction properties when the view model changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void PropChangeHandler(object sender, PropertyChangedEventArgs args)
        {
            // Translates view model property names into the two derived properties of this window.
            // Other property names are ignored.
            switch (args.PropertyName)
            {
                case "BankAccntsDataView":
                case "InvsAccntsDataView":
                    BorIAccountsCount = 1;  // any value will do
                    break;
                case "HasBankTransactions":
                case "HasInvsTransactions":
                    BorIHasTransactions = true;  // any value will do
                    break;
            }
        }

        /// <summary>
        /// EventHandler for the main window closing event.  This event needs to close the 
        /// TransactionFilterWindow program so the its member components can cleanup.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void TabWindowClosingHandler(object sender, CancelEventArgs args)
        {
            // Closing the filter window here lets its own closing logic run before the application
            // shuts down.
            _tfw?.Close();
        }

        /// <summary>
        /// EventHandler for the main tab selection.  Toggles the "Bank" label property.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void TabSelectionChangeHandler(object sender, SelectionChangedEventArgs args)
        {
			// Toggle the Number of Accounts and HasTransactions Properties
			BorIAccountsCount = 1;
            BorIHasTransactions = true;

            // Changing tabs changes what both status properties compute, so both are refreshed
            // before the new tab is logged.
            string selectedTab = ((TabItem)((TabControl)sender).SelectedItem).Name;
            int selectindex = ((TabControl)sender).SelectedIndex;
            // Only indices 0 and 1 are recorded, so selecting the accounts tab (2) or the
            // add-account tab (3) leaves the last transaction tab remembered.
            if (selectindex < 2)  // _lastTransactionTabIndex should only ever point to 0 or 1
                _lastTransactionTabIndex = selectindex;
            _logger.Debug($"{nameof(TabSelectionChangeHandler)}: Current Tab = {selectedTab}, TabIndex={selectindex}");
        }

        /// <summary>
        /// EventHandler for the TransactionFilterWindow Closing Event.  Restore the tabcontroller to the correct
        /// tab.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TFW_WindowClosing(object sender, CancelEventArgs e)
        {
            int selecttabinx = this.TabController.SelectedIndex;
            _logger.Debug($"{nameof(TFW_WindowClosing)}: Selected Tab Index = {selecttabinx}");
            // Reselects the remembered transaction tab while the filter window is closing, even if
            // another tab was selected in the meantime.
            this.TabController.SelectedIndex = _lastTransactionTabIndex;
            _logger.Debug($"Setting TabController to _lastTransactionTabIndex = {_lastTransactionTabIndex}");
        }

        /// <summary>
        /// autogen column event.  Set the StringFormat ({0,20:##,#0.#0;(##,#0.#0);-}) to decimal columns
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AutoGenColHandler(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Get List of Columns to Hide
            var hidecolumns = (((DataGrid)sender).Name == "datagridTrnsVw") ? 
                TFVM.BankHideColumns : TFVM.InvsHideColumns;

            if (e.PropertyType == typeof(DateTime))
            {
                (e.Column as DataGridTextColumn).Binding.StringFormat = "MM/dd/yyyy";
            }

            // A 20-character right-aligned field with three sections: positive, negative and zero.
            // For example, 1234.5 shows as "1,234.50", -1234.5 shows as "(1,234.50)" and 0 shows
            // as "-".
            if (e.PropertyType == typeof(float) || e.PropertyType == typeof(double) || e.PropertyType == typeof(decimal))
            {
                (e.Column as DataGridTextColumn).Binding.StringFormat = "{0,20:##,#0.#0;(##,#0.#0);-}";
            }
            // Uses the same three-section scheme without decimals: 1234 shows as "1,234", -5 shows
            // as "(5)" and 0 shows as "-".
            if (e.PropertyType == typeof(Int16) || e.PropertyType == typeof(int) || e.PropertyType == typeof(Int64))
            {
                (e.Column as DataGridTextColumn).Binding.StringFormat = "{0,20:#,##;(#,##);-}";
            }

            if (hidecolumns != null)
            {
                string header = e.Column.Header.ToString();

                // Cancelling the event stops this column from being generated, so listed headers
                // never appear in the grid.
                if (hidecolumns.Contains(header))
                {
                    e.Cancel = true;
                }
            }
            
            // Pins the Account and Date columns to the first two display positions whatever their
            // order in the source table.
            switch (e.Column.Header as string)
            {
                case "Account":
                    e.Column.DisplayIndex = 0;
                    break;
                case "Date":
                    e.Column.DisplayIndex = 1;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// For a specific reason, a full OpenBank DataTable goes from top to bottom if you use the tab controller's built-in auto selection method.
        /// If I manually set the SelectedIndex it's automatically right-side up.  It has something to do with using the IsVisibleChanged response.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Tab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Chooses the first tab that has something to show, in priority order: bank
            // transactions, investment transactions, bank accounts, investment accounts. Index 3,
            // the add-account tab in the XAML, is used when there is nothing at all.
            TransactionFilterViewModel tfm = TransactionFilterViewModel.TheObject;

            // The following if/then/else automatically selects Tab Order based on what
            // tabs have values to display. Bank Transactions Default Tab
            if (tfm.HasBankTransactions)
            {
                TabController.SelectedIndex = 0;
            }
            // Investment Transactions Default Tab
            else if (tfm.HasInvsTransactions)
            {
                TabController.SelectedIndex = 1;
            }
            // Bank Accounts Default Tab
            else if (tfm.HasBankAccounts)
            {
                TabController.SelectedIndex = 0;
            }
            // Investment Accounts Default Tab
            else if (tfm.HasInvsAccounts)
            {
                TabController.SelectedIndex = 1;
            }
            else
            {
                // Sign In Default Tab - No Banks and no Transactions
                TabController.SelectedIndex = 3;
            }
        }

        /// <summary>
        /// EventHandler must make sure that even if the same bank is used multiple times that the
        /// combobox gets properly reset to a new value.
        /// </summary>
        private void AccountAddedHandler()
        {
            // Clearing the selection means that choosing the same bank again for the next account
            // still counts as a selection change.
            cmbobxBankChoose.SelectedIndex = -1;
        }

        /// <summary>
        /// Event Handler to open or close a popup.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void PopUpHandler(object sender, MouseButtonEventArgs args)
        {
            // determine the source of the click
            Popup popup = null;
            // The Org and FID labels share one popup. A click on the same label toggles the popup
            // open and closed.
            switch (((TextBlock)sender).Name)
            {
                case "txtblkOfxUrl":
                    popup = OfxURLPopUp;
                    break;
                case "txtblkOrg":
                case "txtblkFid":
                    popup = OrgFidPopup;
                    break;
                case "txtblkOfxAcntID":
                    popup = OfxAccountIdPopup;
                    break;
                default:
                    break;
            }
            // Toggle by default
            popup.IsOpen = (popup.IsOpen) ? false : true;
        }

        /// <summary>
        /// High level method to close a popup due to a mouse click to hide.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ClosePopUp(object sender, MouseButtonEventArgs args)
        {
            ((Popup)sender).IsOpen = false;
        }

        /// <summary>
        /// Handler to launch url of Hyperlink
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void HyperlinkNavigateHandler(object sender, System.Windows.Navigation.RequestNavigateEventArgs args)
        {
            // Hands the link's absolute URI to the shell, which opens it with the system's default
            // handler. Marking the event handled stops further routing.
            Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri));
            args.Handled = true;
        }

        /// <summary>
        /// Event Handler sets window back to default
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RestoreOriginalWindowSize_Click(object sender, EventArgs e)
        {
            // Reapplies content sizing. WPF switches SizeToContent to Manual once the user resizes
            // the window, so this restores the content-based size.
            this.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
        }

        /// <summary>
        /// Event Handler to launch the Control Panel Window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LaunchTFWButtonClick(object sender, EventArgs e)
        {
            // Subscribes to events only when the filter window is first created. Later clicks just
            // redisplay the existing _tfw.
            if (!TransactionFilterWindow.IsTFWInstantiated())
            {
                _tfw = TransactionFilterWindow.TFW;
                // Lets the filter window follow tab changes in this window.
                this.TabController.SelectionChanged += 
                    new SelectionChangedEventHandler(_tfw.TabWindowTabChangeHandler);
                _tfw.TabName = ((TabItem)TabController.SelectedItem).Name;
                _tfw.Owner = this;
                _tfw.Closing += (x, y) => TFW_WindowClosing(x, y);
            }

            _tfw.DisplayWindow();
        }

        /// <summary>
        /// The event handler must first push the changes into the viewmodel behind the datagrids
        /// and then update the viewmodel with those changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveAccountChanges_Click(object sender, RoutedEventArgs e)
        {
            // The account cell bindings use UpdateSourceTrigger=Explicit, so edits reach the view
            // model only through this push. It must run before SaveAccountChanges, or the save
            // would see the old values. Afterwards, both the "B" and "I" transaction selections
            // are re-executed to pick up the saved account data.
            PushDataGridCellChanges();
            AVM.SaveAccountChanges();

            // Update the TransactionFilterViewModel
            TFVM.SelectedTransactions.Execute("B");
            TFVM.SelectedTransactions.Execute("I");
        }

        /// <summary>
        /// Event Handler for the View Log File Menu Item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ViewLogFile_Click(object sender, EventArgs e)
        {
            // Opens the path that is stored in log4net's global "LogFile" property with the
            // program associated to it.
            Process.Start((string)GlobalContext.Properties["LogFile"]);
        }

        /// <summary>
        /// Event Handler for the Open Data Folder Menu Item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenDataFolder_Click(object sender, EventArgs e)
        {
            Process.Start(BV_Utilities.PROGRAM_DATA_FOLDER);
        }

        /// <summary>
        /// Event Handler to explain a bank transaction record with a child window containing
        /// the name and value pairs in the record.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Profile_Click(object sender, RoutedEventArgs e)
        {
            // The context menu inherits the row's DataContext, so the clicked record is the
            // DataRowView behind that grid row.
            MenuItem menu = (MenuItem)e.Source;

            // No need to cast to a TransactionHistory because we use the columns for display
            DataRowView record = (DataRowView)menu.DataContext;

            // Create a new BankTransRecords window to show the name/value pairs for the selected item
            TFVM.GetBankProfile(record);
        }

        /// <summary>
        /// Event Handler to explain a bank account record with a child window containing
        /// the name and value pairs in the record.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AccountProfile_Click(object sender, RoutedEventArgs e)
        {
            // As in Profile_Click, the row's DataRowView comes from the menu's inherited
            // DataContext.
            MenuItem menu = (MenuItem)e.Source;

            // No need to cast to a TransactionHistory because we use the columns for display
            DataRowView record = (DataRowView)menu.DataContext;

            // This is not a good design.  If it takes more than one call it should be a window
            // and strings allocated to the window.
            TFVM.GetAccountProfile(record);
        }

        /// <summary>
        /// This function needs to open up the repair balance window and pass in the balance
        /// object to the repair balance view model
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CureBalance_Click(object sender, RoutedEventArgs e)
        {
            // This Opens the Window class
            RepairBalanceWindow.Get_Object.DisplayWindow();

            // Pass along the balance information           
            MenuItem menu = (MenuItem)e.Source;
            // The balance row is handed to the repair view model after its window has been
            // displayed.
            DataRowView record = (DataRowView)menu.DataContext;
            RepairBalanceViewModel.GetObject.BalanceDataRowView = record;
        }

        /// <summary>
        /// This event handler converts an OFX SGML file to XML.  This capability is especially
        /// handy when a new OFX Unix file needs to be used in Microsoft.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OfxToXmlFile_Click(object sender, RoutedEventArgs e)
        {
            // The dialog result is not checked. A cancelled dialog leaves FileName empty, so the
            // conversion is skipped.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.InitialDirectory = TFVM.GetFileLoadDirectory();
            ofd.Filter = "OFX Files|*.xml;*.ofx;*.qfx;*.txt";
            ofd.Multiselect = false;
            ofd.ShowDialog();
            // The default message remains when the dialog was cancelled or the conversion threw.
            String result = "Could Not Translate File";
            try
            {
                if (!String.IsNullOrEmpty(ofd.FileName))
                {
                    String outputfile = OfxConvert.ConvertOfxSgmlToXml_File(ofd.FileName, null);
                    result = "Created XML File: " + outputfile;
                }
            }
            catch (Exception)
            {
                // if an exception, just ignore it
            }
            finally
            {
                // A message is always shown, either the output file name or the failure text.
                System.Windows.MessageBox.Show(result);
            }
        }

        private void WriteOfxRequestResponseFile_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so the indeterminate (null) state counts as false.
            bool wfile = (((CheckBox)sender).IsChecked == true) ? true : false;
            TFVM.WriteOFRequestResponseFile = wfile;
        }

        /// <summary>
        /// This event handler opens the Starting Share Balance Window so that Investment Account values can
        /// be changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LaunchSSBWindow_Click(object sender, EventArgs e)
        {
            var win = StartingShareBalanceWindow.GetSSBWindow;
            // Setting the owner keeps the share-balance window above this one and minimizes it
            // along with this one.
            win.Owner = this;
            win.Show();
        }

        /// <summary>
        /// MAIN ACCOUNT VIEW EVENT HANDLER - This event needs to access the currently
        /// selected AccountDataGrid row, and then work its way to allow access to the
        /// DataGridCells in that row where the User ID and the Password field data
        /// can be accessed to allow for editing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AccountRowHandler(object sender, RoutedEventArgs e)
        {
            // The row is identified by the grid's SelectedIndex, not by the clicked checkbox, so
            // the checkbox's row is taken to be the selected row.
            int selectedindex = AccntVwDataGrid.SelectedIndex;
            CheckBox ch = sender as CheckBox;
            CheckBox modifychkbx = null;    // Used to decrement the static counter
            CheckBox showpwrdchkbx = null;  // Used to decrement the static counter

            // The Modify and Show Password checkboxes share this handler and are told apart by
            // name. Exactly one of modifychkbx or showpwrdchkbx is set below, to the clicked box.
            if (ch.Name == "ModChkBx")
            {
                if (_hashModifyChkBx.ContainsKey(selectedindex))
                {
                    _hashModifyChkBx[selectedindex] = ch;
                }
                else
                {
                    _hashModifyChkBx.Add(selectedindex, ch);
                }
                modifychkbx = ch;

            }
            else // "showpasswrdchkbx
            {
                if (_hashShowPasswordChkBx.ContainsKey(selectedindex))
                {
                    _hashShowPasswordChkBx[selectedindex] = ch;
                }
                else
                {
                    _hashShowPasswordChkBx.Add(selectedindex, ch);
                }
                showpwrdchkbx = ch;
            }

            // On a check, the row's container is fetched so that its cells can be tracked. With
            // row virtualization, an off-screen row has no container, so the lookup returns null
            // until the row is scrolled into view.
            if (ch.IsChecked.Value)
            {
                var ucdgr = AccntVwDataGrid.ItemContainerGenerator.ContainerFromIndex(selectedindex) as DataGridRow;

                // Need this to fix a bug
                if (ucdgr == null)
                {
                    // Scrolls the Datagrid to bring the item into view.  After this is done the DataGridRow should be 
                    // instantiated.
                    AccntVwDataGrid.ScrollIntoView(AccntVwDataGrid.SelectedItem);
                    ucdgr = AccntVwDataGrid.ItemContainerGenerator.ContainerFromIndex(selectedindex) as DataGridRow;
                }

                // Setup the static toggle.  Only one modification at a time
                if (modifychkbx == ch)
                {
                    // Each checked Modify box adds one to the counter. Tracking the editable cells
                    // gives each cell a non-null Tag, so the XAML styles make its text boxes
                    // writable and its checkboxes enabled.
                    ++_accntmodstatecounter;

                    // Hopefully these will only be invoked one time - There is a check internal to the 
                    // function to make sure the routine doesn't run if the cell already exists
                    ProcessDGC(ucdgr, UIAccountCols.OFXNUMBR, "OfxAccnt_Nmbr");
                    ProcessDGC(ucdgr, UIAccountCols.OFXUSERID, "UserID");
                    ProcessDGC(ucdgr, UIAccountCols.WORKINGOFX, "OfxFail");
                    ProcessDGC(ucdgr, UIAccountCols.OFXURL, "OfxURL");
                    ProcessDGC(ucdgr, UIAccountCols.ORG, "Org");
                    ProcessDGC(ucdgr, UIAccountCols.FID, "FID");
                    ProcessDGC(ucdgr, UIAccountCols.ISACTIVE, "IsActive");
                    // The Password cell is tagged "ModPasswrd", which the XAML trigger shows as an
                    // editable TextBox in place of the PasswordBox.
                    ProcessDGC(ucdgr, UIAccountCols.PSSWRD, "ModPasswrd");
                    if (showpwrdchkbx != null && (bool)showpwrdchkbx.IsChecked)
                    {
                        // This is for the case where the user checks show password first but then decides to check modify also
                        ProcessDGC(ucdgr, UIAccountCols.PSSWRD, "ModPasswrd");
                    }
                }
                // With Modify also checked on the row, the password stays editable ("ModPasswrd").
                // Otherwise, "ShowPasswrd" reveals it in a read-only TextBox. Both tags map to the
                // same Password cell, and the last tag set decides what is shown.
                if (ch == showpwrdchkbx)
                {
                    if (_hashModifyChkBx.ContainsKey(selectedindex) && _hashModifyChkBx[selectedindex].IsChecked == true
                        && showpwrdchkbx != null && (bool)showpwrdchkbx.IsChecked)
                    {
                        ProcessDGC(ucdgr, UIAccountCols.PSSWRD, "ModPasswrd"); // Tag isn't used anymore for anything
                    }
                    else
                    {
                        ProcessDGC(ucdgr, UIAccountCols.PSSWRD, "ShowPasswrd");
                    }
                }
            }
            // Toggling of Checkbox to OFF - Discard changes to Row
            if (!ch.IsChecked.Value)
            {
                // Unchecking Modify discards the row's edits by reloading its cells from the view
                // model. Unchecking Show Password only clears the reveal tag.
                if (ch == modifychkbx)
                {
                    --_accntmodstatecounter;
                    // Remove Changes form the DataRow object
                    RemoveChangesFromDataRow(selectedindex);
                }
                else
                {
                    HidePassword(selectedindex);
                }
            }

            // For example, if rows 1 and 3 are checked, the counter is 2 and saving is enabled.
            // Unchecking both brings it back to 0 and disables saving.
            AccntInModState = _accntmodstatecounter > 0 ? true : false;
        }

        /// <summary>
        /// Engine method to process the Accounts View DataGridCell tags to identify a change
        /// and set that change in the dictionary (HashDCG) if the change is not already there.<br/>
        /// There are two jobs to be done - locating Accounts View controls containing data linked in the 
        /// viewmodel, and logging those DataGridCells in DataGridRows (checkbox change group) so that
        /// the logical datarow containing the changes will get updated when the save button is clicked.
        /// </summary>
        /// <param name="dgr">Current DataGrid Row</param>
        /// <param name="col">Column Index (Created into an Enum)</param>
        /// <param name="tag">Txt Tag indicating what kind of cell it is - references have to be created - "cell.Current.Cell"</param>
        private void ProcessDGC(DataGridRow dgr, UIAccountCols col, string tag)
        {
            // The outer key is the selected row, so each call records cells for that row only.
            int selectedindex = AccntVwDataGrid.SelectedIndex;  // Hash row key
            string hashrow = selectedindex.ToString();  // Hash row key
            if (!_hashDCG.ContainsKey(hashrow))
            {
                Dictionary<string, DataGridCell> cells = new Dictionary<string, DataGridCell>();
                _hashDCG.Add(hashrow, cells);
            }
            // A tag seen before on this row reuses the cell found earlier. Even so, the cell's Tag
            // is reassigned below on every call, which is what the XAML triggers react to.
            if (!_hashDCG[hashrow].ContainsKey(tag))
            {
                _hashDCG[hashrow].Add(tag, GetCell(AccntVwDataGrid, dgr, (int)col));
            }

            // This is a messy way to handle tracked changes, including multiple strings
            _hashDCG[hashrow][tag].Tag = tag;
        }

        /// <summary>
        /// Deletes the tracking of edits to a Datagridrow using the keys stored on
        /// the Tag value for each column in that row.
        /// </summary>
        /// <param name="rowindex"></param>
        private void RemoveChangesFromDataRow(int rowindex)
        {
            // Entries for rows that were never tracked are absent, so nothing happens for them.
            string hashrow = rowindex.ToString();  // Hash row key
            if (_hashDCG.ContainsKey(hashrow))
            {
                Dictionary<string, DataGridCell> celldict = _hashDCG[hashrow];
                // Passing false runs the engine with UpdateTarget, which overwrites the cells with
                // the view-model values, clears their Tags and drops them from the row's
                // dictionary.
                PushDataGridCellChangesEngine(celldict, false);
            }
        }

        /// <summary>
        /// This methods changes the Visibility Property of the Datagrid's textbox and password box to change the way they are displayed.
        /// </summary>
        /// <param name="rowindex"></param>
        private void HidePassword(int rowindex)
        {
            // Returns without effect when the row was never tracked.
            string hashrow = rowindex.ToString();  // Hash row key
            Dictionary<string, DataGridCell> celldict;
            if (!_hashDCG.TryGetValue(hashrow, out celldict))
                return;
            foreach (string s in celldict.Keys.ToArray()) // Copy, so that you can delete a value.
            {
                if (s == "ShowPasswrd")
                {
                    // Clearing the Tag makes the Password cell fall back to the PasswordBox, unless
                    // Modify has since tagged the same cell "ModPasswrd", which keeps it editable.
                    // The "ShowPasswrd" key itself stays in the dictionary.
                    if ((string)celldict[s].Tag == s)
                    {
                        celldict[s].Tag = null;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// This method pushes all changes contained in HashDCG into the dataset contained in the ViewModel linked to the
        /// AccountsView DataGrid.
        /// </summary>
        private void PushDataGridCellChanges()
        {
            // Save path: passes true, so the tracked values are written into the view model.
            PushDataGridCellChanges(true, null);
        }

        /// <summary>
        /// Dual use method contains two different execution modes.  User clicks "Save Account Changes" event handler uses UpdateSource() which
        /// abases the Datagrid Textbox changes into the viewmodel.  Unclicks on the AccountRowHandler use UpdateTarget() to be the opposite 
        /// direction to reset the Datagrid Cells to their Viewmodel source.  Note this is clearly provisional logic because of the size and
        /// clunkiness of the present design, chicken or egg, but since chicken's never going to go away, it's just egg.
        /// </summary>
        /// <param name="updateSource"></param>
        /// <param name="cb"></param>
        private void PushDataGridCellChanges(bool updateSource, CheckBox cb = null)
        {
            // Runs the engine over every tracked row and then clears the whole map, so no row
            // stays in edit tracking after a push.
            foreach (string hashrow in _hashDCG.Keys)
            {
                PushDataGridCellChangesEngine(_hashDCG[hashrow], updateSource);
            }
            _hashDCG.Clear();
        }

        private void PushDataGridCellChangesEngine(Dictionary<string, DataGridCell> cellhash, bool updateSource)
        {
            // Iterates over a copy of the keys so that entries can be removed inside the loop.
            foreach (string key in cellhash.Keys.ToArray()) // Copy, so that you can delete a value.
            {
                DataGridCell cell = cellhash[key];
                // The cell's current Tag chooses the control type and the bound property. Cells
                // whose Tag has no matching control, such as "ShowPasswrd", are skipped and stay
                // in the dictionary.
                var vis = GetVisualObjFromTag((string)cell.Tag, cell);
                if (vis != null)
                {
                    // Get the Dependency Property
                    DependencyProperty dp = GetDpFromTag((string)cell.Tag);
                    var bindingexpr = BindingOperations.GetBindingExpression(vis, dp);

                    // Transfer Data from View to Viewmodel, or reset the View from the Viewmodel.
                    if (updateSource)
                    {
                        // Copies the control's value into the bound source. This is the only way
                        // edits reach the view model, because the bindings are Explicit.
                        bindingexpr.UpdateSource();
                    }
                    else
                    {
                        // Reloads the control from its bound source, which discards unsaved edits.
                        bindingexpr.UpdateTarget();
                    }

                    // Now clear the tag for light housekeeping, and delete the dictionary value.
                    cell.Tag = null;

                    // A null Tag puts the cell back into its read-only or disabled style in the
                    // XAML.
                    cellhash.Remove(key);     //Removes this key from the dictionary.
                }
            }
        }

        /// <summary>
        /// Helper method used in resetting a Binding Operation.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        private DependencyProperty GetDpFromTag(string tag)
        {
            // Must stay in step with GetVisualObjFromTag: each tag there needs the property of the
            // same control here. An unlisted tag returns null.
            DependencyProperty dp = null;
            switch (tag)
            {
                case "Accnt_Name":
                case "ModPasswrd":
                case "OfxAccnt_Nmbr":
                case "OfxURL":
                case "UserID":
                case "Org":
                case "FID":
                    dp = TextBox.TextProperty;
                    break;
                case "IsActive":
                case "OfxFail":
                    dp = CheckBox.IsCheckedProperty;
                    break;
                case "ShowPasswrd":
                    dp = PasswordBinder.BindablePasswordProperty;
                    break;
            }

            return dp;
        }

        /// <summary>
        /// This method contains special logic to find every possible control type behind a cell.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="cell"></param>
        /// <returns></returns>
        private Visual GetVisualObjFromTag(string tag, DataGridCell cell)
        {
            // Text-based tags look for the first TextBox under the cell. In the Password cell, the
            // PasswordBox is not a TextBox, so the search finds PswdTxtBox. Any other tag yields
            // null.
            Visual vis = null;
            switch (tag)
            {
                case "Accnt_Name":
                case "ModPasswrd":
                case "OfxAccnt_Nmbr":
                case "OfxURL":
                case "UserID":
                case "Org":
                case "FID":
                    vis = FindVisualChild<TextBox>(cell);
                    break;
                case "IsActive":
                case "OfxFail":
                    vis = FindVisualChild<CheckBox>(cell);
                    break;
                default:
                    break;
            }
            return vis;
        }

        /// <summary>
        /// Returns null when the row has no container or no cells presenter can be found even after
        /// the template is applied.
        /// </summary>
        private DataGridCell GetCell(DataGrid dataGrid, DataGridRow dgr, int column)
        {
            if (dgr != null)
            {
                DataGridCellsPresenter presenter = FindVisualChild<DataGridCellsPresenter>(dgr);

                if (presenter == null)
                {
                    // A row that has not yet been laid out may have no cells presenter. Applying
                    // its template builds the visual tree so that the search can succeed.
                    dgr.ApplyTemplate();
                    presenter = FindVisualChild<DataGridCellsPresenter>(dgr);
                }

                if (presenter != null)
                {
                    DataGridCell cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;

                    if (cell == null)
                    {
                        // Column virtualization can leave the cell unrealized. Scrolling it into
                        // view creates the container before the second lookup.
                        dataGrid.ScrollIntoView(dgr, dataGrid.Columns[column]);
                        cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                    }
                    return cell;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches depth-first, checking each child before descending into it, and returns the
        /// first element of type T. It returns null when the subtree has none.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                    return (T)child;
                else
                {
                    T childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }

            return null;
        }
    }
}
