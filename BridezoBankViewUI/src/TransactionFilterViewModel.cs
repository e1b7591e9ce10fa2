/*
 * Backs the transaction filter screen as one shared instance that builds DataViews of bank and
 * investment accounts, transaction types, tickers and OFX-capable banks, and exposes them with
 * change notification for binding. The SelectedTransactions command reads the checkbox column of
 * each selection view, plus the date, amount and text fields, into a TransactnSetParams. It then
 * queries transactions, removes configured rows and records which columns hold no data. Downloads
 * and OFX file imports run the import on a thread pool task and report through a
 * SynchronousProgress handed to the view by TransactionReadBeginEvent. They then refresh the views
 * for the account type in _dwnldAccountType and raise TransactionReadCompletedEvent.
 */
using System;
using System.Windows.Input;
using System.Data;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using Bridezo.BankView;
using System.Linq;
using Bridezo.BankViewSupplemental;
using System.IO;

namespace Bridezo.BankViewUI
{
    /// <summary>
    /// Only one instance exists, reached through TheObject, because the constructor is private.
    /// </summary>
    public class TransactionFilterViewModel : ViewModelBase
    {

        // class variables  --------------------------------------------------
        List<Tuple<int, DateTime, decimal>> _listBalanceInitData;
        /// <summary>
        /// Account IDs for the current download; DownloadPreProcess fills it and
        /// DownloadTransactions passes it to the import, so both work from the same list.
        /// </summary>
        private List<int> _selectedAccountIDs;
        /// <summary>
        /// Progress sink for the current download or file read, replaced at the start of each one
        /// and handed both to the view and to the import.
        /// </summary>
        private SynchronousProgress<Tuple<double, string>> _progress;
        /// <summary>
        /// Account type of the last download or imported file; UpdateViews uses it to choose
        /// whether the bank or investment views are refreshed.
        /// </summary>
        private AccountType _dwnldAccountType;
        /// <summary>
        /// First day of the year current at construction; it is both the default begin date and the
        /// begin date UseYTD applies.
        /// </summary>
        private DateTime _yearStart;

        // -------------------------------------------------------------------
        // Views
        // -------------------------------------------------------------------

        // Singleton object
        // -------------------------------------------------------------------
        private static TransactionFilterViewModel _theObject;
        /// <summary>
        /// The instance is created on first access, so the first read pays for all the loading done
        /// in the constructor.
        /// </summary>
        public static TransactionFilterViewModel TheObject
        {
            get
            {
                if (_theObject == null)
                {
                    _theObject = new TransactionFilterViewModel();
                }
                return _theObject;
            }
        }
        /// <summary>
        /// Order matters here: the date fields are set before the first query, and each type and
        /// ticker view is loaded before the transaction view that reads its selections. Loading
        /// InvsTickersDataView after the investment query would make GetSelectedTickers fail on a
        /// null view and leave the investment transactions null.
        /// </summary>
        private TransactionFilterViewModel()
        {
            try
            {
                _logger = log4net.LogManager.GetLogger(typeof(TransactionFilterViewModel));
                _logger.Debug("In TransactionFilterViewModel()");
                _yearStart = new DateTime(DateTime.Now.Year, 1, 1);
                _begindate = _yearStart;
                _enddate = DateTime.Now.Date;

                _cachedBeginDate = BeginDate;
                _cachedEndDate = EndDate;

                BankAccntsDataView = LoadAccountsView(true, AccountType.B_AND_CC);
                BankTransTypesDataView = LoadTransTypeView(AccountType.B_AND_CC);
                // The sum goes out into the field, which bypasses the property setter, so the next
                // line assigns it through BankSum to raise the change notification.
                BankTrnsactnDataView = GetSelectedTransactionsDataView(AccountType.B_AND_CC, out _banksum);
                BankSum = _banksum;
                InvsAccntsDataView = LoadAccountsView(true, AccountType.Investment);
                // Only banks whose OfxFail column is 0 and whose isActive column is 1 stay
                // visible.
                OFXBanksDataView = LoadBanksView(); OFXBanksDataView.RowFilter = "OfxFail=0 and isActive=1";
                InvsTransTypesDataView = LoadTransTypeView(AccountType.Investment);
                InvsTickersDataView = LoadTickersView(null);
                InvsTrnsactnDataView = GetSelectedTransactionsDataView(AccountType.Investment, out _invsum);
                InvSum = _invsum;
                // Builds the table that DownloadPreProcess adds rows to, so it must exist before
                // any download starts.
                CreateInitAccntBalView();

                #region ICommands Defintion

                // Parameter "B" refreshes bank transactions; any other string, including "I" from
                // UpdateViews, refreshes investment ones. A non-string parameter throws on the
                // cast.
                _selectedtransactionsCMD = new CommandDelegate(delegate (Object x)
                {
                    if ((string)x == "B")
                    {
                        BankTrnsactnDataView = GetSelectedTransactionsDataView(AccountType.B_AND_CC, out _banksum);
                        BankSum = _banksum;
                    }
                    else
                    {
                        InvsTrnsactnDataView = GetSelectedTransactionsDataView(AccountType.Investment, out _invsum);
                        InvSum = _invsum;
                    }
                }
                );

                // The account, type and ticker select commands take "True" or "False" and set
                // every row's checkbox at once.
                _bankaccntselcolCMD = new CommandDelegate(delegate (Object x)
                {
                    SetSelectColEngine(x, BankAccntsDataView);
                }
                );

                _invsaccntselcolCMD = new CommandDelegate(delegate (Object x)
                {
                    SetSelectColEngine(x, InvsAccntsDataView);
                }
                );

                _banktranstypeCMD = new CommandDelegate(delegate (Object x)
                {
                    SetSelectColEngine(x, BankTransTypesDataView);
                }
                );

                _invstranstypeCMD = new CommandDelegate(delegate (Object x)
                {
                    SetSelectColEngine(x, InvsTransTypesDataView);
                }
                );

                _tickerselectCMD = new CommandDelegate(delegate (Object x)
                {
                    SetSelectColEngine(x, InvsTickersDataView);
                }
                );

                // User prompts for 'download transaction'
                _setinitialdwnlddatesCMD = new CommandDelegate(StartTransDwnldAndEstablishAccntBalance);

                // User agreemnet to proceed
                _downloadtransactionsCMD = new CommandDelegate(x =>
                {
                    // The parameter must be the progress object the view will watch; it is passed
                    // straight to the begin event.
                    TransactionReadBeginEvent((SynchronousProgress<Tuple<double, string>>)x);
                }
                );

                _ofxfileloadCMD = new CommandDelegate(delegate (Object x)
                {
                    OFXFileReadRequestEvent(x);
                }
                );

                // The task is not awaited, so Execute returns at the first await inside
                // DownloadPreProcess while the download carries on.
                _dwnldPreProcessCMD = new CommandDelegate(delegate (Object x)
                {
                    DownloadPreProcess((string)x); // Method returns a task
                }
                );
                #endregion

                // Starts empty, so a download started through RqstInitialDwldDates before any
                // DownloadPreProcess passes an empty account list to the import.
                _selectedAccountIDs = new List<int>();
                _listBalanceInitData = new List<Tuple<int, DateTime, decimal>>();
            }
            catch (Exception e)
            {
                _logger.Fatal("Cannot Instantiate TransactionFilterViewModel");
                _logger.Fatal(e.Message);
                _logger.Fatal(e.StackTrace);
                // Rethrowing leaves _theObject unset, so the next TheObject read tries the
                // construction again.
                throw e;
            }
        }


        // -------------------------------------------------------------------
        // Bank
        // -------------------------------------------------------------------
        
        public bool HasAccounts { get {  return HasBankAccounts || HasInvsAccounts; } }
        /// <summary>
        /// DoesViewHaveItems treats a null view as empty, so these return false rather than throw
        /// before a view exists.
        /// </summary>
        public bool HasBankAccounts { get { return DoesViewHaveItems(BankAccntsDataView); } }
        public bool HasBankTransactions { get { return DoesViewHaveItems(BankTrnsactnDataView); } }

        public decimal _banksum;
        /// <summary>
        /// The setter raises change notification; code that writes _banksum directly, as the out
        /// arguments do, must assign through here afterwards for the display to update.
        /// </summary>
        public decimal BankSum
        {
            get { return _banksum; }
            set
            {
                _banksum = value;
                OnPropertyChanged("BankSum");
            }
        }

        DataView _dvBankTransactions;
        public DataView BankTrnsactnDataView
        {
            get { return _dvBankTransactions; }
            private set
            {
                _dvBankTransactions = value;
                OnPropertyChanged("BankTrnsactnDataView");
                // property notification b/c of effect on other elements
                OnPropertyChanged("HasBankTransactions");
            }
        }

        DataView _dvBankAccounts;
        public DataView BankAccntsDataView
        {
            get { return _dvBankAccounts; }
            set
            {
                _dvBankAccounts = value;
                OnPropertyChanged("BankAccntsDataView");
                OnPropertyChanged("HasBankAccounts");
                // HasAccounts combines both account views, so a change to either must notify it.
                OnPropertyChanged("HasAccounts");
            }
        }

        DataView _dvBankTransTypes;
        public DataView BankTransTypesDataView
        {
            get { return _dvBankTransTypes; }
            private set {
                _dvBankTransTypes = value;
                OnPropertyChanged("BankTransTypesDataView");
            }
        }

        /// <summary>
        /// Replaced by SuppressColumns on each successful bank query. The setter raises no
        /// notification, but the list is assigned before the new transaction view is, so a handler
        /// for that view's change sees the current list.
        /// </summary>
        List<string> _bankHideColumns;
        public List<string> BankHideColumns
        {
            get { return _bankHideColumns; }
            set { _bankHideColumns = value; }
        }

        // -------------------------------------------------------------------
        // Investment 
        // -------------------------------------------------------------------
        public bool HasInvsAccounts { get { return DoesViewHaveItems(InvsAccntsDataView); } }
        public bool HasInvsTransactions { get { return DoesViewHaveItems(InvsTrnsactnDataView); } }

        public decimal _invsum;
        public decimal InvSum
        {
            get { return _invsum; }
            set
            {
                _invsum = value;
                OnPropertyChanged("InvSum");
            }
        }

        DataView _dvInvsTransactions;
        public DataView InvsTrnsactnDataView
        {
            get { return _dvInvsTransactions; }
            private set
            {
                _dvInvsTransactions = value;
                OnPropertyChanged("InvsTrnsactnDataView");
                OnPropertyChanged("HasInvsTransactions");
            }
        }

        DataView _dvInvsAccnts;
        public DataView InvsAccntsDataView
        {
            get { return _dvInvsAccnts; }
            set
            {
                _dvInvsAccnts = value;
                OnPropertyChanged("InvsAccntsDataView");
                OnPropertyChanged("HasInvsAccounts");
                OnPropertyChanged("HasAccounts");
            }
        }

        DataView _dvInvsTransTypes;
        public DataView InvsTransTypesDataView
        {
            get { return _dvInvsTransTypes; }
            private set { 
                _dvInvsTransTypes = value;
                OnPropertyChanged("InvsTransTypesDataView");
            }
        }

        DataView _dvInvsTickers;
        public DataView InvsTickersDataView
        {
            get { return _dvInvsTickers; }
            private set
            {
                _dvInvsTickers = value;
                OnPropertyChanged("InvsTickersDataView");
            }
        }

        /// <summary>
        /// Same as BankHideColumns, filled by investment queries.
        /// </summary>
        List<string> _invsHideColumns;
        public List<string> InvsHideColumns
        {
            get { return _invsHideColumns; }
            set { _invsHideColumns = value; }
        }

        DataView _dvOFXBanks;
        public DataView OFXBanksDataView
        {
            get { return _dvOFXBanks; }
            set
            {
                _dvOFXBanks = value;
                OnPropertyChanged("OFXBanksDataView");
            }
        }

        /// <summary>
        /// Holds one row for each account that DownloadPreProcess finds with no transactions; it is
        /// cleared after each download.
        /// </summary>
        DataTable _dtblLastTransactionDates;
        DataView _dvLastTransDates;
        public DataView LastTransDatesDataView
        {
            get { return _dvLastTransDates; }
            private set
            {
                _dvLastTransDates = value;
                OnPropertyChanged("LastTransDatesDataView");
            }
        }

        bool _restricttransdates;
        /// <summary>
        /// When false, the query carries no date range, and BeginDate and EndDate are ignored.
        /// </summary>
        public bool RestrictTransDates
        {
            get { return _restricttransdates; }
            set
            {
                _restricttransdates = value;
                OnPropertyChanged("RestrictTransDates");
            }
        }

        DateTime _cachedBeginDate;
        DateTime _cachedEndDate;
        bool _useYTD;
        /// <summary>
        /// Turning this on stores the current dates and applies year start through today; turning
        /// it off restores the stored pair. For example, with a March range set, enabling shows
        /// January 1 to today and disabling brings the March range back.
        /// </summary>
        public bool UseYTD
        {
            get { return _useYTD; }
            set
            {
                _useYTD = value;
                if (_useYTD)
                {
                    _cachedBeginDate = BeginDate;
                    _cachedEndDate = EndDate;
                    BeginDate = _yearStart;
                    EndDate = DateTime.Now.Date;
                }
                else
                {
                    BeginDate = _cachedBeginDate;
                    EndDate = _cachedEndDate;
                }
                OnPropertyChanged("UseYTD");
            }
        }

        DateTime _begindate;
        public DateTime BeginDate
        {
            get { return _begindate; }
            set
            {
                _begindate = value;
                OnPropertyChanged("BeginDate");
            }

        }

        DateTime _enddate;
        public DateTime EndDate
        {
            get { return _enddate; }
            set
            {
                _enddate = value;
                OnPropertyChanged("EndDate");
            }
        }

        string _matchtokens;
        /// <summary>
        /// Passed unchanged into the query's MatchTokens; null or empty text is not checked here.
        /// </summary>
        public string MatchTokens
        {
            get { return _matchtokens; }
            set
            {
                _matchtokens = value;
                OnPropertyChanged("MatchTokens");
            }
        }

        string _minAmount;
        /// <summary>
        /// Kept as text so that invalid input can be reported; it is parsed only when a query runs.
        /// </summary>
        public string MinAmount
        {
            get { return _minAmount; }
            set
            {
                _minAmount = value;
                OnPropertyChanged("MinAmount");
            }
        }

        string _maxAmount;
        public string MaxAmount
        {
            get { return _maxAmount; }
            set
            {
                _maxAmount = value;
                OnPropertyChanged("MaxAmount");
            }
        }

        #region Commands
        ICommand _bankaccntselcolCMD;
        public ICommand BankAccntsSelctCMD
        {
            get { return _bankaccntselcolCMD; }
        }

        ICommand _invsaccntselcolCMD;
        public ICommand InvAccntsSelctCMD
        {
            get { return _invsaccntselcolCMD; }
        }

        ICommand _banktranstypeCMD;
        public ICommand BankTransTypeSelectCMD
        {
            get { return _banktranstypeCMD; }
        }

        ICommand _invstranstypeCMD;
        public ICommand InvsTransTypeSelectCMD
        {
            get { return _invstranstypeCMD; }
        }

        ICommand _tickerselectCMD;
        public ICommand TickerSelecttCMD
        {
            get { return _tickerselectCMD; }
        }

        ICommand _selectedtransactionsCMD;
        public ICommand SelectedTransactions
        {
            get { return _selectedtransactionsCMD; }
        }

        ICommand _setinitialdwnlddatesCMD;
        public ICommand RqstInitialDwldDates
        {
            get { return _setinitialdwnlddatesCMD; }
        }

        ICommand _downloadtransactionsCMD;
        public ICommand RqstTrasactionDwnld
        {
            get { return _downloadtransactionsCMD; }
        }

        ICommand _ofxfileloadCMD;
        public ICommand OFXFileLoad
        {
            get { return _ofxfileloadCMD; }
        }

        ICommand _dwnldPreProcessCMD;
        public ICommand RqstDwnldPreProcess
        {
            get { return _dwnldPreProcessCMD; }
        }

        #endregion Commands

        #region Events

        public event Action<Object> InitDownloadRqstEvent;

        /// <summary>
        /// Raised with the new progress object before any import starts. Both the download and file
        /// paths call it without a null check, so the view must subscribe first.
        /// </summary>
        public event Action<SynchronousProgress<Tuple<double, string>>>  TransactionReadBeginEvent;

        /// <summary>
        /// Raised after every download and file read, including a failed file read.
        /// </summary>
        public event Action TransactionReadCompletedEvent;

        public event Action<Object> OFXFileReadRequestEvent;

        #endregion Events

        #region Download and Convert MS to XML File

        /// <summary>
        /// Records the account type so that UpdateViews later refreshes the right tab, then gathers
        /// the checked accounts from that tab's account view.
        /// </summary>
        public async Task DownloadPreProcess(string param)
        {
            AccountType type = (param == "B") ? AccountType.B_AND_CC : AccountType.Investment;

            _dwnldAccountType = type;

            DataView accounts = (type == AccountType.Investment) ? InvsAccntsDataView : BankAccntsDataView;

            _selectedAccountIDs = GetSelectedAccountIDs(accounts);

            // Now, for each, determine it's most recent transaction date
            // The decision is express in a view that will show both
            // latest transaction date for each account and an editable
            // balance at that date

            foreach (int accntId in _selectedAccountIDs)
            {
                AccountParams ap = _bvm.GetAccountParams(accntId);
                BankParams bnk = _bvm.GetBankParams(ap.BankId);

                // Inactive accounts and banks flagged with ofxfail "1" get no row; the skip does
                // not remove them from _selectedAccountIDs, which is still passed whole to the
                // import.
                if (!ap.IsActive || bnk.ofxfail == "1") { continue; }
                // Are there already transactions?
                object[][] retVals = _dbm.GetLatestTransactionBalanceAndDate(ap);
                // An empty result means no stored transactions, so the account gets a row with
                // both dates set to now. Only four values are given, so Balance stays null, which
                // its column allows.
                if (retVals.Length == 0) // No
                {
                    object[] item = new object[] { ap.AccntName, ap,  
                        DateTime.Now, DateTime.Now };
                    _dtblLastTransactionDates.Rows.Add(item);
                }
            }
            // See https://stackoverflow.com/questions/14547915/how-to-await-async-explicitly
            await StartTransactionDownload();
        }

        /// <summary>
        /// A fresh progress object on each run keeps that run's reports apart from the previous
        /// one.
        /// </summary>
        async Task StartTransactionDownload()
        {
            // Load up structure to use and send to Progress
            _progress = new SynchronousProgress<Tuple<double, string>>();

            // Start the progress bar behavior in View
            TransactionReadBeginEvent.Invoke(_progress);

            await DownloadTransactions();
        }


        async Task DownloadTransactions()

        {
            // The import runs on a thread pool thread so the UI stays responsive. The code after
            // the await runs back on the captured context, where UpdateViews can touch bound
            // views. Views refresh only when the returned count is above zero. A failure is
            // reported as ReadOFXFilePreProcess does, and the completed event still fires.
            try
            {
                if (await Task.Run<int>(() => { return _bvm.ImportTransactions(_selectedAccountIDs, _progress); }) > 0)
                {
                    UpdateViews();
                }
            }
            catch (Exception Ex)
            {
                ((IProgress<Tuple<double, string>>)_progress).Report(new Tuple<double, string>(100.0, "Error downloading transactions"));
                _logger.Error(Ex.Message);
            }
            TransactionReadCompletedEvent.Invoke();
            // Clearing the table makes the next DownloadPreProcess start from no rows.
            _dtblLastTransactionDates.Clear();
        }

        /// <summary>
        /// Converts the OFX SGML file to XML, imports it off the UI thread, then refreshes the
        /// views of whichever account type the file belonged to.
        /// </summary>
        public async Task<bool> ReadOFXFilePreProcess(string filename)
        {
            string transactionsXMLFile = "";
            bool accountfound = false;

            try
            {
                _progress = new SynchronousProgress<Tuple<double, string>>();
                TransactionReadBeginEvent(_progress);

                transactionsXMLFile = OfxConvert.ConvertOfxSgmlToXml_File(filename);

                Tuple<int, AccountParams> impRet = await Task.Run(()=> { return _bvm.ProcessOfxFile(transactionsXMLFile, _progress); });
                accountfound = impRet.Item2 != null;

                if (impRet.Item1 > 0)
                {
                    // The type comes from the file's matched account, so a bank file refreshes the
                    // bank views even if the investment tab was used last. An unknown bank or
                    // account has no account, and its message stays on the progress window.
                    _dwnldAccountType = impRet.Item2.AccntType;
                    UpdateViews();
                }

                TransactionReadCompletedEvent();
            }
            catch (Exception Ex)
            {
                // Reporting 100 with the message lets the progress display finish and show the
                // error before the completed event fires.
                string msg = "Error processing OFX file";
                ((IProgress<Tuple<double, string>>)_progress).Report(new Tuple<double, string>(100.0, msg));
                TransactionReadCompletedEvent();
                _logger.Error(Ex.Message);
            }

            return accountfound;
        }

        /// <summary>
        /// The transaction refresh runs before the type and ticker lists reload, so it filters by
        /// the selections already shown; the reloaded lists apply from the next query.
        /// </summary>
        public void UpdateViews()
        {
            // Reload display and displayed transactions
            string accntType = (_dwnldAccountType == AccountType.Investment) ? "I" : "B";
            _selectedtransactionsCMD.Execute(accntType);
            if (_dwnldAccountType == AccountType.Investment)
            {
                InvsTransTypesDataView = LoadTransTypeView(AccountType.Investment);
                InvsTickersDataView = LoadTickersView(null);
            }else
            {
                BankTransTypesDataView = LoadTransTypeView(AccountType.B_AND_CC);
            }
        }

        #endregion Download and Convert MS to XML File


        #region Utilities

        bool DoesViewHaveItems(DataView dv)
        {
            // Count reflects the view's row filter, not the whole table.
            return ((dv != null) && (dv.Count > 0));
        }

        /// <summary>
        /// The selection checkbox is always the table's last column. bool.Parse accepts "True" or
        /// "False" in any case and throws on anything else. Rows are set through the table, so rows
        /// hidden by a row filter change too.
        /// </summary>
        void SetSelectColEngine(Object o, DataView dv)
        {
            bool selOrUnsel = bool.Parse((string)o);
            int selcolIdx = dv.Table.Columns.Count - 1;
            foreach (DataRow dr in dv.Table.Rows) { dr[selcolIdx] = selOrUnsel; }
        }

        /// <summary>
        /// Reads the last column as the checkbox and the AccountID column as the account ID, across
        /// all table rows regardless of any row filter. A DBNull in the checkbox column would fail the cast.
        /// </summary>
        List<int> GetSelectedAccountIDs(DataView dv)
        {
            DataTable dt = dv.Table;
            int selcolidx = dt.Columns.Count - 1;

            List<int> lacctids = new List<int>();
            foreach (DataRow dr in dt.Rows)
            {
                if ((bool)dr[selcolidx]) { lacctids.Add(System.Convert.ToInt32(dr[(int)AccountCols.ACCOUNT_ID])); }
            }
            return lacctids;
        }

        /// <summary>
        /// Column 0 holds the type name; like the other selectors, this reads the checkbox from the
        /// last column.
        /// </summary>
        List<string> GetSelectedTransTypes(DataView dvTransType)
        {
            DataTable dt = dvTransType.Table;
            int selcolidx = dt.Columns.Count - 1;

            List<string> sltrstyp = new List<string>();
            foreach (DataRow dr in dt.Rows)
            {
                if ((bool)dr[selcolidx]) { sltrstyp.Add((string)dr[0]); }
            }
            return sltrstyp;
        }
        
        /// <summary>
        /// Same layout as the type list: the ticker is in column 0 and the checkbox is last.
        /// </summary>
        List<string> GetSelectedTickers(DataView dv)
        {
            DataTable dt = dv.Table;
            int selcolidx = dt.Columns.Count - 1;

            List<string> sltickers = new List<string>();
            foreach (DataRow dr in dt.Rows)
            {
                if ((bool)dr[selcolidx]) { sltickers.Add((string)dr[0]); }
            }
            return sltickers;
        }


        /// <summary>
        /// sum starts at the current total, and every early return hands back the current view, so
        /// an input error leaves both the display and the total unchanged. An exception returns
        /// null, which clears the view and makes HasBankTransactions or HasInvsTransactions false.
        /// </summary>
        DataView GetSelectedTransactionsDataView(AccountType accnt_type, out decimal sum)
        {
            // if error
            sum = (accnt_type == AccountType.Investment) ? InvSum : BankSum;
            try
            {
                TransactnSetParams tnsp = new TransactnSetParams();
                tnsp.AccountType = accnt_type;
                // Start by getting the values for the underlying tablel
                // First, which table
                DataView rtndv = null;
                // Set underlying default data view
                DataView dvAccntsLstDV = null;
                DataView dvTransTypLstDV = null;
                if (accnt_type == AccountType.Investment)
                {
                    rtndv = InvsTrnsactnDataView;
                    dvAccntsLstDV = InvsAccntsDataView;
                    dvTransTypLstDV = InvsTransTypesDataView;
                    List<string> lTicker = null;
                    lTicker = GetSelectedTickers(InvsTickersDataView);
                    tnsp.listTickers = lTicker;
                }
                else
                {
                    rtndv = BankTrnsactnDataView;
                    dvAccntsLstDV = BankAccntsDataView;
                    dvTransTypLstDV = BankTransTypesDataView;
                }

                // Get selected accountIDs
                tnsp.listAccountID = GetSelectedAccountIDs(dvAccntsLstDV);

                // Get selected transaction types
                tnsp.listTransTyps = GetSelectedTransTypes(dvTransTypLstDV);

                // Sort out date oddity
                tnsp.StartDT = null;
                tnsp.EndDT = null;
                // A reversed range is rejected only when dates are in use; otherwise both stay
                // null.
                if (RestrictTransDates)
                {
                    if (BeginDate > EndDate)
                    {
                        FireDisplayMessage("Begining Date Must Not Be After End Date", "Date Entry Error");
                        return rtndv;
                    }
                    tnsp.StartDT = BeginDate;
                    tnsp.EndDT = EndDate;
                }
                
                decimal maxamount = decimal.MaxValue;
                decimal minamount = decimal.MinValue;
                // A blank bound stays at its decimal limit. For example, MinAmount "10" with
                // MaxAmount empty gives hasmax true, maxamount decimal.MaxValue and minamount 10.
                // Text such as "abc" in either field makes TryParse fail and ends with the entry
                // error.
                if (!String.IsNullOrEmpty(MaxAmount) || !String.IsNullOrEmpty(MinAmount))
                {
                    bool  hasmax = String.IsNullOrEmpty(MaxAmount) || decimal.TryParse(MaxAmount, out maxamount);
                    bool hasmin = String.IsNullOrEmpty(MinAmount) || decimal.TryParse(MinAmount, out minamount);
                    if (!hasmax || !hasmin)
                    {
                        FireDisplayMessage("Values must be numbers", "Entry Error");
                        return rtndv;
                    }
                    // Equal bounds are allowed; only a minimum above the maximum is rejected.
                    if (minamount > maxamount)
                    {
                        FireDisplayMessage("Max Amount must be > than Min Amount", "Amount Bracketing Error");
                        return rtndv;
                    }
                    tnsp.MaxAmount = maxamount;
                    tnsp.MinAmount = minamount;
                }
                else
                {
                    tnsp.MaxAmount = null;
                    tnsp.MinAmount = null;
                }

                tnsp.MatchTokens = MatchTokens;

                decimal totalTransactions;

                // totalTransactions is the query's own total, taken before SuppressRows removes
                // any rows.
                DataTable dt = _dbm.GetFinancialTrsactnsMltplAccnts(tnsp, out totalTransactions);
                // Suppression runs first, so a result it empties reaches the no-transactions
                // message below and keeps the old view.
                if(dt.Rows.Count>0)
                {
                    SuppressRows(dt, tnsp, TransSuprsAttribs.no_display);
                }

                if (dt.Rows.Count > 0)
                {
                    // Hidden columns are worked out from the rows left after suppression.
                    SuppressColumns(dt, accnt_type);
                    rtndv = new DataView(dt); sum = totalTransactions;
                }
                else { FireDisplayMessage("There are no transactions within the restrictions", "No Transactions"); }
                return rtndv;
            }
            catch (Exception Ex)
            {
                _logger.Error(Ex.Message, Ex);
                return null;
            }
        }

        /// <summary>
        /// TrnsID, AccountID and sDate are always listed. A string column is listed when no row holds a value
        /// other than "-", because null values fail NOT LIKE as well. A double or decimal column is
        /// listed when no row is non-zero; for example, a Fee column of all 0 values ends up
        /// hidden. Other column types are never listed.
        /// </summary>
        void SuppressColumns(DataTable dt, AccountType accnt_type)
        {
            List<string> hidecols = new List<string>();

            // Behavior not pertinent to Date or ID columns
            hidecols.Add("TrnsID"); 
            hidecols.Add("AccountID");
            hidecols.Add("sDate");

            foreach (DataColumn dCol in dt.Columns)
            {
                Type colType = dCol.DataType;

                if (colType == typeof(string))
                {
                    // The brackets let column names containing spaces be used in the filter
                    // expression.
                    string sFilter = "[" +  dCol.ColumnName +  "] NOT LIKE '-'";
                    if (dt.Select(sFilter).Length == 0) {   hidecols.Add(dCol.ColumnName); }
                }
                if ((colType == typeof(double)) || (colType == typeof(decimal)))
                {
                    string sFilter = "[" + dCol.ColumnName + "] <> 0";
                    if (dt.Select(sFilter).Length == 0) { hidecols.Add(dCol.ColumnName); }
                }
            }
            if (accnt_type == AccountType.Investment) { InvsHideColumns = hidecols; }
            else { BankHideColumns = hidecols; }
        }

        /// <summary>
        /// Each entry is a column name and a text, and rows whose column contains that text are
        /// removed. For example, {"Memo", "FEE"} builds Memo Like '%FEE%'. A match removes the row
        /// whatever its account, not only rows of the account the entry came from.
        /// </summary>
        void SuppressRows(DataTable dt, TransactnSetParams tp, TransSuprsAttribs tsa)
        {
            TransactionSuppressSec tss = Config.TransactionSuppress;

            foreach(Int32 accountid in tp.listAccountID)
            {
                List<string[]> ldescrs = tss.GetTransactionSupressVals(accountid, tsa);
                if (ldescrs == null) { continue; }
                foreach (string[] ss in ldescrs)
                {
                    // Single quotes in the text are doubled so the filter string parses; a null
                    // text becomes '%%', which matches every non-null value.
                    string sFilter = ss[0] + " Like " + "'%" + (ss[1] ?? String.Empty).Replace("'", "''") + "%'";
                    // Select returns an array, so removing rows inside this loop does not disturb
                    // the enumeration.
                    foreach (DataRow dr in dt.Select(sFilter)) { dt.Rows.Remove(dr); }
                }
            }
        }

        /// <summary>
        /// The view wraps the table once, so rows that DownloadPreProcess adds later, and the Clear
        /// after a download, show through without a new view.
        /// </summary>
        void CreateInitAccntBalView()
        {
            _dtblLastTransactionDates = new DataTable();
            DataColumn dcAccntName = new DataColumn("AccountName", typeof(string));
            DataColumn dcAccntIDData = new DataColumn("AccountParam_Object", typeof(AccountParams));
            DataColumn dcFirstTransDate = new DataColumn("FirstTransDate", typeof(DateTime));
            DataColumn dcLastTransDate = new DataColumn("LastTransDate", typeof(DateTime));
            DataColumn dcBalance = new DataColumn("Balance", typeof(decimal));

            dcAccntName.AllowDBNull = false;
            dcAccntIDData.AllowDBNull = false;

            dcFirstTransDate.AllowDBNull = false;
            dcLastTransDate.AllowDBNull = false;
            dcBalance.AllowDBNull = true;

            _dtblLastTransactionDates.Columns.Add(dcAccntName);
            _dtblLastTransactionDates.Columns.Add(dcAccntIDData);
            _dtblLastTransactionDates.Columns.Add(dcFirstTransDate);
            _dtblLastTransactionDates.Columns.Add(dcLastTransDate);
            _dtblLastTransactionDates.Columns.Add(dcBalance);

            LastTransDatesDataView = new DataView(_dtblLastTransactionDates);
        }

        /// <summary>
        /// Skips DownloadPreProcess, so it imports with whatever _selectedAccountIDs was last set
        /// and leaves _dwnldAccountType as it was; the command parameter is ignored.
        /// </summary>
        private async void StartTransDwnldAndEstablishAccntBalance(object dummy = null)
        {
            await StartTransactionDownload();
        }

        #endregion Utilities
    }

}
