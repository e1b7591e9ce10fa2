/*
 * Coordinates banks, accounts and OFX transaction import for the application. A lazily created
 * single instance loads every bank and account row from the database into two dictionaries keyed
 * by id, answers lookups from them, and reloads the affected entries after each database write.
 * Adding or modifying a bank or account tests the OFX connection and sign-on before rows are
 * written. Results reach callers through return values, IProgress reports and the display-message
 * event. File and download imports both parse statements, insert transactions and then reconcile
 * the stored balance, and Cleanup closes the database connection and saves configuration.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using log4net;

namespace Bridezo.BankView
{
    public class BV_Manager
    {
        private static BV_Manager _theObject;

        /// <summary>
        /// Creates the instance on first access; if the constructor throws, the field stays null,
        /// so the next access runs the constructor again.
        /// </summary>
        public static BV_Manager TheObject
        {
            get
            {
                if (_theObject == null)
                {
                    _theObject = new BV_Manager();
                }
                return _theObject;
            }
        }

        private OfxTrans _ofxtrans;

        private DbManager _dbm;

        private ILog _logger;

        /// <summary>
        /// Bank cache keyed by BankId, filled from all bank rows at construction and refreshed one
        /// entry at a time by UpdateBankHash after writes. Several methods index it directly, so an
        /// unknown id throws KeyNotFoundException there, while GetBankParams returns null.
        /// </summary>
        private Dictionary<int, BankParams> _hashBanks;

        /// <summary>
        /// Account cache keyed by AccountId. AddAccount rebuilds it completely, and
        /// ModifyAccountAndBankEntry replaces only the edited entry.
        /// </summary>
        private Dictionary<int, AccountParams> _hashAccnts;

        /// <summary>
        /// Raised through FireDisplayMessage with the message text first and a short heading such
        /// as "Add Bank" second.
        /// </summary>
        public event Action<string, string> BVM_DisplayMessageEvent;

        /// <summary>
        /// Raised only when an account has no stored balance. The handler writes the count of
        /// pre-existing transactions into element 0 of the one-element array; with no handler
        /// attached the count stays 0.
        /// </summary>
        public event Action<AccountParams, int[]> BVM_InitBalanceEvent;

        private BV_Manager()
        {
            try
            {
                // The logger is created first because the catch block and every other method use
                // it.
                _logger = LogManager.GetLogger(typeof(BV_Manager));
                _logger.Info("In BV_Manager()");
                _ofxtrans = OfxTrans.TheObject;
                _dbm = DbManager.TheObject;
                // Both caches are filled from the database, so the OFX and database objects must
                // be obtained before these calls.
                FillBankHash();
                FillAccountHash();
            }
            catch (Exception e)
            {
                // The connection is closed only if the database object was obtained before the
                // failure; the original exception is kept as the inner exception.
                if (_dbm != null)
                {
                    _dbm.CloseConnection();
                }
                throw new BankViewException("Cannot Instantiate BV_Manager", e);
            }
        }

        /// <summary>
        /// Nothing here resets the single instance, so TheObject still returns this object after
        /// Cleanup.
        /// </summary>
        public void Cleanup()
        {
            _logger.Info("In BV_Manager.Cleanup()");
            if (_dbm != null)
            {
                _dbm.CloseConnection();
            }
            Config.WriteConfig();
        }

        internal void FireDisplayMessage(string s1, string s2)
        {
            BVM_DisplayMessageEvent?.Invoke(s1, s2);
        }

        /// <summary>
        /// WriteOFXRequestResponse is forced on for this call only, and the finally block restores
        /// the caller's setting even when the request throws. On success filename receives
        /// PROGRAM_DATA_FOLDER, which is a folder path; on failure it stays null. Errors are logged
        /// rather than thrown, and an unknown bankid yields a null bp, which the log line tolerates
        /// through ?. .
        /// </summary>
        public bool GetBankProfile(int bankid, out string filename)
        {
            filename = null;

            BankParams bp = null;
            bool success = false;
            bool origsetting = _ofxtrans.WriteOFXRequestResponse;
            try
            {
                _ofxtrans.WriteOFXRequestResponse = true;
                bp = GetBankParams(bankid);
                _ofxtrans.GetBankProfile(bp);
                filename = BV_Utilities.PROGRAM_DATA_FOLDER;
                success = true;
            }
            catch (Exception e)
            {
                _logger.Error($"Tried to Get Profile: {bp?.fi_name};  BankId: {bankid}");
                _logger.Error(e.Message + Environment.NewLine + e.StackTrace);
            }
            finally
            {
                _ofxtrans.WriteOFXRequestResponse = origsetting;
            }
            return success;
        }

        /// <summary>
        /// Banks are unique by the (org, fid) pair. A failed connection test only adds a warning,
        /// and the bank is inserted regardless. The assembled message is always shown through the
        /// display event and logged, with "Bank add failed" prefixed when the insert fails or a
        /// duplicate exists.
        /// </summary>
        public bool AddBank(BankParams bp)
        {
            bool success = true;
            bool isInDb = _dbm.IsBankInDB(bp.org, bp.fid);

            System.Text.StringBuilder sbmsg = new System.Text.StringBuilder();
            string msg;
            if (!isInDb)
            {
                // The connection test runs only when isUrlSecure accepts the URL. An empty or
                // non-https URL skips the test and adds no warning to the message.
                if (isUrlSecure(bp.ofxurl, out string msg1) && !_ofxtrans.TestOfxConnectionAndFormats(bp, out string msg2))
                {
                    sbmsg.AppendLine("Can not connect to bank via URL =  " + bp.ofxurl);
                    sbmsg.AppendLine("Transactions will not be downloaded via internet");
                }

                // A negative id from the insert is treated as failure. Otherwise the row is read
                // back from the database into _hashBanks rather than caching bp as passed in.
                bp.BankId = _dbm.InsertSingleBankTableEntry(bp);
                if (bp.BankId < 0)
                {
                    sbmsg.AppendLine(" database insert failed for " + bp.fi_name);
                    success = false;
                }
                else
                {
                    UpdateBankHash(bp.BankId);
                }
            }
            else
            {
                int bankid = _dbm.GetBankID(bp.org, bp.fid);
                BankParams bparam = _hashBanks[bankid];
                sbmsg.AppendLine("Bank with same Org, FID already in defined:");
                sbmsg.AppendLine("Name = " + bparam.fi_name);
                sbmsg.AppendLine("org = " + bparam.org);
                sbmsg.AppendLine("fid = " + bparam.fid);
                success = false;
            }

            msg = sbmsg.ToString();

            if (!success)
            {
                msg = "Bank add failed\n" + msg;
            }

            FireDisplayMessage(msg, "Add Bank");
            _logger.Info(msg);
            return success;
        }

        /// <summary>
        /// Progress advances through 10, 25, 50 and 100. The account is added even when download
        /// cannot be enabled; only the bank's ofxfail flag records whether download works. Because
        /// that flag lives on the bank row, adding an account rewrites it for every account of the
        /// same bank.
        /// </summary>
        public bool AddAccount(AccountParams ap, IProgress<Tuple<double, string>> iprogress)
        {
            string msg = null;
            bool success = false;

            // bp is null when BankId is not cached; the first use of bp is inside the try block,
            // so that case is caught and reported at 100.
            _hashBanks.TryGetValue(ap.BankId, out BankParams bp);

            // An existing account reports 100 and returns false, leaving msg null.
            if (_dbm.IsAccountInDB(ap.BankId, ap.AccntNmbr, false))
            {
                iprogress.Report(new Tuple<double, string>(100.0, "Account already in database"));
            }
            else
            {
                iprogress.Report(new Tuple<double, string>(10.0, "Starting " + ap.AccntName + " Account Entry Sequence"));
                try
                {
                    bool connectionMade = false;
                    if (!string.IsNullOrEmpty(bp.ofxurl))
                    {
                        // This call may itself update the bank row when formats have to be
                        // discovered.
                        connectionMade = TestBankOfxConnections(bp, ap, out msg);
                        iprogress.Report(new Tuple<double, string>(25.0, msg));
                        _logger.Info(msg);
                    }

                    // ofxfail "1" (download off) is the default. Only the final branch, a
                    // successful sign-on with credentials present and a working connection,
                    // switches it to "0".
                    bp.ofxfail = "1";
                    if (string.IsNullOrEmpty(ap.Pswrd) || string.IsNullOrEmpty(ap.UserId))
                    {
                        msg = "Logon and/or Password not provided." + Environment.NewLine + " Download disabled for " + ap.AccntName;
                    }
                    else if (!connectionMade)
                    {
                        msg = "Could not establish Direct Connect connection to " + bp.fi_name + Environment.NewLine + " Download disabled for " + ap.AccntName;
                    }
                    else if (ValidateAccountOFXCredentials(bp, ap, out msg))
                    {
                        bp.ofxfail = "0";
                    }
                    else
                    {
                        msg = "Unable to connect to " + ap.AccntName + " with given Logon and Password" + Environment.NewLine + " Download disabled for " + ap.AccntName;
                    }

                    iprogress.Report(new Tuple<double, string>(50, msg));
                    _logger.Info(msg);

                    // The bank row is written in every path so that the new ofxfail value is
                    // saved.
                    _dbm.UpdateBankTable(bp);
                    UpdateBankHash(bp.BankId);

                    ap.IsActive = true;
                    // The new row's id is not returned here, so it is looked up afterwards by
                    // (BankId, AccntNmbr); the cache is then rebuilt and Config records the
                    // account and its suppression entry before being written.
                    if (_dbm.AddAccount(ap) > 0)
                    {
                        ap.AccountId = _dbm.GetAccountID(ap.BankId, ap.AccntNmbr);
                        msg = "Account " + ap.AccntName + " Added";
                        iprogress.Report(new Tuple<double, string>(100, msg));
                        _logger.Info(msg);
                        FillAccountHash();
                        Config.AddAccount(ap);
                        Config.AddTransactionSuppress(ap);
                        Config.WriteConfig();
                        success = true;
                    }
                    else
                    {
                        msg = "Account Could Not Be Added\n";
                        iprogress.Report(new Tuple<double, string>(100, msg));
                        _logger.Info(msg);
                    }
                }
                catch (Exception e)
                {
                    // The exception text is appended to the message of the last step reached, so
                    // the report shows where the sequence stopped.
                    msg = msg + "\n\n" + e.Message + "\n";
                    iprogress.Report(new Tuple<double, string>(100, msg));
                    _logger.Error(e.Message + "\n" + e.StackTrace);
                }
            }

            _logger.Info(msg);
            return success;
        }

        /// <summary>
        /// Cached request and reply formats stand in for a live test: when both are present, no
        /// network call is made and success is reported. Otherwise the connection is tested, and on
        /// success an investment account whose bank has no broker_id gets org as its broker id
        /// before the bank row is saved. On failure msg comes from the test.
        /// </summary>
        private bool TestBankOfxConnections(BankParams bp, AccountParams ap, out string msg)
        {
            bool passed = true;
            if (bp.replyfrmt == null || bp.rqstfrmt == null)
            {
                passed = _ofxtrans.TestOfxConnectionAndFormats(bp, out msg);
                if (passed)
                {
                    if (ap.AccntType == AccountType.Investment &&
                       bp.broker_id == null)
                    {
                        bp.broker_id = bp.org;
                    }
                    _dbm.UpdateBankTable(bp);
                }
            }
            else
            {
                msg = "Direct Connection to " + bp.fi_name + " Confimed";
            }
            return passed;
        }

        /// <summary>
        /// The result depends only on sign-on. If the OFX account id cannot be obtained, the
        /// account number is used as the default and true is still returned, with msg taken from
        /// the failed lookup plus a note.
        /// </summary>
        private bool ValidateAccountOFXCredentials(BankParams bp, AccountParams ap, out string msg)
        {
            bool passed = _ofxtrans.ValidateSignon(ap, bp, out msg);
            if (passed)
            {
                if (string.IsNullOrEmpty(ap.OfxAccntId))
                {
                    if (!_ofxtrans.SetOFXAccountID(ap, bp, out msg))
                    {
                        ap.OfxAccntId = ap.AccntNmbr;
                        msg = msg + "\nSetting OFX Account ID with default\n";
                    }
                }
            }
            return passed;
        }

        /// <summary>
        /// Works on copies of the cached account and bank, so the caches change only after the
        /// database write and reload. Password, user id and URL change together, and only when all
        /// three are non-empty, the URL is acceptable and sign-on with the new values succeeds.
        /// Org, fid, OfxAccntId and IsActive are applied without any check. The return value is the
        /// combined count of rows updated.
        /// </summary>
        public int ModifyAccountAndBankEntry(AccountParams ap_mod, BankParams bp_mod)
        {
            System.Text.StringBuilder concatmsg = new System.Text.StringBuilder();
            // Indexing throws KeyNotFoundException for an account id or bank id that is not
            // cached.
            AccountParams apexist = _hashAccnts[ap_mod.AccountId];
            BankParams bpexist = _hashBanks[apexist.BankId];
            AccountParams apres = new AccountParams(apexist);
            BankParams bpres = new BankParams(bpexist);

            //  what has been requested to modify
            bool pwd_modreqst = apexist.Pswrd != ap_mod.Pswrd;
            bool uid_modreqst = apexist.UserId != ap_mod.UserId;
            bool url_modreqst = bpexist.ofxurl != bp_mod.ofxurl;
            // True whenever the caller passes "0", even if the stored value is already "0", so
            // sending "0" forces the URL check and sign-on to run again.
            bool ofxfail_modreqst = bp_mod.ofxfail == "0"; //  ofxfail = 0 means connection to bank is ok

            //  what has been requested to be nulled out
            bool pwd_missing = string.IsNullOrEmpty(ap_mod.Pswrd);
            bool uid_missing = string.IsNullOrEmpty(ap_mod.UserId);
            bool url_missing = string.IsNullOrEmpty(bp_mod.ofxurl);

            bool urlokay;
            string msg;

            // Example: with an unchanged URL, a stored ofxfail of "1" and a requested ofxfail of
            // "1", the URL is not rechecked and urlokay is false, so credential changes are
            // skipped entirely.
            if (!url_missing && (url_modreqst || ofxfail_modreqst))
            {
                urlokay = isUrlSecure(bp_mod.ofxurl, out msg);
                concatmsg.AppendLine(msg);
            }
            else
            {
                urlokay = bpexist.ofxfail == "0";
            }

            if (url_missing && ofxfail_modreqst)
            {
                concatmsg.AppendLine("OFX cannot be set to working without a valid URL");
            }

            //  prepare flags and varables  ************
            bool anychngs = pwd_modreqst || uid_modreqst || url_modreqst || ofxfail_modreqst;
            bool bpchngrqst = false;
            bool apchngrqst = false;
            msg = null;
            int rowsaffcted = 0;
            // ******************

            if (urlokay)
            {
                // Clearing any one of the three values prevents every credential or URL change,
                // because all three are required.
                if (anychngs && !pwd_missing && !uid_missing && !url_missing)
                {
                    string temorig_url = bpres.ofxurl;
                    string temorig_pwd = apres.Pswrd;
                    string temorig_uid = apres.UserId;

                    bpres.ofxurl = bp_mod.ofxurl;
                    bpres.ofxfail = "0";

                    apres.Pswrd = ap_mod.Pswrd;
                    apres.UserId = ap_mod.UserId;

                    // Sign-on is tried with the candidate values on the copies. On failure the
                    // copies get their original URL and credentials back and ofxfail is set to
                    // "1".
                    if (!_ofxtrans.ValidateSignon(apres, bpres, out msg))
                    {
                        concatmsg.AppendLine("Logon credentials for " + apres.AccntName + " are Invalid " + Environment.NewLine + "or " + apres.AccntName + " does not allow OFX downloads. " + Environment.NewLine + " Keeping original values");

                        bpres.ofxurl = temorig_url;
                        bpres.ofxfail = "1";

                        apres.Pswrd = temorig_pwd;
                        apres.UserId = temorig_uid;
                    }
                    else
                    {
                        bpchngrqst = true;
                        apchngrqst = true;
                        concatmsg.AppendLine("Changed sign-in credentials for " + apres.AccntName + " Validated.");
                    }
                }
            }

            // bpres still holds the stored org and fid here, so this compares stored values with
            // requested ones before overwriting them below.
            bpchngrqst = bpchngrqst || (bpres.org != bp_mod.org || bpres.fid != bp_mod.fid);
            apchngrqst = apchngrqst || (apexist.OfxAccntId != ap_mod.OfxAccntId || apexist.IsActive != ap_mod.IsActive);

            bpres.org = bp_mod.org;
            bpres.fid = bp_mod.fid;
            apres.OfxAccntId = ap_mod.OfxAccntId;
            apres.IsActive = ap_mod.IsActive;

            rowsaffcted = 0;
            if (!bpchngrqst && !apchngrqst)
            {
                concatmsg.AppendLine("No Account Modifications Made");
            }
            else
            {
                // if change to only ofxaccntid, no connection necessary
                if (apchngrqst)
                {
                    // After the update, the single row is read back by ACCOUNT_ID and replaces the
                    // cache entry; the code expects at least one row in the result.
                    rowsaffcted = _dbm.UpdateAccount(apres);
                    object[][] updAccntRow = _dbm.GetAccountsArray(apres, new AccountCols[] { AccountCols.ACCOUNT_ID }, AccountType.ALL);
                    AddDataRowToAccntHash(updAccntRow[0]);
                }

                if (bpchngrqst)
                {
                    // Counts from both updates are summed, so success is reported if either write
                    // touched a row.
                    rowsaffcted += _dbm.UpdateBankTable(bpres);
                    UpdateBankHash(bpres.BankId);
                }

                if (rowsaffcted > 0)
                {
                    concatmsg.AppendLine(apres.AccntName + " Account Updated");
                }
                else
                {
                    concatmsg.AppendLine("Failed to Update Account " + apres.AccntName);
                }
            }

            msg = concatmsg.ToString();
            FireDisplayMessage(msg, "Update Account Message");
            _logger.Info(msg);
            return rowsaffcted;
        }

        private bool isUrlSecure(string url, out string msg)
        {
            // isUrlSecure returns true and an empty msg if:
            //    url is "correctly" formed  (:// included, etc)
            //    url is https (not http) 
            // rejects null or empty strings as url

            if (string.IsNullOrEmpty(url))
            {
                msg = "URL sring is empty";

                return false;
            }

            Uri uri = null;
            try
            {
                uri = new Uri(url);
            }
            catch (UriFormatException e)
            {
                msg = "The input url= \"" + url + "\" is not properly formed";

                _logger.Info(e.Message);
                return false;
            }
            catch (ArgumentNullException e)
            {
                msg = "No Internet Address Entered";

                _logger.Info(e.Message);
                return false;
            }

            if (uri.Scheme != "https")
            {
                msg = "The OFX web address for this bank does not provide secure data transport " +
                      Environment.NewLine + "The address needs to start with https ";

                _logger.Info("BankView rejects the unsecure (not https) URL: " + url);
                return false;
            }

            msg = "BankView accepts the URL ";

            _logger.Info(msg + ": " + url);
            return true;
        }

        /// <summary>
        /// Returns the cached object itself, so changes the caller makes to it also change the
        /// cache.
        /// </summary>
        public BankParams GetBankParams(int bankid)
        {
            if (!_hashBanks.TryGetValue(bankid, out BankParams bp))
            {
                return null;
            }
            else
            {
                return bp;
            }
        }

        public AccountParams GetAccountParams(int accntid)
        {
            if (!_hashAccnts.TryGetValue(accntid, out AccountParams ap))
            {
                return null;
            }
            else
            {
                return ap;
            }
        }

        /// <summary>
        /// The bank is found by (org, fid) taken from the file, and the account by the OFX account
        /// token. The result is (-1, null) for an unknown bank or account, (0, account) for an
        /// inactive account, and otherwise (inserted count, account). Progress reaches 50 once the
        /// account is known, and the balance is reconciled only when something was inserted.
        /// </summary>
        public Tuple<int, AccountParams> ProcessOfxFile(string xmlfilename, IProgress<Tuple<double, string>> iprogress)
        {
            _logger.Debug("In ProcessOfxFile()");

            (string org, string fid, string accountnum, XElement ofxstmtr) = _ofxtrans.IndentifyOfxFile(xmlfilename);

            // A known Bank is determined from org and fid
            if (!_dbm.IsBankInDB(org, fid))
            {
                Tuple<double, string> thisresult = new Tuple<double, string>(100.0, "Bank Not in DatabaseName");
                iprogress.Report(thisresult);
                _logger.Error("Bank Not in DatabaseName.Org=" + org + ", Fid=" + fid);
                return new Tuple<int, AccountParams>(-1, null);
            }

            int bankid = _dbm.GetBankID(org, fid);
            if (!_dbm.IsAccountInDB(bankid, accountnum, true))
            {
                Tuple<double, string> thisresult = new Tuple<double, string>(100.0, "OfxAccount Number " + accountnum + " Not in DatabaseName");
                iprogress.Report(thisresult);
                _logger.Error($"OfxAccount Number ={accountnum} under Bankid={bankid} Not in DatabaseName");
                return new Tuple<int, AccountParams>(-1, null);
            }

            // The lookup uses the OFX account token from the file, not the stored account number,
            // which may differ.
            int aid = _dbm.GetAccountIdFromOFXAccntToken(bankid, accountnum);

            AccountParams ap = _hashAccnts[aid];

            // We know the Account
            double percComplete = 50;
            string txt = "Account Determined as " + ap.AccntName;
            Tuple<double, string> progress = new Tuple<double, string>(percComplete, txt);
            iprogress.Report(progress);

            if (!ap.IsActive)
            {
                percComplete = 100;
                txt = ap.AccntName + " Is Not An Active Account. No Transactions Entered";
                progress = new Tuple<double, string>(percComplete, txt);
                iprogress.Report(progress);

                return new Tuple<int, AccountParams>(0, ap);
            }

            _hashBanks.TryGetValue(ap.BankId, out BankParams bp);

            // Get Transactions
            ParsedTransactionResponse ptr = _ofxtrans.ParseOfxXML(ap, bp, ofxstmtr);

            // Load Transactions into database
            int trans_count = LoadTransactionsIntoDB(ap, ptr, iprogress);

            // Update or initialize balance in BankView database
            if (trans_count > 0)
            {
                UpdateOrInitBalance(ap, ptr.Balance, iprogress);
            }

            percComplete = trans_count > 0 ? 100 : 0;
            txt = "Entered " + trans_count.ToString() + " transactions from " + ap.AccntName;
            Config.WriteConfig();
            progress = new Tuple<double, string>(percComplete, txt);
            iprogress.Report(progress);
            _logger.Info(txt);

            return new Tuple<int, AccountParams>(trans_count, ap);
        }

        /// <summary>
        /// Each account gets an equal share of the 100% progress; for example, 4 ids add 25 each.
        /// An empty list gives an infinite increment, but the loop body never runs and 0 is
        /// returned. Accounts are skipped when inactive or when their bank's ofxfail is empty or
        /// "1". The message for a downloaded account shows the running total across all accounts so
        /// far.
        /// </summary>
        public int ImportTransactions(List<int> account_ids, IProgress<Tuple<double, string>> iprogress)
        {
            _logger.Debug("In BV_Manager ImportTransactions()");
            // A bank may have multiple accounts
            int total_trans = 0;
            double cum_prog = 0;
            double proginc = 100.0 / account_ids.Count;

            foreach (int acntid in account_ids)
            {
                bool isdownloaded = false;

                string msg = null;
                AccountParams ap = _hashAccnts[acntid];
                BankParams bp = _hashBanks[ap.BankId];

                bool connFailed = string.IsNullOrEmpty(bp.ofxfail) || bp.ofxfail == "1";

                if (!ap.IsActive)
                {
                    msg = ap.AccntName + " Is Not An Active Account";
                }
                else if (connFailed)
                {
                    msg = "OFX Download Not Available For " + ap.AccntName + ". " + Environment.NewLine + " Enter Transactions via File";
                }
                else
                {
                    total_trans += TransactionImportEngine(acntid, iprogress);
                    isdownloaded = true;
                    msg = $"Entered {total_trans} total transactions from {ap.AccntName}";
                }

                cum_prog += proginc;
                iprogress.Report(new Tuple<double, string>(cum_prog, msg));
                _logger.Info(msg);

                if (isdownloaded)
                {
                    // Config is saved after each account that was actually downloaded.
                    Config.WriteConfig();
                }
            }
            return total_trans;
        }

        /// <summary>
        /// Downloads repeatedly, moving the start date back after each batch to two months before
        /// that batch's first transaction, and stops once a batch inserts nothing. The start date
        /// is then reset to DateTime.MaxValue. The balance is reconciled against the last parsed
        /// response. Exceptions are reported with -1 progress, and the count gathered so far is
        /// returned.
        /// </summary>
        private int TransactionImportEngine(int accountid, IProgress<Tuple<double, string>> iprogress)
        {
            _logger.Debug("In BV_Manager TransactionImportEngine()");
            string msg = null;
            AccountParams ap = _hashAccnts[accountid];
            BankParams bp = _hashBanks[ap.BankId];

            ParsedTransactionResponse ptr = null;
            int c = 0;
            int total_transaction_count = 0;

            try
            {
                do
                {
                    XElement xe = _ofxtrans.DwldTransactions(ap, bp);
                    if (xe != null)
                    {
                        ptr = _ofxtrans.ParseOfxXML(ap, bp, xe);
                    }
                    if (ptr == null)
                    {
                        msg = "Error in Downloading Transactions from " + ap.AccntName + "." + Environment.NewLine + "See Log File for Details";
                    }
                    else
                    {
                        // Factor 2 months for longest lag of bank transaction registeration
                        _ofxtrans.StartDownloadDate = ptr.FirstTransactionDT.AddMonths(-2);
                        c = LoadTransactionsIntoDB(ap, ptr, iprogress);
                        total_transaction_count += c;
                    }
                }
                while (c > 0);

                _ofxtrans.StartDownloadDate = DateTime.MaxValue;

                if (total_transaction_count > 0)
                {
                    UpdateOrInitBalance(ap, ptr.Balance, iprogress);
                }
                msg = $"{total_transaction_count} Transactions Downloaded & Stored {Environment.NewLine} from Account {ap.AccntName}";
                _logger.Debug(msg);
            }
            catch (Exception e)
            {
                msg = ap.AccntName + ": " + e.Message;
                iprogress.Report(new Tuple<double, string>(-1, msg));
                _logger.Error(msg + Environment.NewLine + e.StackTrace);
            }
            return total_transaction_count;
        }

        /// <summary>
        /// Returns false for an unknown id, an inactive account or a bank without OFX download;
        /// when an account is both inactive and without download, the inactive message wins. Every
        /// report uses -1 as the progress value, so it carries text only.
        /// </summary>
        private bool ValidateAccountID(int accountid, IProgress<Tuple<double, string>> iprogress)
        {
            // intended as second line of defense for calling modules
            _logger.Debug("In ValidateAccountID");
            string msg = null;

            if (!_hashAccnts.TryGetValue(accountid, out AccountParams ap))
            {
                msg = $"Invalid AccountId {accountid}";
                iprogress.Report(new Tuple<double, string>(-1, msg));
                _logger.Error(msg);
                return false;
            }

            BankParams bp = _hashBanks[ap.BankId];
            bool noOfxDwnld = string.IsNullOrEmpty(bp.ofxfail) || bp.ofxfail == "1";
            bool isNotActive = !ap.IsActive;
            if (noOfxDwnld || isNotActive)
            {
                msg = ap.AccntName;
                if (isNotActive)
                {
                    msg += "  is not an active account";
                }
                else
                {
                    msg += " does not support OFX downloads";
                }
                iprogress.Report(new Tuple<double, string>(-1, msg));
                _logger.Info(msg);
                return false;
            }

            msg = "Account " + ap.AccntName + " verified";
            iprogress.Report(new Tuple<double, string>(-1, msg));
            _logger.Info(msg);

            return true;
        }

        /// <summary>
        /// With no stored balance row, the init event handler sets things up and supplies the
        /// pre-existing count. Otherwise the balance is recalculated in the database. For banking
        /// and credit card accounts a mismatch with the OFX balance triggers reinitialisation from
        /// the OFX value; for example, a calculated 100.00 against an OFX 120.50 reinitialises at
        /// 120.50. A "true" NoBalanceCheck setting suppresses this, and a missing or unparsable
        /// setting leaves checking on. The first no_balance suppression entry's second field is
        /// passed to both database calls.
        /// </summary>
        private int UpdateOrInitBalance(AccountParams ap, decimal bal, IProgress<Tuple<double, string>> iprogress)
        {
            /* if the balance value cannot be obtained from the db, the balance then needs to be calculated and
              * inserted into the db.
              */
            _logger.Debug("In BV_Manager UpdateOrInitBalance()");
            DateTime earliest_trans_date;

            int rtn = int.MaxValue;     // assume error to get things started

            object[][] dbbaltransRow = _dbm.GetLatestTransactionBalanceAndDate(ap);

            int preexisting_trans_count;

            List<string[]> noBalanceCheck = Config.TransactionSuppress.GetTransactionSupressVals(ap.AccountId, TransSuprsAttribs.no_balance);
            string hold_transID = noBalanceCheck == null ? null : noBalanceCheck[0][1];
            if (dbbaltransRow.Length == 0)
            {
                int[] preexist_trans = new int[1];
                BVM_InitBalanceEvent?.Invoke(ap, preexist_trans);
                preexisting_trans_count = preexist_trans[0];
            }
            else
            {
                rtn = _dbm.UpdateBalance(ap, hold_transID, out decimal prevcalculbal, out preexisting_trans_count);
                bool noBalCheck;
                bool.TryParse(Config.Accounts[ap.AccountId, AccountElems.NoBalanceCheck], out noBalCheck);

                // bank and credit card accounts (B_AND_CC) give a balance within the reply;
                // other account types do not provide a balance check
                if ((ap.AccntType == AccountType.Banking || ap.AccntType == AccountType.CreditCard) && prevcalculbal != bal && !noBalCheck)
                {
                    string m = $"Calculated balance ({prevcalculbal}) not equal to OFX given balance ({bal}). Effecting Balance Repair";
                    _logger.Info(m);
                    iprogress.Report(new Tuple<double, string>(-1, m));
                    rtn = _dbm.InitializeBalance(ap, bal, hold_transID, out earliest_trans_date, out preexisting_trans_count);
                }
            }

            string txt = null;
            if (rtn == 0)
            {
                txt = "Established balance for account: " + ap.AccntName;
            }
            else
            {
                txt = "Problem establishing balance for account: " + ap.AccntName;
            }

            iprogress.Report(new Tuple<double, string>(0, txt));

            return preexisting_trans_count;
        }

        /// <summary>
        /// Inserts bank or credit card transactions, then securities, then investment transactions.
        /// A negative count from any insert is reported as an error. The returned total counts
        /// transactions only, not securities, and TransactionImportEngine uses it to decide whether
        /// to fetch another batch.
        /// </summary>
        private int LoadTransactionsIntoDB(AccountParams ap, ParsedTransactionResponse ptr, IProgress<Tuple<double, string>> iprogress)
        {
            _logger.Debug("In LoadTransactionsIntoDB()");
            List<Transaction> brok_trans = ptr.BankOrCCTransactions;
            List<Transaction> invs_trans = ptr.InvsTransactions;
            List<Transaction> posninfo = ptr.Positions;
            List<SecurityInfo> securitiesinfo = ptr.Securities;
            string prevdtnd = ptr.sTransPeriodEnd_dtm;

            int inrt1 = 0;
            int inrt2 = 0;
            int inrt3 = 0;

            if (brok_trans != null && brok_trans.Count > 0)
            {
                inrt1 = _dbm.InsertFinancialTrsnactns(ap, brok_trans);
            }

            if (securitiesinfo != null && securitiesinfo.Count > 0)
            {
                inrt3 = _dbm.InsertSecurities(securitiesinfo);
            }
            if (invs_trans != null && invs_trans.Count > 0)
            {
                inrt2 = _dbm.InsertFinancialTrsnactns(ap, invs_trans);
            }

            if (inrt1 < 0 || inrt3 < 0 || inrt2 < 0)
            {
                iprogress.Report(new Tuple<double, string>(-1, "Error adding to the database from " + ap.AccntName));
            }

            _logger.Info("Bank Transactions Loaded into DB: " + inrt1.ToString());
            _logger.Info("Investment Transactions Loaded into DB: " + inrt2.ToString());
            _logger.Info("Securities Loaded into DB: " + inrt3.ToString());
            return inrt1 + inrt2;
        }

        /// <summary>
        /// The dictionary is replaced as a whole, so entries for banks no longer in the database
        /// disappear.
        /// </summary>
        private void FillBankHash()
        {
            _hashBanks = new Dictionary<int, BankParams>();
            object[][] bankrows = (object[][])_dbm.GetAllBankProfiles(true);
            foreach (object[] row in bankrows)
            {
                FillBankHashFromDbRow(row);
            }
        }

        /// <summary>
        /// When no row is returned, the existing cache entry, if any, is left unchanged.
        /// </summary>
        private void UpdateBankHash(int bankid)
        {
            object[] bnkrow = _dbm.GetBankDataRow(bankid);
            if (bnkrow != null)
            {
                FillBankHashFromDbRow(bnkrow);
            }
        }

        /// <summary>
        /// ProcessString turns empty or non-string cells into null, so checks elsewhere such as
        /// replyfrmt == null or IsNullOrEmpty(ofxfail) also catch empty database values. An
        /// existing entry with the same BankId is overwritten.
        /// </summary>
        private void FillBankHashFromDbRow(object[] row)
        {
            BankParams bp = new BankParams();
            bp.address = BV_Utilities.ProcessString(row[(int)BankCols.ADDRESS]);
            bp.broker_id = BV_Utilities.ProcessString(row[(int)BankCols.BROKERID]);
            bp.city = BV_Utilities.ProcessString(row[(int)BankCols.CITY]);
            bp.fid = BV_Utilities.ProcessString(row[(int)BankCols.FID]);
            bp.fi_name = BV_Utilities.ProcessString(row[(int)BankCols.NAME]);
            bp.ofxfail = BV_Utilities.ProcessString(row[(int)BankCols.OFXFAIL]);
            bp.ofxurl = BV_Utilities.ProcessString(row[(int)BankCols.OFXURL]);
            bp.org = BV_Utilities.ProcessString(row[(int)BankCols.ORG]);
            bp.BankId = Convert.ToInt32(row[(int)BankCols.BANK_ID]);
            bp.phone = BV_Utilities.ProcessString(row[(int)BankCols.PHONE]);
            bp.profile_date = BV_Utilities.ProcessString(row[(int)BankCols.PROFILEDATE]);
            bp.routing_nmbr = BV_Utilities.ProcessString(row[(int)BankCols.ROUTING]);
            bp.replyfrmt = BV_Utilities.ProcessString(row[(int)BankCols.RPLYFRMT]);
            bp.rqstfrmt = BV_Utilities.ProcessString(row[(int)BankCols.RQSTFRMT]);
            bp.state = BV_Utilities.ProcessString(row[(int)BankCols.STATE]);
            bp.zipcode = BV_Utilities.ProcessString(row[(int)BankCols.ZIPCODE]);

            _hashBanks[bp.BankId] = bp;
        }

        private void FillAccountHash()
        {
            _hashAccnts = new Dictionary<int, AccountParams>();
            object[][] accntrows = _dbm.GetAccountsArray(null, null, AccountType.ALL);
            foreach (object[] row in accntrows)
            {
                AddDataRowToAccntHash(row);
            }
        }

        /// <summary>
        /// IS_ACTIVE equal to 1 means active; any other number means inactive. An existing entry
        /// with the same AccountId is replaced.
        /// </summary>
        private void AddDataRowToAccntHash(object[] row)
        {
            AccountParams ap = new AccountParams();
            ap.AccountId = Convert.ToInt32(row[(int)AccountCols.ACCOUNT_ID]);
            ap.AccntNmbr = BV_Utilities.ProcessString(row[(int)AccountCols.ACCNT_NMBR]);
            ap.AccntTypeName = BV_Utilities.ProcessString(row[(int)AccountCols.ACCNT_TYPE]);
            ap.BankId = Convert.ToInt32(row[(int)AccountCols.BANK_ID]);
            ap.Pswrd = BV_Utilities.ProcessString(row[(int)AccountCols.PSSWRD]);
            ap.UserId = BV_Utilities.ProcessString(row[(int)AccountCols.USERID]);
            ap.AccntName = BV_Utilities.ProcessString(row[(int)AccountCols.ACCNT_NAME]);
            ap.OfxAccntId = BV_Utilities.ProcessString(row[(int)AccountCols.OFX_ACCNTID]);
            ap.IsActive = (Convert.ToInt32(row[(int)AccountCols.IS_ACTIVE]) == 1);
            _hashAccnts[ap.AccountId] = ap;
        }
    }
}
