/*
 * Reads and writes accounts, banks, transactions, securities and running balances. It builds SQL
 * as text and passes it to engine-specific subclass members. TheObject creates one SQL Server or
 * SQLite subclass instance, chosen from configuration, and every public method runs on it. Queries
 * go through getDbTable, and getDbArray and ReturnValFromQuery reshape the result into jagged
 * arrays or single values. String values are embedded through FormStringforTblInsert, which trims
 * them, doubles apostrophes and wraps them in quotes, or writes NULL. The balance methods and date
 * formatting read dbconn and _dateformat, which this class reads but never assigns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using log4net;


namespace Bridezo.BankView
{
    /// <summary>
    /// Abstract base for the database backends. The protected constructor and the abstract members
    /// mean only a subclass can be created, and TheObject picks which one from the DatabaseType
    /// setting.
    /// </summary>
    public abstract class DbManager
    {
        /// <summary>
        /// Holds the single backend instance. TheObject fills it on first access and returns it on
        /// every later access.
        /// </summary>
        protected static DbManager _theObject;
        /// <summary>
        /// Format string for writing TrnsDate values into SQL text and for parsing them back in
        /// InitializeBalance. It is read here but never assigned, so the subclass decides the date
        /// layout.
        /// </summary>
        protected string _dateformat;
        /// <summary>
        /// Database name taken from the DatabaseName setting in the constructor; in this class it
        /// is only written to the debug log.
        /// </summary>
        protected string _db;
        protected ILog _logger;

        /// <summary>
        /// Matches one apostrophe with a non-apostrophe character on each side, so "a'b" matches
        /// and "a''b" does not.
        /// </summary>
        protected Regex _regexApost;
        /// <summary>
        /// Open connection that UpdateStartingShares and the balance loops use to create commands
        /// directly, without going through the abstract execution members.
        /// </summary>
        protected DbConnection dbconn;

        /// <summary>
        /// Separator used between values when building insert and update statements.
        /// </summary>
        protected static readonly string COMMA = ",";

        /// <summary>
        /// Creates the backend on first access. DatabaseType is lower-cased before matching, so
        /// "SQLServer" and "sqlserver" both pick SqlServerDb. Any other value throws
        /// BankViewException and leaves _theObject null, so the next access reads the setting again
        /// and retries.
        /// </summary>
        public static DbManager TheObject
        {
            get
            {

                if (_theObject == null)
                {
                    switch (Config.AppSettings[AppElems.DatabaseType].ToLower())
                    {
                        case "sqlserver":
                            {
                                _theObject = new SqlServerDb();
                            }
                            break;
                        case "sqlite":
                            {
                                _theObject = new SQLiteDb();
                            }
                            break;
                        default:
                            {
                                throw new BankViewException("DatabaseType element must be either sqlserver or sqlite");
                            }

                    }
                }

                return _theObject;
            }

        }

        /// <summary>
        /// Protected, so it runs only as part of a subclass constructor, which TheObject triggers.
        /// It sets up the logger and reads the database name from configuration.
        /// </summary>
        protected DbManager()
        {
            _logger = LogManager.GetLogger(typeof(DbManager));
            _logger.Debug("In DbManager");
            _regexApost = new Regex(@"[^']'[^']");
            _db = Config.AppSettings[AppElems.DatabaseName];
            _logger.Debug("_db = " + _db);
        }

        /// <summary>
        /// Runs one SQL text, which may hold several statements. Callers treat a negative return as
        /// failure: ModifyAccountTable and InsertFinancialTrsnactns check for it, and UpdateBalance
        /// logs the value as a count of deleted rows.
        /// </summary>
        protected abstract int ExecuteSqlTransaction(string qry);

        /// <summary>
        /// Lower-level command runner with an optional transaction and optional parameters; the
        /// two-argument overload further down forwards to it with CommandType.Text.
        /// </summary>
        protected abstract int ExecuteSqlCommand(string ctext, CommandType ctype = CommandType.Text, DbTransaction sqlTrans = null, List<DbParameter> sqlparams = null);

        /// <summary>
        /// Runs a select and returns its rows; getDbArray and every query method here build on it.
        /// </summary>
        protected abstract DataTable getDbTable(string qry, DbTransaction sqlTrans = null);

        public abstract void CloseConnection();

        /// <summary>
        /// Wraps a select so it returns at most limitnmbr rows, in the row-limit syntax of the
        /// engine; GetLatestTransactionBalanceAndDate uses it to get one row.
        /// </summary>
        protected abstract string AddRowLimitToSelectQry(string baseqry, int limitnmbr = 1);

        /// <summary>
        /// Returns the name of the engine's function that replaces NULL with a fallback;
        /// GetFinancialTrsactnsMltplAccnts nests it to fill blank description, ticker and check
        /// number columns.
        /// </summary>
        protected abstract string GetNullChooseFunctionName();

        /// <summary>
        /// Engine-specific cleanup of column types; it is applied to the transaction listing before
        /// that table is returned.
        /// </summary>
        protected abstract DataTable NormalizeTableColTypes(DataTable dt);

        //-------------account table functions-----------------------------
        public int AddAccount(AccountParams ap)
        {
            // Insert path: ComposeModifyAccountTableQry builds an insert only when ap.AccountId is
            // not already in Accounts.
            return ModifyAccountTable(ap, true);
        }


        public int UpdateAccount(AccountParams ap)
        {
            // Update path: an update statement is built only when ap.AccountId already exists in
            // Accounts.
            return ModifyAccountTable(ap, false);
        }

        public bool IsAccountInDB(int account_id)
        {
            // The id is an int, so it is appended without quotes.
            string qry = "select count(*) from Accounts where AccountID= " + account_id.ToString();

            // Convert.ToInt64 accepts the count whether the engine returns it as an int or a long.
            Int64 count = Convert.ToInt64(this.getDbArray(qry)[0][0]);
            return count > 0;
        }

        public bool IsAccountInDB(int bank_id, string account_nmbr, bool useOfxAccountNumber = false)
        {
            // Picks the column to match: the OFX account token column or the plain account number
            // column.
            string accntn_tbl_fld = useOfxAccountNumber ? "OfxAccnt_Nmbr" : "Accnt_Nmbr";
            string qry = "select count(*) from Accounts where BankID =" + bank_id.ToString() +
                    " and "+ accntn_tbl_fld +"= " +
                    FormStringforTblInsert(account_nmbr);

            int count = Convert.ToInt32(this.getDbArray(qry)[0][0]);

            return count > 0;
        }

        public int GetAccountIdFromOFXAccntToken(int bank_id, string ofx_accnttoken)
        {

            string qry = "select AccountID from Accounts where BankID =" + bank_id.ToString() +
                    " and OfxAccnt_Nmbr= " +
                    FormStringforTblInsert(ofx_accnttoken);

            // Returns -1 when no account matches, because ReturnValFromDataArray defaults int
            // results to -1.
            return ReturnValFromQuery<int>(qry);
        }

        public int GetAccountID(int bank_id, string account_nmbr)
        {
            string qry = "select AccountID from Accounts where BankID =" + bank_id.ToString() +
                     " and Accnt_Nmbr= " +
                     FormStringforTblInsert(account_nmbr);

            // Same lookup on the plain account number; -1 when no account matches.
            return ReturnValFromQuery<int>(qry);


        }

        public DataTable GetAccountsDataTable(AccountParams ap, AccountCols[] ac, AccountType at)
        {
            // Same SQL as GetAccountsArray; only the result shape differs.
            string qry = GetAccountsQryBuilder(ap, ac, at);
            return this.getDbTable(qry);
        }
        public object[][] GetAccountsArray(AccountParams ap, AccountCols[] ac, AccountType at)
        {
            string qry = GetAccountsQryBuilder(ap, ac, at);
            return this.getDbArray(qry);
        }

        /// <summary>
        /// Builds the account listing query. It selects all account columns plus four bank columns,
        /// inner-joins a subquery with the transaction count per account, and adds filters. The
        /// subquery uses a left outer join, so an account with no transactions still appears, with
        /// NmbrTransactions 0. ac lists which fields of ap to filter on, and at limits the account
        /// type.
        /// </summary>
        private string GetAccountsQryBuilder(AccountParams ap, AccountCols[] ac, AccountType at)
        {            
            string logicalOper = " and ";
            string acc_type_cond = null;

            switch (at)
            {
                case AccountType.Banking:
                case AccountType.CreditCard:
                case AccountType.Investment:
                    // Compares against the enum name as text, so AccountType.Banking becomes
                    // Accnt_Type= 'Banking'.
                    acc_type_cond = " ( Accnt_Type= " + FormStringforTblInsert(at.ToString()) + ") ";
                    break;
                case AccountType.B_AND_CC:
                    // B_AND_CC means every account type except Investment.
                    acc_type_cond = " ( Not (Accnt_Type= " + FormStringforTblInsert(AccountType.Investment.ToString()) + ") )";
                    break;
                case AccountType.ALL:
                    break;
            }

            StringBuilder sb = new StringBuilder();

            sb.Append("select ac.*");
            sb.Append(" ,b.OfxFail,b.OfxURL,b.Org,b.FID");
            sb.Append(" from Accounts as ac");
            sb.Append(" inner join");
            sb.Append(" (select a.AccountID, COUNT(t.TrnsID) as NmbrTransactions");
            sb.Append(" from Accounts as a left outer join Transactions as t ");
            sb.Append(" on a.AccountID = t.AccountID ");
            sb.Append(" group by a.AccountID) as n");
            sb.Append(" on ac.AccountID = n.AccountID");
            sb.Append(" inner join Banks as b on b.BankID = ac.BankID");


            bool hasCondition = false;

            // A where clause is opened if any filter input is non-null, even when that input ends
            // up adding no condition; the 1=1 covers that case.
            if (ap != null || ac != null || acc_type_cond != null)
            {
                // 1=1 keeps the where valid when none of the conditions below apply
                sb.Append(" where 1=1" + logicalOper);
                hasCondition = true;

            }

            if (acc_type_cond != null)
            {
                sb.Append(acc_type_cond + logicalOper);

            }

            // A field of ap is used only when ac lists its column, so unset fields of ap do not
            // filter anything.
            if (ap != null && ac != null)
            {

                bool has_BankId = Array.Exists(ac, x => x == AccountCols.BANK_ID);
                bool has_AccntId = Array.Exists(ac, x => x == AccountCols.ACCOUNT_ID);
                bool has_oaid = Array.Exists(ac, x => x == AccountCols.ACCNT_NMBR);

                if (has_BankId)
                {
                    sb.Append(" ( ac.BankID= " + ap.BankId.ToString() + ") " + logicalOper);
                }
                if (has_AccntId)
                {
                    sb.Append(" ( ac.AccountID= " + ap.AccountId.ToString() + ") " + logicalOper);
                }
                if (has_oaid)
                {
                    // Leading wildcard only, so the stored number must end with ap.AccntNmbr:
                    // "1234" matches "99991234" but not "12345".
                    sb.Append(" ( ac.Accnt_Nmbr like " + FormStringforTblInsert("%" + ap.AccntNmbr) + ") " + logicalOper);
                }
            }

            if (ac != null)
            {
                bool has_isactive = Array.Exists(ac, x => x == AccountCols.IS_ACTIVE);
                if (has_isactive)
                {
                    // With IS_ACTIVE the listing keeps accounts that are flagged active or that
                    // have at least one transaction.
                    sb.Append(" (n.NmbrTransactions > 0 or  ac.IsActive=1 )" + logicalOper);
                }
            }
            
            if (hasCondition)
            {
                // Cuts the trailing " and " left by the last condition. For example "where 1=1 and
                // ( ac.BankID= 3)  and " becomes "where 1=1 and  ( ac.BankID= 3) ".
                sb.Remove((sb.Length - logicalOper.Length), logicalOper.Length);
            }

            // Active accounts come first, then accounts are sorted alphabetically by name.
            sb.Append(" order by ac.IsActive desc, ac.Accnt_Name asc");

            return sb.ToString();
        }

        /// <summary>
        /// fill true adds the account and fill false updates it. The result of
        /// ExecuteSqlTransaction is returned unchanged, and only its sign decides which message is
        /// logged.
        /// </summary>
        private int ModifyAccountTable(AccountParams ap, bool fill)
        {
            string qry = ComposeModifyAccountTableQry(ap, fill);
            int retCde = ExecuteSqlTransaction(qry);
            string addORmodify = fill ? "Added" : "Updated";

            if (retCde < 0)
            {
                _logger.Info("Error: Could not " + addORmodify + " account " + ap.AccntName + " in database");
            }
            else
            {                
                _logger.Info("Account " + ap.AccntName + " " + addORmodify + " in DB");
            }


            return retCde;
        }

        /// <summary>
        /// Existence is checked by AccountId only. An insert for an existing id, or an update for a
        /// missing id, returns null instead of SQL. The account name is quoted twice, once for the
        /// insert and once for the update.
        /// </summary>
        private string ComposeModifyAccountTableQry(AccountParams ap, bool fill)
        {
            StringBuilder mainQry = new StringBuilder();
            string bankId = ap.BankId.ToString();
            string accntname = FormStringforTblInsert(ap.AccntName);
            string accntnmbr = FormStringforTblInsert(ap.AccntNmbr);
            string userid = FormStringforTblInsert(ap.UserId);
            string pswrd = FormStringforTblInsert(ap.Pswrd);
            string acttype = FormStringforTblInsert(ap.AccntTypeName);
            // IsActive is written as the quoted text '1' or '0'.
            string isActive = FormStringforTblInsert(ap.IsActive ? "1" : "0");
            string UIAccntName = FormStringforTblInsert(ap.AccntName);
            string ofxaccnttoken = FormStringforTblInsert(ap.OfxAccntId);

            bool alreadyexists = IsAccountInDB(ap.AccountId);

            // & on two bools evaluates both sides; here the result is the same as &&.
            if (alreadyexists & fill)
            {
                return null;
            }

            if (!alreadyexists & !fill)
            {
                return null;
            }

            string addorupdate = null;

            if (!alreadyexists & fill)
            {
                mainQry.Append("insert into Accounts ");
                // AccountID is not in the column list, so the statement supplies no id for the new
                // row.
                mainQry.Append("(Accnt_Nmbr,UserID,Psswrd,Accnt_Type, IsActive, Accnt_Name, OfxAccnt_Nmbr,BankID)");
                mainQry.Append("values( ");
                mainQry.Append(accntnmbr + COMMA);
                mainQry.Append(userid + COMMA);
                mainQry.Append(pswrd + COMMA);
                mainQry.Append(acttype + COMMA);
                mainQry.Append(isActive + COMMA);
                mainQry.Append(UIAccntName + COMMA);
                mainQry.Append(ofxaccnttoken + COMMA);
                mainQry.Append(bankId);
                mainQry.Append(" )");

                addorupdate = "ADD";

            }
            if (alreadyexists & !fill)
            {

                // The update leaves Accnt_Nmbr, Accnt_Type and BankID unchanged; only name,
                // credentials, OFX token and active flag are rewritten.
                mainQry.Append("update Accounts ");
                mainQry.Append("set ");
                mainQry.Append("Accnt_Name= " + accntname + COMMA);
                mainQry.Append("UserID= " + userid + COMMA);
                mainQry.Append("Psswrd= " + pswrd + COMMA);
                mainQry.Append("OfxAccnt_Nmbr= " + ofxaccnttoken + COMMA );
                mainQry.Append("IsActive= " + isActive);
                mainQry.Append(" where AccountID = " + ap.AccountId.ToString());

                addorupdate = "UPDATE";

            }
            _logger.Debug("Created script to " + addorupdate + " " + ap.AccntName + "  in DB");
            return mainQry.ToString();
        }


        //-------- Bank Table Query methods -------------------------------

        public int GetBankID(string org, string fid)
        {
            // A bank is identified by its fid and org pair; the result is -1 when none matches.
            string qry = "Select bankid from Banks where fid = " + FormStringforTblInsert(fid) +
                         " and org= " + FormStringforTblInsert(org);

            return ReturnValFromQuery<int>(qry);
        }
        public bool IsBankInDB(string org, string fid)
        {
            // Same fid and org match as GetBankID, but it counts the rows instead of returning the
            // id.
            string qry = "Select count(*) from Banks where fid = " + FormStringforTblInsert(fid) +
                        " and org= " + FormStringforTblInsert(org);

            Int32 count = Convert.ToInt32(this.getDbArray(qry)[0][0]);
            return count > 0;
        }
        /// <summary>
        /// Returns object, so the caller casts to object[][] when isArrayReturn is true and to
        /// DataTable when it is false.
        /// </summary>
        public object GetAllBankProfiles(bool isArrayReturn)
        {
            string qry = "select * from Banks order by BankId";

            object obj = null;
            if (isArrayReturn)
            {
                obj = this.getDbArray(qry);
            }
            else
            {
                obj = this.getDbTable(qry);
            }


            return obj;
        }

        public DataTable GetBanksWithAccounts()
        {
            // Inner join, so banks without accounts are left out and a bank appears once per
            // account.
            string qry = "select b.*, a.* from Banks as b inner join Accounts as a on b.BankID = a.BankID";

            return this.getDbTable(qry);
        }

        /// <summary>
        /// The id is embedded as a quoted literal. The method returns null when no row matches or
        /// when the first column of the first row is DBNull.
        /// </summary>
        public object[] GetBankDataRow(int bankid)
        {
            string qry = "Select * from Banks where BankID = " + FormStringforTblInsert(bankid.ToString());

            var row = this.getDbArray(qry);

            if (row.Length > 0 && row[0][0] != System.DBNull.Value) return row[0];

            return null;
        }


        //Inserts banks with updated info only
        //if bank exisits it must have been updated
        //returns number of new bank inserts
        public int InsertMultipleBankTableEntries(List<BankParams> list)
        {
            // Skips banks already present by org and fid, and counts each
            // InsertSingleBankTableEntry call that returns a non-negative id. A
            // SqlServerDbException for one bank is logged and the loop moves on to the next; other
            // exception types leave the method.
            int nmbrInserts = 0;
            foreach (BankParams bp in list)
            {
                try
                {
                    bool already_there = IsBankInDB(bp.org, bp.fid);

                    if (already_there) continue;

                    int retCde = InsertSingleBankTableEntry(bp);

                    if (retCde > -1)
                    {
                        nmbrInserts++;
                    }
                }
                catch (SqlServerDbException e)
                {

                    _logger.Info(e.Message);
                }

            }

            return nmbrInserts;
        }

        /// <summary>
        /// Inserts the bank only if its org and fid pair is not present, then looks up and returns
        /// the BankID for that pair. So the result is the id of the new or existing bank, or -1 if
        /// the lookup finds nothing.
        /// </summary>
        public int InsertSingleBankTableEntry(BankParams bp)
        {
            StringBuilder sb = new StringBuilder();

            int nmbrTblInserts = 1;

            bool already_there = IsBankInDB(bp.org, bp.fid);
            if (!already_there)
            {
                sb.Append("insert into Banks(OfxHomeID,Name,Address,State,City,ZipCode,Phone,OfxURL,OfxFail,");
                sb.Append("FID,Org,Routing,BrokerID,RqstFrmt,RplyFrmt, ProfileDate)");
                sb.Append("values(");
                sb.Append(FormStringforTblInsert(bp.institution_id) + COMMA);
                sb.Append(FormStringforTblInsert(bp.fi_name) + COMMA);
                sb.Append(FormStringforTblInsert(bp.address) + COMMA);
                sb.Append(FormStringforTblInsert(bp.state) + COMMA);
                sb.Append(FormStringforTblInsert(bp.city) + COMMA);
                sb.Append(FormStringforTblInsert(bp.zipcode) + COMMA);
                sb.Append(FormStringforTblInsert(bp.phone) + COMMA);
                sb.Append(FormStringforTblInsert(bp.ofxurl) + COMMA);
                sb.Append(FormStringforTblInsert(bp.ofxfail) + COMMA);
                sb.Append(FormStringforTblInsert(bp.fid) + COMMA);
                sb.Append(FormStringforTblInsert(bp.org) + COMMA);
                sb.Append(FormStringforTblInsert(bp.routing_nmbr) + COMMA);
                sb.Append(FormStringforTblInsert(bp.broker_id) + COMMA);
                sb.Append(FormStringforTblInsert(bp.rqstfrmt) + COMMA);
                sb.Append(FormStringforTblInsert(bp.replyfrmt) + COMMA);
                // ProfileDate is always written as NULL, because FormStringforTblInsert returns
                // the unquoted NULL for a null input.
                sb.Append(FormStringforTblInsert(null));
                sb.Append(")");

                // The return code of the insert is not read; the result comes from the GetBankID
                // lookup that follows.
                this.ExecuteSqlTransaction(sb.ToString());
            }


            int retCde = -1;

            if (nmbrTblInserts != 0)
            {
                retCde = GetBankID(bp.org, bp.fid);
            }


            return retCde;
        }



        /// <summary>
        /// Loads the current row first. Each null field in bp keeps the stored value, read from the
        /// row by its BankCols ordinal, so BankCols must match the column order of select * on
        /// Banks. Returns the ExecuteSqlTransaction result, or -1 and an info log when the BankID
        /// is not found.
        /// </summary>
        public int UpdateBankTable(BankParams bp)
        {

            string qry = "Select * from Banks where BankID = " + FormStringforTblInsert(bp.BankId.ToString());
            var row = this.getDbArray(qry);

            bool already_there = row.Length > 0 && !(row[0][0] == System.DBNull.Value);

            int retcode = -1;

            if (already_there)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("update Banks ");
                sb.Append("set ");

                // Example: if bp.fi_name is null and the stored Name is "First Bank", the
                // statement writes Name='First Bank' back unchanged. A stored DBNull casts to null
                // through as string and is written as NULL again.
                sb.Append("Name=" + FormStringforTblInsert(bp.fi_name ?? (row[0][(int)BankCols.NAME] as string)) + COMMA);

                sb.Append("Address=" + FormStringforTblInsert(bp.address ?? (row[0][(int)BankCols.ADDRESS] as string)) + COMMA);
                sb.Append("State = " + FormStringforTblInsert(bp.state ?? (row[0][(int)BankCols.STATE] as string)) + COMMA);
                sb.Append("City = " + FormStringforTblInsert(bp.city ?? (row[0][(int)BankCols.CITY] as string)) + COMMA);
                sb.Append("ZipCode = " + FormStringforTblInsert(bp.zipcode ?? (row[0][(int)BankCols.ZIPCODE] as string)) + COMMA);
                sb.Append("Phone = " + FormStringforTblInsert(bp.phone ?? (row[0][(int)BankCols.PHONE] as string)) + COMMA);

                sb.Append("Org = " + FormStringforTblInsert(bp.org ?? (row[0][(int)BankCols.ORG] as string)) + COMMA);
                sb.Append("FID = " + FormStringforTblInsert(bp.fid ?? (row[0][(int)BankCols.FID] as string)) + COMMA);

                //ofx section
                sb.Append("OfxURL = " + FormStringforTblInsert(bp.ofxurl ?? (row[0][(int)BankCols.OFXURL] as string)) + COMMA);
                // OfxFail has no fallback to the stored value, so a null bp.ofxfail writes NULL.
                sb.Append("OfxFail = " + FormStringforTblInsert(bp.ofxfail) + COMMA);
                sb.Append("Routing = " + FormStringforTblInsert(bp.routing_nmbr ?? (row[0][(int)BankCols.ROUTING] as string)) + COMMA);
                sb.Append("BrokerID = " + FormStringforTblInsert(bp.broker_id ?? (row[0][(int)BankCols.BROKERID] as string)) + COMMA);
                sb.Append("RqstFrmt = " + FormStringforTblInsert(bp.rqstfrmt ?? (row[0][(int)BankCols.RQSTFRMT] as string)) + COMMA);
                sb.Append("RplyFrmt = " + FormStringforTblInsert(bp.replyfrmt ?? (row[0][(int)BankCols.RPLYFRMT] as string)));

                sb.Append(" where BankID = " + FormStringforTblInsert(bp.BankId.ToString()));


                retcode = this.ExecuteSqlTransaction(sb.ToString());
            }
            else
            {
                _logger.Info(string.Format("Bank bankid={0} is not in the database",bp.BankId)); 
            }

            return retcode;
        }


        //--------------------------end Bank Table Query methods-----------

        //---------------- Balance Functions ------------------------------------

        public int InitializeBalance(AccountParams ap, Decimal balance, string transid_exclude, out DateTime lastbal_dt, out int updatedBal_rows)
        {

            // Starting from balance, the balance after the newest transaction, it walks the
            // account's transactions from newest to oldest. Each row is stored with the current
            // running value, and then that row's amount is subtracted. Example: balance 100,
            // newest amount 20, next amount 30: the newest row stores 100, the next row stores 80,
            // and the running value ends at 50. It returns 1 with DateTime.MinValue when the
            // account has no transactions, and returns 1 after the first update that changes no
            // row.
            _logger.Info("In DbManager InitializeBalance() for account: " + ap.AccntName);
            _logger.Info(String.Format("Initial balance={0}",balance));
            
            // Banking and CreditCard accounts use the BankTrnactns amount column; every other type
            // uses the InvstTrnactns total column and cash balance.
            bool usebanktrans = ap.AccntType == AccountType.Banking | ap.AccntType == AccountType.CreditCard;

            string qry = null;

            if (usebanktrans)
            {
                // Newest first, with trnsid breaking ties between transactions on the same date,
                // so the back-calculation always visits rows in the same order.
                qry = "select b.trnsid, t.Trnsdate, b.amount from " +
                              " transactions as t inner join banktrnactns as b on t.trnsid=b.trnsid and t.accountid = b.accountid " +
                              String.Format("where t.accountid={0} ", ap.AccountId) +
                              "order by TrnsDate desc, t.trnsid desc ";
            }
            else
            {
                qry = "select v.trnsid , t.Trnsdate,  v.total from " +
                             "transactions as t inner join InvstTrnactns as v on t.AccountID = v.AccountID and t.TrnsID = v.TrnsID " +
                             String.Format("where t.AccountID = {0}  ", ap.AccountId) +
                             "order by t.trnsdate desc, t.trnsid desc";
            }

            _logger.Debug("TransactionQry =  " + qry);

            object[][] transactions = this.getDbArray(qry);

            if (transactions.Length == 0)
            {
                _logger.Debug(
                    String.Format("No Db Entries for {0}; AccountID ={1}", ap.AccntName, ap.AccountId));
                
                lastbal_dt = DateTime.MinValue;
                updatedBal_rows = 0;
                return 1;
            }

            int retCde = 0;

            updatedBal_rows = 0;
            string upd_qry = null;
            string lastBalDate_str = null;
            decimal wrkbal = balance;

            //back calculate balance
            for (int i = 0; i < transactions.Length; i++)
            {
                // TrnsID is read as a string, and that string is used in the update and the
                // suppression check.
                string trnsid = (string)transactions[i][0];

                // Depending on the engine the date comes back as a DateTime or as text. Both are
                // turned into a _dateformat string so that ParseExact can read it at the end.
                if (transactions[i][1] is DateTime)
                {
                    lastBalDate_str = ((DateTime)transactions[i][1]).ToString(_dateformat);
                }

                else
                {
                    lastBalDate_str = (string)transactions[i][1];
                }

                if (usebanktrans)
                {
                    // InvariantCulture keeps '.' as the decimal separator in the SQL number
                    // whatever the machine locale is.
                    upd_qry = "Update banktrnactns " +
                                String.Format(CultureInfo.InvariantCulture, "set balance={0} ", wrkbal) +
                                String.Format("where trnsid='{0}' and AccountID={1}",
                                                EscapeApost(trnsid), ap.AccountId);
                }
                else
                {
                    upd_qry = "Update InvstTrnactns " +
                                String.Format(CultureInfo.InvariantCulture, "set cashbalance={0} ", wrkbal) +
                                String.Format("where trnsid='{0}' and AccountID={1}",
                                                EscapeApost(trnsid), ap.AccountId);
                }

                using DbCommand dbcomm = this.dbconn.CreateCommand();
                dbcomm.CommandText = upd_qry;

                // On a break, the output date stays at the row that failed, and rows after it keep
                // their old balance.
                if (dbcomm.ExecuteNonQuery() < 1)
                {
                    string err_msg = "Balance not updated for this row. " +
                                        String.Format("TransactioniD ={0}, AccountID = {1}",
                                                    trnsid, ap.AccountId);
                    _logger.Info(err_msg);
                    retCde = 1;
                    break;
                }

                // Suppressed transactions still get the current balance written, but their amount
                // is not subtracted and they are not counted in updatedBal_rows.
                if (!IgnoreTransaction(ap.AccountId, trnsid))
                {
                    decimal amt = Convert.ToDecimal(transactions[i][2]);
                    wrkbal = wrkbal - amt;
                    updatedBal_rows++;
                }

            }



            // lastBalDate_str is set on every pass before any break and the array is not empty
            // here, so this parses the date of the last row processed, which is the oldest row
            // when the loop completes.
            lastbal_dt = DateTime.ParseExact(lastBalDate_str, _dateformat, null);
            

            return retCde;
        }

        /// <summary>
        /// Carries the balance forward from the newest stored balance. Transactions dated on or
        /// after that balance's date that still have a null balance get a running sum, oldest
        /// first. Example: stored balance 50, then new amounts +10 and -5: those rows store 60 and
        /// 55, and endBalance is 55. Afterwards the stored value of the last row is read back, and
        /// a mismatch triggers a delete. Returns 1 with endBalance -1 when no balance has been
        /// stored yet.
        /// </summary>
        public int UpdateBalance(AccountParams ap, string transid_exclude, out decimal endBalance, out int updatedBal_rows)
        {
            _logger.Info("In DbManager UpdateBalance() for account: " + ap.AccntName);
            
            bool useBankTrans = ap.AccntType == AccountType.Banking | ap.AccntType == AccountType.CreditCard;

            // Gives an empty array when no transaction of the account has a balance, meaning
            // InitializeBalance has not filled it yet.
            object[][] dateANDbal = this.GetLatestTransactionBalanceAndDate(ap);

            if (dateANDbal.Length == 0)
            {
                _logger.Debug(String.Format("All Balance entries are NULL for {0}; AccountID ={1} ", ap.AccntName, ap.AccountId) +
                    Environment.NewLine + " Need to Initialize Balace for this account");
                
                endBalance = -1;

                updatedBal_rows = 0;
                return 1;
            }

            object obj_dt = dateANDbal[0][0];
            object obj_bal = dateANDbal[0][1];

            string lastBalDate_str = null;

            if (obj_dt is DateTime)
            {
                // This DateTime path formats as yyyyMMdd for the text comparison t.trnsdate>= in
                // the next query; text dates from the engine are used as they came.
                lastBalDate_str = ((DateTime)obj_dt).ToString("yyyyMMdd");
            }
            else
            {
                lastBalDate_str = (string)obj_dt;
            }

            // Boxed engine numbers such as double are converted, so the (decimal) unboxing of
            // obj_bal below works.
            if (!(obj_bal is decimal))
            {
                obj_bal = Convert.ToDecimal(obj_bal);
            }

            string debugmsg = string.Format("lastBalDate = {0}, lastBalance={1}",lastBalDate_str,obj_bal);
                    _logger.Debug(debugmsg);

            string qry = null;

            if (useBankTrans)
            {
                // Only rows still missing a balance are picked, from the last balanced date
                // onward, in ascending order so that the sum builds from oldest to newest.
                qry = "select t.trnsid,t.Trnsdate, b.amount, b.balance from " +
                                " transactions as t inner join banktrnactns as b on t.trnsid=b.trnsid and t.accountid = b.accountid " +
                                String.Format("where t.accountid={0} and b.balance is null and t.trnsdate>='{1}' ",
                                            ap.AccountId, lastBalDate_str) +
                                "order by t.TrnsDate asc, t.trnsid asc";
            }
            else//investment
            {
                qry = "select t.trnsid,t.Trnsdate, v.total,v.CashBalance from " +
                              "transactions as t inner join InvstTrnactns as v on t.AccountID = v.AccountID and t.TrnsID = v.TrnsID " +
                              String.Format("where t.accountid={0} and v.cashbalance is null and t.trnsdate>='{1}' ",
                                            ap.AccountId, lastBalDate_str) +
                              "order by t.TrnsDate asc, t.trnsid asc";
            }

            debugmsg = "newTransactionsQry=" + qry;
            _logger.Debug(debugmsg);

            object[][] newTransactions = getDbArray(qry);


            int retCde = 0;
            updatedBal_rows = 0;

            decimal wrkbal = (decimal)obj_bal;

            string lastReadTransId = null;
            foreach (object[] row in newTransactions)
            {
                lastReadTransId = (string)row[0];

                // A suppressed transaction is stored with the current running value, but its
                // amount does not change it.
                if (!IgnoreTransaction(ap.AccountId, lastReadTransId))
                {
                    decimal amt = Convert.ToDecimal(row[2]);
                    wrkbal = wrkbal + amt;
                }

                string upd_qry = null;

                if (useBankTrans)
                {
                    upd_qry = "Update banktrnactns " +
                                String.Format(CultureInfo.InvariantCulture, "set balance={0} ", wrkbal) +
                                String.Format("where trnsid='{0}' and AccountID={1}",
                                                EscapeApost(lastReadTransId), ap.AccountId);
                }
                else
                {
                    upd_qry = "Update InvstTrnactns " +
                                String.Format(CultureInfo.InvariantCulture, "set cashbalance={0} ", wrkbal) +
                                String.Format("where trnsid='{0}' and AccountID={1}",
                                                EscapeApost(lastReadTransId), ap.AccountId);
                }

                using DbCommand dbcomm = this.dbconn.CreateCommand();
                dbcomm.CommandText = upd_qry;

                int rowsaffected = dbcomm.ExecuteNonQuery();
                if (rowsaffected < 1)
                {
                    string ex_msg = "Balance not updated for this row. " +
                                        String.Format("TransactioniD ={0}, AccountID = {1}",
                                                    lastReadTransId, ap.AccountId);
                    // A row that cannot be updated throws here, unlike InitializeBalance, which
                    // logs the problem and returns 1.
                    throw new BankViewException(ex_msg);
                }

                updatedBal_rows += rowsaffected;

                
                //there should always be a last row for newTransactions
                if (row[1] is DateTime)
                {
                    DateTime dt1 = (DateTime)row[1];
                }
                else
                {
                    DateTime.Parse((string)row[1]);
                }

            }


            // endBalance is the stored balance plus the amounts of every non-suppressed new row;
            // with no new rows it equals the last stored balance.
            endBalance = wrkbal;

            
            debugmsg = string.Format("endBalance = {0}, updatedBal_rows={1}",endBalance,updatedBal_rows);
            _logger.Debug(debugmsg);

            // no new transaction to carry the balance to: the last stored balance stands
            if (lastReadTransId == null)
            {
                return retCde;
            }

            string checkBalQry = null;

            if (useBankTrans)
            {
                // Reads back what the database now holds as the balance of the last transaction
                // written in the loop.
                checkBalQry = "select t.trnsid, b.balance from " +
                              " transactions as t inner join banktrnactns as b on t.trnsid=b.trnsid and t.AccountID=b.AccountID " +
                              String.Format("where t.AccountID={0} ", ap.AccountId) +
                              "and t.trnsid='" + EscapeApost(lastReadTransId) + "' " +
                              "order by t.Trnsdate asc ";
            }
            else
            {
                checkBalQry = "select t.trnsid,v.CashBalance from " +
                             "transactions as t inner join InvstTrnactns as v on t.AccountID = v.AccountID and t.TrnsID = v.TrnsID " +
                             String.Format("where t.accountid={0} and t.trnsid='{1}'  ",
                                            ap.AccountId, EscapeApost(lastReadTransId)) +
                             "order by t.TrnsDate asc";

            }


            debugmsg = "checkBalQry=" + checkBalQry;
            _logger.Debug(debugmsg);

            object[][] checkBalTbl = this.getDbArray(checkBalQry);

            decimal dbendbal_checkval = default(decimal);

            // The engine may return the balance as decimal or as another numeric type; both become
            // decimal for the comparison.
            if (checkBalTbl[0][1] is decimal)
            {
                dbendbal_checkval = (decimal)checkBalTbl[0][1];
            }
            else
            {
                dbendbal_checkval = Convert.ToDecimal(checkBalTbl[0][1]);
            }

            // On a mismatch, every Transactions row of the account dated strictly after the last
            // balanced date is deleted, and the method returns 1. Rows on that same date are kept.
            if (dbendbal_checkval != endBalance)
            {
                string delTrans = String.Format("delete from Transactions where accountid={0} ", ap.AccountId) +
                                    "and trnsdate>'" + lastBalDate_str + "'";
                int nmbrTransDel = this.ExecuteSqlTransaction(delTrans);

                string cerr_msg = "Final balance in DB doesn't match with calculated balance. " +
                                    String.Format("Db balance = {0}, Calc balance={1}", dbendbal_checkval, endBalance) +
                                    String.Format("Deleting transactions. Number of transactions deleted = {0}", nmbrTransDel);
                _logger.Info(cerr_msg);
                retCde = 1;
            }


            return retCde;
        }

        /// <summary>
        /// Returns at most one row of (TrnsDate, balance): the newest transaction with a non-null
        /// balance, newest date first and then highest trnsid. The array is empty when there is
        /// none.
        /// </summary>
        public object[][] GetLatestTransactionBalanceAndDate(AccountParams ap)
        {
            bool useBankTrans = ap.AccntType == AccountType.Banking | ap.AccntType == AccountType.CreditCard;

            string qry = null;

            if (useBankTrans)
            {
                qry = "select t.Trnsdate, b.balance from " +
                              " transactions as t inner join banktrnactns as b on t.trnsid=b.trnsid and t.accountid = b.accountid " +
                              String.Format("where t.accountid={0} and balance is not null ", ap.AccountId) +
                              "order by TrnsDate desc, t.trnsid desc ";
            }
            else
            {
                qry = "select t.Trnsdate, v.CashBalance from " +
                             "transactions as t inner join InvstTrnactns as v on t.AccountID = v.AccountID and t.TrnsID = v.TrnsID " +
                             String.Format("where t.AccountID = {0} and v.cashbalance is not null ", ap.AccountId) +
                             "order by t.trnsdate desc, t.trnsid desc";

            }


            // The row limit is added by the subclass because each engine writes it differently.
            qry = AddRowLimitToSelectQry(qry, 1);

            
            string dglg = "pastBalanceQry=" + qry;
            _logger.Debug(dglg);

            object[][] pastBalTbl = this.getDbArray(qry);

            return pastBalTbl;

        }


        //-----------------------------------------------------
        //--------------------Queries -------------------------
        //-----------------------------------------------------

        public DataTable GetStartingShareBalanceTable()
        {
            // Lists each starting share balance with its account, first transaction and security.
            // The joins are inner joins, so an entry whose first transaction, investment detail or
            // security row is missing does not appear.
            StringBuilder sb = new StringBuilder();
            sb.Append("select a.Accnt_Name, t.TrnsDate, t.TrsnType,s.SecurityType,s.Ticker, b.IsFirstTrnsIdInit, b.StartingShares, ");
            sb.Append("b.AccountID, b.SecID, b.SecIdType ");
            sb.Append("from StartingShareBalance as b ");
            sb.Append("inner join Transactions as t on b.FirstTrnsID = t.TrnsID and t.AccountID=b.AccountID ");
            sb.Append("inner join Accounts as a on a.AccountID = t.AccountID  ");
            sb.Append("inner join InvstTrnactns as v on v.TrnsID = t.TrnsID and t.AccountID = v.AccountID ");
            sb.Append("inner join Securities as s on s.SecID=v.SecID and s.SecIDType = v.SecIDType ");
            sb.Append("order by a.Accnt_Name, t.TrnsDate desc, s.Ticker desc ");

            string qry = sb.ToString();
            return this.getDbTable(qry);

        }

        /// <summary>
        /// The only statement here sent with parameters instead of literal text. It runs on dbconn
        /// directly and returns the number of rows it changed.
        /// </summary>
        public int UpdateStartingShares(int accountId, string secId, string secIdType, decimal startingShares)
        {
            using DbCommand dbcomm = this.dbconn.CreateCommand();
            dbcomm.CommandText = "update StartingShareBalance set StartingShares = @shares " +
                                 "where AccountID = @accountid and SecID = @secid and SecIdType = @secidtype";
            // Pairs each placeholder name with its value; the placeholders are named in the same
            // @name form used in the command text.
            foreach (var (name, value) in new (string, object)[] { ("@shares", startingShares), ("@accountid", accountId),
                                                                   ("@secid", secId), ("@secidtype", secIdType) })
            {
                DbParameter param = dbcomm.CreateParameter();
                param.ParameterName = name;
                param.Value = value;
                dbcomm.Parameters.Add(param);
            }
            return dbcomm.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks up the no_balance suppression entries configured for the account. Only the second
        /// value of the first entry is used, as a prefix. The database evaluates a LIKE: prefix
        /// "ABC" matches transaction id "ABC123". Returns false when there is no entry. It runs one
        /// query per call, so the balance loops query once per transaction.
        /// </summary>
        private bool IgnoreTransaction(int accountId, string transactionId)
        {
            bool retval = false;
            var suppressList = Config.TransactionSuppress.GetTransactionSupressVals(accountId, TransSuprsAttribs.no_balance);

            if (suppressList != null)
            {
                string joint_tokens = suppressList[0][1];
                // Both sides have their apostrophes doubled; % and _ inside the prefix still act
                // as LIKE wildcards.
                string likeCond = String.Format("'{0}' like '{1}'", EscapeApost(transactionId), EscapeApost(joint_tokens) + "%");
                var qry = "select case when " + likeCond + " then 1 else 0 end";

                retval = this.ReturnValFromQuery<int>(qry) == 1;

            }

            if (retval)
            {
                _logger.Debug(String.Format("Ignoring Transaction {0} from AccountID= {1} ", transactionId, accountId));
            }

            return retval;
        }

        /// <summary>
        /// Returns the distinct non-null tickers from investment transactions, limited to the
        /// listed accounts when tp has a non-empty account list; a null tp or an empty list means
        /// all accounts.
        /// </summary>
        public DataTable GetTickers(TransactnSetParams tp)
        {
            StringBuilder acnts_list = null;
            if (tp?.listAccountID != null)
            {
                if (tp.listAccountID.Count > 0)
                {
                    acnts_list = new StringBuilder();

                    acnts_list.Append("( ");

                    foreach (int acntid in tp.listAccountID)
                    {
                        acnts_list.Append(acntid.ToString() + ",");
                    }

                    // Drops the last comma, so ids 3 and 7 give "( 3,7 )", unquoted.
                    acnts_list.Remove(acnts_list.Length - 1, 1);

                    acnts_list.Append(" )");

                }
            }


            StringBuilder tickers_qry = new StringBuilder();
            tickers_qry.Append("select distinct c.ticker as ticker from ");
            tickers_qry.Append("InvstTrnactns as v inner join Securities as c ");
            tickers_qry.Append("on v.SecID = c.SecID and v.SecIDType = c.SecIDType ");
            tickers_qry.Append("where ");

            if (acnts_list != null)
            {
                tickers_qry.Append("v.AccountID in " + acnts_list.ToString());
                // The list ends with " )", so "and " follows it with a space in between.
                tickers_qry.Append("and ");
            }
            tickers_qry.Append("c.Ticker is not null ");
            tickers_qry.Append("order by  c.ticker ");

            return this.getDbTable(tickers_qry.ToString());

        }

        /// <summary>
        /// Builds one transaction listing for several accounts and returns it, with the sum of its
        /// amounts in sum. The select list is recorded by its start and end offsets so that the
        /// same from/where text can be reused in a second query that sums b.Amount or v.Total. sum
        /// is -1 when no rows match, because SQL SUM over nothing is NULL.
        /// </summary>
        public DataTable GetFinancialTrsactnsMltplAccnts(TransactnSetParams trnsprms,out decimal sum)
        {
            StringBuilder qry = new StringBuilder();

            string accnts_csv = null;

            string trnsacntypes_csv = null;
            string tickers_csv = null;

            string startdate_str = null;
            string enddate_str = null;
            string dummy_fill = "-";
            //varies per sql server
            string replacenull_func_nm = this.GetNullChooseFunctionName();

            // ?. with > 0 is false for a null list, so a null or empty list adds no filter.
            if (trnsprms.listAccountID?.Count > 0)
                accnts_csv = this.FormStringFromListForTBlInsert(trnsprms.listAccountID);

            if (trnsprms.listTransTyps?.Count > 0)
                trnsacntypes_csv = FormStringFromListForTBlInsert(trnsprms.listTransTyps);

            if (trnsprms.listTickers?.Count > 0)
                tickers_csv = FormStringFromListForTBlInsert(trnsprms.listTickers);

            // A null date gives the unquoted NULL; it is only appended when the matching date is
            // set.
            startdate_str = this.FormStringforTblInsert(trnsprms.StartDT?.ToString(this._dateformat));
            enddate_str = this.FormStringforTblInsert(trnsprms.EndDT?.ToString(this._dateformat));

            // The builder is still empty here, so this offset is 0 and qrystrpt1 below is an empty
            // string.
            int posSumSelectBegin = qry.Length;

            qry.Append(" select a.Accnt_Name as 'Account',");
            qry.Append(" t.TrnsID,");
            qry.Append(" t.AccountID,");
            qry.Append(" t.TrnsDate as 'Date',");

            string sumfield;

            if (trnsprms.AccountType != AccountType.Investment)
            {
                // Description uses the payee name, else the memo, else "-".
                qry.Append(" " + replacenull_func_nm + "(b.Name, " + replacenull_func_nm + "(t.Memo, '" + dummy_fill + "')) as 'Description',");
                qry.Append(" t.TrsnType as 'Transaction Type',");
                qry.Append(" b.Amount as 'Amount',");
                qry.Append(" " + replacenull_func_nm + "(b.CheckNum, '" + dummy_fill + "') as 'Check Nmbr',");
                qry.Append(" b.Balance as 'Balance' ");

                 sumfield = "b.Amount";
            }
            else
            {
                qry.Append(" " + replacenull_func_nm + "(c.Name, " + replacenull_func_nm + "(c.SecurityType, '" + dummy_fill + "')) as 'Investment',");
                qry.Append(" " + replacenull_func_nm + "(c.Ticker, '" + dummy_fill + "') as 'Ticker',");
                qry.Append(" " + replacenull_func_nm + "(c.SecurityType, '" + dummy_fill + "') as 'Security Type',");
                qry.Append(" t.TrsnType as 'Transaction Type',");
                qry.Append(" v.Unit_Price  as 'Unit Price',");
                qry.Append(" v.Units as 'Units',");
                qry.Append(" v.Total as 'Total',");
                qry.Append(" v.Commission as 'Commission',");
                qry.Append(" v.Fees as 'Fees',");
                qry.Append(" v.CashBalance as 'Cash Balance' ");

                sumfield = "v.Total";
            }



            // End of the select list; everything from here to the sort clause is the from/where
            // text reused by the sum query.
            int posSumSelectEnd = qry.Length;


            qry.Append(" from Transactions as t");

            if (trnsprms.AccountType != AccountType.Investment)
                qry.Append(" inner join BankTrnactns as b on (t.AccountID = b.AccountID and t.TrnsID = b.TrnsID)");
            else
            {

                qry.Append(" inner join InvstTrnactns as v on (t.AccountID = v.AccountID and t.TrnsID = v.TrnsID)");
                qry.Append(" inner join Securities as c on (v.SecID = c.SecID and v.SecIDType = c.SecIDType)");
            }



            qry.Append(" inner join Accounts as a on t.AccountID = a.AccountID");
            qry.Append(" inner join Banks as k on k.BankID = a.BankID");

            // The filters that follow each start with " and ", so they attach to this where
            // clause.
            if (accnts_csv != null)
            {
                qry.Append(" where t.AccountID in ( ");
                qry.Append(accnts_csv);
                qry.Append(")");
            }

            if (trnsacntypes_csv != null)
            {
                qry.Append(" and t.TrsnType in ( ");
                qry.Append(trnsacntypes_csv);
                qry.Append(")");
            }

            if (trnsprms.StartDT != null)
                qry.Append(" and t.TrnsDate>=" + startdate_str);

            if (trnsprms.EndDT != null)
                qry.Append(" and t.TrnsDate<=" + enddate_str);

            if (!String.IsNullOrEmpty(trnsprms.MatchTokens))
            {
                // The match text is trimmed, its apostrophes are doubled, and it is searched as a
                // substring of the name or the memo.
                string match_str = EscapeApost(trnsprms.MatchTokens.Trim());
                string matchflds = trnsprms.AccountType != AccountType.Investment ?
                                                            "b.Name" : "c.Name";

                qry.Append(" and (" + matchflds + " like " + "'%" + match_str + "%' or t.Memo like '%" + match_str + "%')");
            }

            // The range is inclusive at both ends, and the MinAmount and MaxAmount numbers use
            // InvariantCulture so they keep '.' decimals.
            if (trnsprms.MaxAmount != null)
            {
                string AmountField = trnsprms.AccountType != AccountType.Investment ?
                                                        "b.Amount" : "v.Total";
                qry.Append(" and " + AmountField + " between " +
                            trnsprms.MinAmount?.ToString(CultureInfo.InvariantCulture) + " and " + trnsprms.MaxAmount?.ToString(CultureInfo.InvariantCulture));
            }


            // The ticker filter applies only to investment listings, since only those join
            // Securities as c.
            if (!String.IsNullOrEmpty(tickers_csv) & trnsprms.AccountType == AccountType.Investment)
            {
                qry.Append(" and c.Ticker in ( ");
                qry.Append(tickers_csv);
                qry.Append(")");
            }

            // Kept in its own variable so its length can be cut off the end of the sum query.
            string sort_append = " order by t.TrnsDate desc, t.TrnsID desc";

            qry.Append(sort_append);

            string qry_str = qry.ToString();
            DataTable dt1 = this.getDbTable(qry_str);
            dt1 = this.NormalizeTableColTypes(dt1);
            string qrystrpt1 = qry.ToString(0, posSumSelectBegin);
            // Takes the text from the end of the select list up to the sort clause. Example: total
            // length 500, select list ending at 300, sort clause of 40 characters: this reads 160
            // characters starting at 300.
            string qrystrpt2 = qry.ToString(posSumSelectEnd, (qry.Length - posSumSelectEnd - sort_append.Length));

            string sum_qry_str = qrystrpt1 + 
                                " select sum("+ sumfield + ") " + qrystrpt2;

            var sumRow = this.getDbArray(sum_qry_str);
            // DBNull means no rows matched, which gives the -1 result.
            sum = sumRow[0][0] is DBNull ? -1 : Convert.ToDecimal(sumRow[0][0]);



            return dt1;
        }

        public DataTable GetTrnsactnColValues(TransactionCols col_enum, AccountType at)
        {
            // Default form: excludes empty values, applies the account-type filter, and has no
            // account list.
            return this.GetTrnsactnColValues(col_enum, false, at, null);
        }

        /// <summary>
        /// Returns the distinct values of one Transactions column. Optional filters exclude empty
        /// values, keep only the listed account ids and restrict the account type. Conditions are
        /// joined with " and ", and the trailing one is removed at the end.
        /// </summary>
        public DataTable GetTrnsactnColValues(TransactionCols col_enum, bool allowNulls, AccountType at, List<int> accountid_list)
        {
            string selectcol = null;

            switch (col_enum)
            {

                case TransactionCols.MEMO:
                    selectcol = "Memo";
                    break;
                case TransactionCols.ACCOUNT_ID:
                    selectcol = "AccountID";
                    break;
                case TransactionCols.TRNSDATE:
                    selectcol = "TrnsDate";
                    break;
                case TransactionCols.TRNSID:
                    selectcol = "TrnsID";
                    break;
                case TransactionCols.TRNSTYPE:
                    selectcol = "TrsnType";
                    break;

            }

            string logicalOp = " and ";

            string acc_type_cond = null;

            switch (at)
            {
                case AccountType.Banking:
                case AccountType.CreditCard:
                case AccountType.Investment:
                    acc_type_cond = " ( Accnt_Type= " + FormStringforTblInsert(at.ToString()) + ") ";
                    break;
                case AccountType.B_AND_CC:
                    acc_type_cond = " ( Not (Accnt_Type= " + FormStringforTblInsert(AccountType.Investment.ToString()) + ") )";
                    break;
                case AccountType.ALL:
                    break;
            }


            string where_end_cond = null;

            if (accountid_list != null)
            {
                if (accountid_list.Count > 0)
                {
                    StringBuilder sb1 = new StringBuilder();
                    sb1.Append(" t.AccountID in ( ");

                    foreach (int it in accountid_list)
                    {
                        // Account ids are quoted as text literals here, unlike GetTickers, which
                        // appends them as bare numbers.
                        string it_str = FormStringforTblInsert(it.ToString()) + ",";
                        sb1.Append(it_str);
                    }
                    sb1.Remove(sb1.Length - 1, 1);
                    sb1.Append(" )");

                    where_end_cond = sb1.ToString();
                }

            }


            bool oharecond = !string.IsNullOrEmpty(where_end_cond);
            bool acotypecond = acc_type_cond is null ? false : true;

            bool hasCond = false;

            StringBuilder sb = new StringBuilder();
            sb.Append("select distinct " + selectcol);

            sb.Append(" from Transactions as t inner join Accounts as a on t.AccountID=a.AccountID ");

            // A where clause is written only when at least one condition will follow it.
            if (allowNulls == true && oharecond == false && acotypecond == false)
            { }
            else
            {
                sb.Append(" where ");
                hasCond = true;
            }

            if (!allowNulls)
            {
                // Under SQL comparison rules, NULL = '' is unknown and Not unknown is still
                // unknown, so this drops NULL values as well as empty strings.
                sb.Append(" Not " + selectcol + " = ''" + logicalOp);
            }

            if (oharecond)
            {
                sb.Append(where_end_cond + logicalOp);

            }

            if (acotypecond)
            {
                sb.Append(acc_type_cond + logicalOp);

            }

            if (hasCond)
            {
                // Cuts the trailing " and " left by the last condition.
                sb.Remove((sb.Length - logicalOp.Length), logicalOp.Length);
            }

            string qry = sb.ToString();
            return this.getDbTable(qry);
        }

        //------------------ Insert Transactions  -------------------------

        public int InsertFinancialTrsnactns(AccountParams ap, List<Transaction> listTrns)
        {
            // Builds two multi-row inserts, one for Transactions and one for the detail table
            // chosen by account type, skipping transactions whose AccountID and TrnsID are already
            // stored. Both are sent in one ExecuteSqlTransaction call, separated by semicolons.
            // Items are cast to InvsTransaction or BankTransaction according to the account type,
            // so a mismatched item throws InvalidCastException. Returns the number of transactions
            // inserted, 0 when none are new, and -1 when the execution fails.
            _logger.Debug("In InsertFinancialTrsnactns. Processing for: " + ap.AccntName);
            DateTime lastDt = DateTime.MinValue;

            StringBuilder transSql = new StringBuilder();
            StringBuilder transValueSql = new StringBuilder();

            string insert_trns_tmplt = "insert into Transactions(TrnsID,TrnsDate,TrsnType,Memo, AccountID) values";
            string insert_banktrns_tmplt = "insert into BankTrnactns(Amount,Name,CheckNum, AccountID, TrnsID) values";
            string insert_invstrns_tmplt = "insert into InvstTrnactns(SecID,SecIdType,Units,Unit_Price,Commission,Fees,Total,SubAccntFund, SubAccntSec,AccountID, TrnsID) values";


            transSql.Append(insert_trns_tmplt);

            if (ap.AccntType == AccountType.Investment)
            {
                transValueSql.Append(insert_invstrns_tmplt);
            }
            else
            {
                transValueSql.Append(insert_banktrns_tmplt);
            }

            int nmbrTrnsRows = 0;
            for (int i = 0; i < listTrns.Count; i++)
            {
                Transaction trns = listTrns[i];

                //find last date
                lastDt = lastDt < trns.trans_date ? trns.trans_date : lastDt;

                //Insert Transactions, check if they are already there
                string qry = "select count(*) from Transactions where AccountID = " + ap.AccountId + " and TrnsID= " +
                                FormStringforTblInsert(trns.trans_id);

                // The check looks only at the database and nothing is written until the end, so
                // two items with the same id in listTrns both pass it.
                bool already_there = RowInDB(qry);

                if (!already_there)
                {
                    // The i-th tuple of each statement comes from the same transaction, so the two
                    // inserts line up row for row.
                    transSql.Append(this.TransValueStmt(trns));

                    if (ap.AccntType == AccountType.Investment)
                    {
                        transValueSql.Append(this.InvestTransValuesStmt((InvsTransaction)trns));
                    }
                    else
                    {
                        transValueSql.Append(this.BankTransValuesStmt((BankTransaction)trns));
                    }

                    transSql.Append(",");

                    transValueSql.Append(",");

                    nmbrTrnsRows++;
                }

            }

            //nothing to insert
            if (transValueSql.Length == 0)
            {

                _logger.Info("All Transactions already in DB");
                return 0;
            }

            int retCode = 0;
            if (nmbrTrnsRows > 0)
            {
                // Strips surrounding whitespace and the trailing comma left after the last values
                // tuple.
                string tcostr1 = RemoveEndCharcter(transSql.ToString(), ',');
                string tcostr2 = RemoveEndCharcter(transValueSql.ToString(), ',');

                string comboqry = tcostr1 + ";  " + tcostr2 + "; ";


                // both statements change a row per transaction; count the transactions once
                retCode = ExecuteSqlTransaction(comboqry) < 0 ? -1 : nmbrTrnsRows;

            }


            return retCode;
        }

        /// <summary>
        /// Adds only securities whose SecID and SecIdType pair is not stored yet, as one multi-row
        /// insert. Returns the ExecuteSqlTransaction result, or 0 when every security is already
        /// present.
        /// </summary>
        public int InsertSecurities(List<SecurityInfo> listSi)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("insert into Securities");
            sb.Append("(");
            sb.Append("SecID,SecIdType,SecurityType,");
            sb.Append("Name,Ticker");
            sb.Append(")");
            sb.Append(" values ");

            StringBuilder checkqrysb = new StringBuilder();


            int nmbrNewSecurityEntries = 0;
            foreach (SecurityInfo si in listSi)
            {
                checkqrysb.Append("select count(*) from Securities where SecID = ");
                checkqrysb.Append(FormStringforTblInsert(si.secid));
                checkqrysb.Append("and SecIdType=");
                checkqrysb.Append(FormStringforTblInsert(si.secid_type));

                bool already_there = RowInDB(checkqrysb.ToString());

                if (!already_there)
                {
                    nmbrNewSecurityEntries++;
                    sb.Append(SecurityInsertValueStmt(si) + ",");
                }
                // The same builder is reused for each security's existence check, so it is emptied
                // after every pass.
                checkqrysb.Clear();

            }

            int retCde = 0;


            if (nmbrNewSecurityEntries > 0)
            {
                string comboqry = RemoveEndCharcter(sb.ToString(), ',');

                retCde = ExecuteSqlTransaction(comboqry);

            }


            return retCde;
        }



        //-----------------------------------------------------------------
        //-------------------------Data Row construction Methods ----------
        //-----------------------------------------------------------------

        protected string TransValueStmt(Transaction trns)
        {
            // Values follow the column order of the Transactions insert: TrnsID, TrnsDate in
            // _dateformat, TrsnType, Memo, AccountID. AccountID is written as a quoted literal.
            StringBuilder sb = new StringBuilder();

            sb.Append("(");

            sb.Append(FormStringforTblInsert(trns.trans_id) + COMMA);

            sb.Append(FormStringforTblInsert(trns.trans_date.ToString(this._dateformat)) + COMMA);

            sb.Append(FormStringforTblInsert(trns.trans_type) + COMMA);

            sb.Append(FormStringforTblInsert(trns.memo) + COMMA);

            sb.Append(FormStringforTblInsert(trns.AccountId.ToString()));

            sb.Append(")");

            return sb.ToString();
        }

        protected string BankTransValuesStmt(BankTransaction bnktrns)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("(");

            // The amount is a bare number in invariant culture, while every other value is quoted
            // or NULL.
            sb.Append(bnktrns.amount.ToString(CultureInfo.InvariantCulture) + COMMA);

            sb.Append(FormStringforTblInsert(bnktrns.name) + COMMA);

            sb.Append(FormStringforTblInsert(bnktrns.check_nmbr) + COMMA);

            sb.Append(FormStringforTblInsert(bnktrns.AccountId.ToString()) + COMMA);

            sb.Append(FormStringforTblInsert(bnktrns.trans_id));

            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Values follow the Securities insert order: SecID, SecIdType, SecurityType, Name, Ticker.
        /// </summary>
        private string SecurityInsertValueStmt(SecurityInfo si)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("(");

            sb.Append(FormStringforTblInsert(si.secid) + COMMA);

            sb.Append(FormStringforTblInsert(si.secid_type) + COMMA);

            sb.Append(FormStringforTblInsert(si.security_type) + COMMA);

            sb.Append(FormStringforTblInsert(si.name) + COMMA);

            sb.Append(FormStringforTblInsert(si.ticker));

            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Values follow the InvstTrnactns insert order. The five numbers are bare
        /// invariant-culture literals and the ids are quoted; the cash balance is left out and
        /// later filled by the balance methods.
        /// </summary>
        protected string InvestTransValuesStmt(InvsTransaction invstrns)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("(");

            sb.Append(FormStringforTblInsert(invstrns.si.secid) + COMMA);

            sb.Append(FormStringforTblInsert(invstrns.si.secid_type) + COMMA);

            sb.Append(invstrns.units.ToString(CultureInfo.InvariantCulture) + COMMA);

            sb.Append(invstrns.unit_price.ToString(CultureInfo.InvariantCulture) + COMMA);

            sb.Append(invstrns.commission.ToString(CultureInfo.InvariantCulture) + COMMA);

            sb.Append(invstrns.fees.ToString(CultureInfo.InvariantCulture) + COMMA);

            sb.Append(invstrns.total.ToString(CultureInfo.InvariantCulture) + COMMA);

            sb.Append(FormStringforTblInsert(invstrns.subaccntfund) + COMMA);

            sb.Append(FormStringforTblInsert(invstrns.subaccntsec) + COMMA);

            sb.Append(FormStringforTblInsert(invstrns.AccountId.ToString()) + COMMA);

            sb.Append(FormStringforTblInsert(invstrns.trans_id));

            sb.Append(")");

            return sb.ToString();
        }

        //------------------------------------------------------
        //------------------ Database access primatives  --------
        //-----------------------------------------------------
        //String Methods

        protected int ExecuteSqlCommand(string ctext, DbTransaction sqlTrans)
        {
            // Plain-text overload: passes the transaction through and no parameters.
            return ExecuteSqlCommand(ctext, CommandType.Text, sqlTrans, null);
        }

        /// <summary>
        /// Turns each DataRow into its ItemArray, so callers index results as [row][column]; a
        /// query with no rows gives an empty array.
        /// </summary>
        protected object[][] getDbArray(string qry, DbTransaction sqlTrans = null)
        {
            DataRowCollection drcol = this.getDbTable(qry, sqlTrans).Rows;

            object[][] obj_arry = new object[drcol.Count][];

            for (int i = 0; i < drcol.Count; i++)
            {
                obj_arry[i] = drcol[i].ItemArray;
            }

            return obj_arry;
        }

        protected T ReturnValFromQuery<T>(string qry)
        {
            var tbl = this.getDbArray(qry);
            var rw = ReturnValFromDataArray<T>(tbl);
            return rw;
        }

        /// <summary>
        /// Returns the first column of the first row. If there is no row or the value is DBNull, it
        /// returns -1 for value types and null for reference types. The boxed -1 unboxes only to
        /// int, which is the type every caller here asks for. Convert.ChangeType turns, for
        /// example, a long id 5 into int 5.
        /// </summary>
        protected T ReturnValFromDataArray<T>(object[][] data)
        {
            int len = data.GetLength(0);
            var retval = default(T);

            if (typeof(T).IsValueType) retval = (T)(object)(-1);

            if (len > 0 && !(data[0][0] is DBNull))
            {
                retval = (T)Convert.ChangeType(data[0][0], typeof(T));
            }

            return retval;
        }

        /// <summary>
        /// Expects a select count(*) query and is true when the count is above zero; it reads
        /// [0][0], so the query must return a row.
        /// </summary>
        protected bool RowInDB(String checkqry)
        {

            return Convert.ToInt32(getDbArray(checkqry)[0][0]) > 0;

        }


        /// <summary>
        /// Null or empty input becomes the unquoted NULL. Otherwise the value is trimmed,
        /// apostrophes are doubled and the result is quoted: " O'Neil " becomes 'O''Neil'. Trimming
        /// happens after the empty check, so "   " becomes '' and not NULL.
        /// </summary>
        protected string FormStringforTblInsert(string s)
        {
            string ss = null;

            if (string.IsNullOrEmpty(s))
            {
                ss = "NULL";
            }
            else
            {
                s = s.Trim();

                s = EscapeApost(s);

                ss = "'" + s + "'";
            }
            return ss;
        }

        private string EscapeApost(string s)
        {
            // Doubles each apostrophe; a null input returns null.
            return s?.Replace("'", "''");
        }

        /// <summary>
        /// Quotes each item's ToString through FormStringforTblInsert, so [3, 7] becomes '3','7'.
        /// The list must not be empty: with no items, sb.Length - 1 is -1 and Remove throws
        /// ArgumentOutOfRangeException. GetFinancialTrsactnsMltplAccnts checks Count &gt; 0 before
        /// calling.
        /// </summary>
        protected string FormStringFromListForTBlInsert<T>(List<T> list)
        {

            StringBuilder sb = new StringBuilder();


            foreach (T ss in list)
            {
                string l = FormStringforTblInsert(ss.ToString()) + COMMA;
                sb.Append(l);
            }

            sb.Remove(sb.Length - 1, 1);


            return sb.ToString();
        }

        /// <summary>
        /// Trims whitespace first, then every trailing occurrence of c, so "(a),(b), " becomes
        /// "(a),(b)".
        /// </summary>
        private string RemoveEndCharcter(string s, char c)
        {

            s = s.Trim();
            s = s.TrimEnd(c);
            return s;

        }

    }
}
