/*
 * Holds the state of the bank-and-account entry form and registers new accounts. Choosing a row in
 * BanksDataView sets BankRowView, which copies that bank's columns into the bank properties.
 * AddAccountCMD then validates those properties together with the account fields. When the
 * placeholder "User Supplied Bank" row is chosen, it adds the bank through _bvm first and then
 * adds the account. Afterwards it reloads the account views here and in
 * TransactionFilterViewModel. The Begin, End and AccountAdded events let the view show and dismiss
 * a progress window. SaveAccountChanges sends grid edits of existing accounts back through _bvm.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Bridezo.BankView;
using Bridezo.BankViewSupplemental;

namespace Bridezo.BankViewUI
{
    public class AccountsViewModel : ViewModelBase
    {
        /// <summary>
        /// Text of the placeholder row appended to the bank list. Choosing it means the user types
        /// the bank details, and that bank is added before the account.
        /// </summary>
        public static readonly string USERSUPPLIEDBANK = "User Supplied Bank";
        /// <summary>
        /// Created by the first read of TheObject.
        /// </summary>
        private static AccountsViewModel _theObject = null;
        
        //Property variables
        private DataView _dvBanks;
        private DataView _dvAccounts;
        private DataView _dvActiveAccounts;

        /// <summary>
        /// The bank list row last chosen. Its columns are read by position in the BankRowView
        /// setter.
        /// </summary>
        private DataRowView _bankrowview;
        private String _bankname;
        private String _ofxurl;
        private String _org;
        private String _fid;
        /// <summary>
        /// -1 when the placeholder is chosen. Otherwise it comes from the BankID column of the
        /// chosen row, or from the BankId that AddBank returns.
        /// </summary>
        public int _bankId;             //made this public for testing

        private ObservableCollection<string> _atcollection;

        private String _accountname;
        private String _accountnumber;
        private String _ofxaccntid;
        private String _logon;
        private String _password;
        private String _accounttype_name;
        private String _routingnumber;

        private ICommand _addaccountcmd;

        /// <summary>
        /// Invoked without a null check in AddAccount, so a handler must be attached before the
        /// command runs. The progress object it receives is the one _bvm.AddAccount reports to.
        /// </summary>
        public event Action<SynchronousProgress<Tuple<double, string>>> BeginAccountEntryEvent;
        public event Action EndAccountEntryEvent;
        public event Action AccountAddedEvent;

        private AccountsViewModel()
        {
            try
            {
                // The logger is assigned first so that the catch block can log any failure in the
                // loads that follow.
                _logger = log4net.LogManager.GetLogger(typeof(AccountsViewModel));
                _logger.Debug("In AccountsViewModel()");
                _addaccountcmd = new CommandDelegate(x => AddAccount(x));
                AccountsDataView = LoadAccountsView(false, AccountType.ALL);
                FillBanksDataView();
                // Loaded by its own call. Its setter then filters it to active accounts.
                ActiveAccountsDataView = LoadAccountsView(false, AccountType.ALL);
            }
            catch(Exception e)
            {
                _logger.Fatal("Cannot Instantiate AccountsViewModel");
                _logger.Fatal(e.Message);
                _logger.Fatal(e.StackTrace);
                // The exception still propagates, so TheObject never stores an instance and the
                // next read tries construction again.
                throw e;
            }
        }

        public static AccountsViewModel TheObject
        {
            get
            {
                if (_theObject == null)
                {
                    _theObject = new AccountsViewModel();
                }
                return _theObject;
            }
        }

        public DataView BanksDataView
        {
            get { return _dvBanks; }
        }

        public DataView AccountsDataView
        {
            get { return _dvAccounts; }
            set { _dvAccounts = value; OnPropertyChanged("AccountsDataView"); }
        }

        public DataView ActiveAccountsDataView
        {
            get { return _dvActiveAccounts; }
            set { _dvActiveAccounts = value;
                // Every view assigned here is filtered to rows whose isActive equals 1. A null
                // value fails at this line.
                _dvActiveAccounts.RowFilter = "isActive=1";
                OnPropertyChanged("ActiveAccountsDataView"); }
        }

        public DataRowView BankRowView
        {
            get { return _bankrowview; }
            set
            {
                _bankrowview = value;
                // The Name column holds the bank name. The placeholder row has only this column set,
                // which is why it takes the else branch; so does a cleared selection (null).
                string nameval = _bankrowview == null ? USERSUPPLIEDBANK : (string)_bankrowview[(int)BankCols.NAME];
                if (nameval != USERSUPPLIEDBANK)
                {
                    this.BankName = nameval;
                    object tmp = _bankrowview[(int)BankCols.OFXURL];
                    // Only the URL column is checked for DBNull. The Org and FID columns are cast
                    // directly, so a real bank row must hold strings there.
                    this.OfxUrl = tmp.GetType() == typeof(System.DBNull) ? null : (string)tmp;
                    this.Org = (string)_bankrowview[(int)BankCols.ORG];
                    this.Fid = (string)_bankrowview[(int)BankCols.FID];
                    _bankId = Convert.ToInt32(_bankrowview[(int)BankCols.BANK_ID]);
                }
                else
                {
                    this.BankName = null;
                    this.OfxUrl = null;
                    this.Org = null;
                    this.Fid = null;
                    // -1 marks that no stored bank is chosen. AddAccount replaces it once the
                    // typed bank has been added.
                    _bankId = -1;
                }
                OnPropertyChanged("BankRowView");
            }
        }  

        public string BankName
        {
            get {  return _bankname; }
            set { _bankname = value; OnPropertyChanged("BankName"); }
        }

        public string OfxUrl
        {
            get { return _ofxurl; }
            set { _ofxurl = value; OnPropertyChanged("OfxUrl"); }
        }

        public string Org
        {
            get { return _org; }
            set { _org = value; OnPropertyChanged("Org"); }
        }
      
        public string Fid
        {
            get { return _fid; }
            set { _fid = value; OnPropertyChanged("Fid"); }
        }

        public ObservableCollection<string> AccountTypes
        {
            get
            {
                // Built once, on first read: the AccountType names whose integer values run from
                // Banking to Investment inclusive.
                if(_atcollection == null)
                {
                    _atcollection = new ObservableCollection<string>();
                    for (int i = (int)AccountType.Banking; i <= (int)AccountType.Investment; i++)
                    {
                        _atcollection.Add(Enum.GetName(typeof(AccountType), i));
                    }
                }
                return _atcollection;
            }
        }

        public string AccountName
        {
            get{ return _accountname; }
            set { _accountname = value; OnPropertyChanged("AccountName"); }
        }

        public string AccountNumber
        {
            get { return _accountnumber; }
            set { _accountnumber = value; OnPropertyChanged("AccountNumber"); }
        }

        public string OfxAccntID
        {
            get { return _ofxaccntid; }
            set { _ofxaccntid = value; OnPropertyChanged("OfxAccntID"); }
        }

        public string Logon
        {
            get { return _logon; }
            set { _logon = value; OnPropertyChanged("Logon"); }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; OnPropertyChanged("Password"); }
        }

        public string AccountTypeName
        {
            get { return _accounttype_name; }
            set { _accounttype_name = value; OnPropertyChanged("AccountTypeName"); }
        }

        public string RoutingNumber
        {
            get { return _routingnumber; }
            set { _routingnumber = value; OnPropertyChanged("RoutingNumber"); }
        }

        public ICommand AddAccountCMD
        {
            get { return _addaccountcmd; }
        }

        /// <summary>
        /// Pushes rows edited in the accounts grid back to storage, one row at a time.
        /// </summary>
        public void SaveAccountChanges()
        {
            _logger.Debug("In SaveAccountChanges");
            int totRows = 0;
            foreach (DataRowView drv in AccountsDataView)
            {
                // Only rows the user changed are sent. Unchanged and added rows are skipped.
                if (drv.Row.RowState == DataRowState.Modified)
                {
                    // SelectColIndex comes from the base class. The selection column is reset to
                    // false before the row is sent.
                    drv[SelectColIndex] = false;
                    AccountParams accntparams = new AccountParams();
                    BankParams bankparams = new BankParams();

                    // Columns are read by position: the Accounts columns first, then 9 to 12 the
                    // bank's OFX fields.
                    accntparams.AccountId = (int)Convert.ToInt64(drv[(int)AccountCols.ACCOUNT_ID]);
                    bankparams.BankId = (int)Convert.ToInt64(drv[(int)AccountCols.BANK_ID]);
                    accntparams.Pswrd = drv[(int)AccountCols.PSSWRD] as string;
                    accntparams.UserId = drv[(int)AccountCols.USERID] as string;
                    accntparams.IsActive = Convert.ToBoolean(drv[(int)AccountCols.IS_ACTIVE]);
                    accntparams.OfxAccntId = drv[(int)AccountCols.OFX_ACCNTID] as string;
                    bankparams.ofxfail = drv[9] as string;
                    bankparams.ofxurl = drv[10] as string;
                    bankparams.org = drv[11] as string;
                    bankparams.fid = drv[12] as string;
                    int chg = _bvm.ModifyAccountAndBankEntry(accntparams, bankparams);
                    totRows += chg > 0 ? 1 : 0;
                }
            }
            // Reloading replaces the view, so the row states start again as unchanged for the next
            // save.
            AccountsDataView = LoadAccountsView(false, AccountType.ALL);
        }

        /// <summary>
        /// Handler for AddAccountCMD. Validation failures throw UserInputException before the
        /// progress window opens. That exception is caught and shown, and EndAccountEntryEvent
        /// still fires. Exceptions of other types are logged and shown the same way.
        /// </summary>
        private void AddAccount(object x)
        {
            SynchronousProgress<Tuple<double, string>> progress = new SynchronousProgress<Tuple<double, string>>();

            try
            {
                if (BankRowView == null)
                {
                    throw new UserInputException(@"Bank Not Specified");
                }

                // True for any real bank row. False only for the placeholder row.
                bool bankInSystem = (BankRowView[(int)BankCols.NAME] as string) != USERSUPPLIEDBANK;
                VerifyBankAndAccountUserEntries(bankInSystem);

                BeginAccountEntryEvent(progress);
 
                string msgs = null;

                // User-supplied bank: the bank is built from the typed fields, and the account
                // step below runs only if AddBank reports success.
                if (!bankInSystem)
                {
                    BankParams bp = new BankParams();
                    bp.fi_name = BankName;
                    bp.ofxurl = OfxUrl;
                    bp.fid = Fid;
                    bp.org = Org;
                    bp.routing_nmbr = RoutingNumber;

                    bankInSystem = _bvm.AddBank(bp);
                    if (!bankInSystem)
                    {
                        FireDisplayMessage(msgs, "Add Bank Failed");
                    }
                    else
                    {
                        // The new bank's id is read back from bp after AddBank returns, and is
                        // then used by GetBankParams and by the account.
                        _bankId = bp.BankId;
                        // The new bank is offered in the bank list from now on.
                        _dvBanks = null;
                        FillBanksDataView();
                    }
                    msgs += "\n\n";
                }

                // Runs both for an existing bank and for a bank just added.
                if (bankInSystem)
                {
                    BankParams bp = _bvm.GetBankParams(_bankId);
                    // This also runs for existing banks: a routing number typed in the form
                    // replaces the stored one, and an empty field keeps it.
                    if (!string.IsNullOrEmpty(RoutingNumber))
                    {
                        bp.routing_nmbr = RoutingNumber; //User supplied bank case
                    }
                    _dbm.UpdateBankTable(bp);

                    AccountParams ap = new AccountParams();
                    ap.AccntName = AccountName;
                    ap.BankId = _bankId;
                    ap.AccntNmbr = OfxAccntID;  //make acct number same as OFX Account Id
                    ap.UserId = Logon;
                    ap.Pswrd = Password;
                    ap.OfxAccntId = OfxAccntID;
                    ap.AccntTypeName = AccountTypeName;

                    // The progress object lets _bvm report to the window opened by
                    // BeginAccountEntryEvent.
                    bool result = _bvm.AddAccount(ap, progress);
                    if (result)
                    {
                        AccountsDataView = LoadAccountsView(false, AccountType.ALL);  //refresh view
                        // The transaction filter's banking and investment account lists are
                        // refreshed as well, so the new account appears there.
                        TransactionFilterViewModel.TheObject.BankAccntsDataView = LoadAccountsView(true, AccountType.B_AND_CC);
                        TransactionFilterViewModel.TheObject.InvsAccntsDataView = LoadAccountsView(true, AccountType.Investment);

                        // Clearing the form fields before AccountAddedEvent means handlers see an
                        // empty form. BankRowView and _bankId keep their values.
                        ClearAccountAndBankProperties();
                        AccountAddedEvent();
                    }
                }
                AccountsDataView = LoadAccountsView(false, AccountType.ALL);            //refresh view, to show changes to the user supplied bank
            }
            catch (UserInputException e)
            {
                _logger.Error(e.Message);
                FireDisplayMessage(e.Message, "Add Account Message Error");
            }
            catch (Exception e)
            {
                _logger.Error(e.Message + Environment.NewLine + e.StackTrace);
                FireDisplayMessage(e.Message, "Add Account Message Error");
            }

            //Dismiss Progress Window whether success or failure.
            _logger.Debug(@"In AddAccount(): Firing EndAccountEntryEvent()");
            EndAccountEntryEvent();
        }


        /// <summary>
        /// Collects a message for every missing or bad field, then throws them all as one
        /// UserInputException. Appending null to a string leaves it unchanged, and appending text
        /// to null yields that text.
        /// </summary>
        private void VerifyBankAndAccountUserEntries(bool bankInSystem)
        {
            //verify that user has supplied all the data for account and bank
            string msgs = string.IsNullOrEmpty(BankName) ? "Bank is not specified\n" : null;
            if (!bankInSystem)
            {
                // Fid and Org are required only for a typed bank. A chosen bank gets them from
                // BankRowView.
                msgs += string.IsNullOrEmpty(Fid) ? "Bank FI  is not specified\n" : null;
                msgs += string.IsNullOrEmpty(Org) ? "Bank ORG  is not specified\n" : null;
            }
    
            msgs += string.IsNullOrEmpty(AccountName) ? "Account Name is not specified\n" : null;
            msgs += string.IsNullOrEmpty(OfxAccntID) ? "OFX Account ID is not specified\n" : null;
            msgs += string.IsNullOrEmpty(AccountTypeName) ? "Account Type is not specified\n" : null;

            //If banking account type then require that routing number be present. It is required to access OFX banking services.
            if(AccountTypeName == Enum.GetName(typeof(AccountType), AccountType.Banking))
            {
                // Only checked when the type is Banking. Other types accept any routing number,
                // including an empty one.
                if(string.IsNullOrEmpty(RoutingNumber))
                {
                    msgs += @"Routing Number not specified";
                }
                else
                {
                    int n;
                    if (!int.TryParse(RoutingNumber, out n))
                    {
                        msgs += @"Routing Number must be a number";
                    }
                    else
                    {
                        // Every 9-digit string fits in an int, so "123456789" passes. "12345678"
                        // parses but has length 8, so it fails here.
                        if (RoutingNumber.Length != 9)
                        {
                            msgs += @"Routing Number must be a 9-digit number";
                        }
                    }
                } 
            }

            if (!string.IsNullOrEmpty(msgs))
            {
                throw new UserInputException(msgs);
            }
        }

        private void FillBanksDataView()
        {
            // Rebuilt only when there is no view yet or it holds fewer than 2 rows, that is, at
            // most the placeholder row.
            if (_dvBanks == null || _dvBanks.Count < 2)
            {
                DataTable dtBanks = (DataTable)_dbm.GetAllBankProfiles(false);
                DataRow dr = dtBanks.NewRow();
                dr[(int)BankCols.NAME] = USERSUPPLIEDBANK;
                // The placeholder row has only the Name column set. Sorting by Name places it among the
                // real banks.
                dtBanks.Rows.Add(dr);
                _dvBanks = new DataView(dtBanks);
                _dvBanks.Sort = "Name";
                OnPropertyChanged("BanksDataView");
            }
        }

        /// <summary>
        /// Each setter raises PropertyChanged, so every bound entry field empties.
        /// </summary>
        private void ClearAccountAndBankProperties()
        {
            this.BankName = null;
            this.OfxUrl = null;
            this.Org = null;
            this.Fid = null;
            this.AccountName = null;
            this.AccountNumber = null;
            this.OfxAccntID = null;
            this.Logon = null;
            this.Password = null;
            this.AccountTypeName = null;
            this.RoutingNumber = null;
        }
    }
}
