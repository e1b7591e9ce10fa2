/*
 * Tests the transaction queries behind the control panel filters, balance initialisation and
 * repair, and transaction suppression, on accounts loaded from the test OFX files. Bank builds a
 * query the way the filter view model does and lets a test adjust it before running. Each
 * LoadedAccount call creates its own bank and account, so the account id lists keep other tests'
 * rows out. The suppression test edits the shared Config.TransactionSuppress and restores the
 * original in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Bridezo.BankView.Tests
{
    /// <summary>Transaction views (job 4), balances (job 8) and suppression (job 12).</summary>
    [Collection("BankView")]
    public class ViewAndBalanceTests
    {
        /// <summary>
        /// Gives access to DataFolder, where the suppression test writes and edits
        /// BankViewConfig.xml.
        /// </summary>
        private readonly BankViewFixture _fx;

        public ViewAndBalanceTests(BankViewFixture fx) { _fx = fx; }

        /// <summary>
        /// Reads the TrnsID column in row order, so the tests can compare which rows came back and
        /// in what order.
        /// </summary>
        private static string[] Ids(DataTable dt) => dt.Rows.Cast<DataRow>().Select(r => (string)r["TrnsID"]).ToArray();

        private static DataTable Bank(List<int> accounts, out decimal sum, Action<TransactnSetParams> set = null)
        {
            // as TransactionFilterViewModel.GetSelectedTransactionsDataView builds them
            var tp = new TransactnSetParams { AccountType = AccountType.B_AND_CC, listAccountID = accounts,
                listTransTyps = new List<string> { "DEBIT", "DEP", "CHECK", "CREDIT" } };
            // The optional callback can narrow dates, amounts, types or text before the query
            // runs.
            set?.Invoke(tp);
            return DbManager.TheObject.GetFinancialTrsactnsMltplAccnts(tp, out sum);
        }

        [Fact]
        public void ControlPanelFiltersSelectRowsAndSum()
        {
            AccountParams bank = Helpers.LoadedAccount("bank.ofx", AccountType.Banking, 1204.30m);
            AccountParams cc = Helpers.LoadedAccount("creditcard.ofx", AccountType.CreditCard, -20m);
            var both = new List<int> { bank.AccountId, cc.AccountId };

            DataTable dt = Bank(both, out decimal sum);
            // Rows from both accounts are merged into one list, newest first.
            Assert.Equal(new[] { "B3", "C2", "B2", "C1", "B1" }, Ids(dt));
            // The sum adds both accounts: 1204.30 from the bank rows plus -20 from the card rows
            // gives 1184.30.
            Assert.Equal(1184.30m, sum);
            // the rows carry their account id, which the transaction row's context menu reads
            Assert.Equal(new[] { "Account", "TrnsID", "AccountID", "sDate", "Description", "Transaction Type", "Amount", "Check Nmbr", "Balance", "Date" },
                dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new DateTime(2026, 11, 20), dt.Rows[0]["Date"]);
            // SQLite returns integers as Int64, so the id is compared as a long.
            Assert.Equal((long)bank.AccountId, dt.Rows[0]["AccountID"]);
            Assert.Equal("BOOK SHOP", dt.Rows[1]["Description"]);

            // Card rows only: -30 + 10 = -20.
            Assert.Equal(new[] { "C2", "C1" }, Ids(Bank(new List<int> { cc.AccountId }, out sum)));
            Assert.Equal(-20m, sum);
            Assert.Equal(new[] { "B3" }, Ids(Bank(both, out sum, tp => tp.listTransTyps = new List<string> { "CHECK" })));
            Assert.Equal(new[] { "C2", "B2" }, Ids(Bank(both, out sum, tp => { tp.StartDT = new DateTime(2026, 11, 5); tp.EndDT = new DateTime(2026, 11, 15); })));
            // Within the date range, C2 (10) and B2 (1500) give 1510.
            Assert.Equal(1510m, sum);
            // the view model leaves an open bound at the decimal limit
            Assert.Equal(new[] { "C1", "B1" }, Ids(Bank(both, out sum, tp => { tp.MinAmount = -50m; tp.MaxAmount = 0m; })));
            // Under a culture whose decimal separator is a comma, the bounds -50.5 to -40.5 still
            // select only B1 (-45.20).
            Assert.Equal(new[] { "B1" }, Ids(Helpers.InCulture("de-DE", () => Bank(both, out sum, tp => { tp.MinAmount = -50.5m; tp.MaxAmount = -40.5m; }))));
            // B2 (1500) is the only amount of at least 100.
            Assert.Equal(new[] { "B2" }, Ids(Bank(both, out sum, tp => { tp.MinAmount = 100m; tp.MaxAmount = decimal.MaxValue; })));
            // Text matching ignores case: "book" finds both card rows.
            Assert.Equal(new[] { "C2", "C1" }, Ids(Bank(both, out sum, tp => tp.MatchTokens = "book")));
            // Surrounding spaces are trimmed before "RENT" is matched against B3.
            Assert.Equal(new[] { "B3" }, Ids(Bank(both, out sum, tp => tp.MatchTokens = " RENT ")));
            Assert.Empty(Ids(Bank(both, out sum, tp => tp.MatchTokens = "O'Brien")));
            // When no row matches, the sum is expected to be -1, not 0.
            Assert.Equal(-1, sum);
        }

        [Fact]
        public void InvestmentViewFiltersByTickerAndTheControlPanelListsMatchTheAccountType()
        {
            AccountParams inv = Helpers.LoadedAccount("investment.ofx", AccountType.Investment, 302.55m);
            AccountParams bank = Helpers.LoadedAccount("bank.ofx", AccountType.Banking, 1204.30m);
            var tp = new TransactnSetParams { AccountType = AccountType.Investment, listAccountID = new List<int> { inv.AccountId },
                listTransTyps = new List<string> { "BUY", "DIV", "CREDIT" }, listTickers = new List<string> { "ABC" } };

            DataTable dt = DbManager.TheObject.GetFinancialTrsactnsMltplAccnts(tp, out decimal sum);
            Assert.Equal(new[] { "I3", "I1" }, Ids(dt));
            // ABC rows: I3's dividend of 12.50 plus I1's buy of -504.95 gives -492.45.
            Assert.Equal(-492.45m, sum);
            Assert.Contains("Cash Balance", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.DoesNotContain("Balance", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            tp.listTickers = null;
            tp.MatchTokens = "XYZ";
            // With listTickers set to null there is no ticker filter, and the text "XYZ" selects
            // I2 alone.
            Assert.Equal(new[] { "I2" }, Ids(DbManager.TheObject.GetFinancialTrsactnsMltplAccnts(tp, out sum)));

            Func<AccountType, IEnumerable<string>> accounts = at =>
                DbManager.TheObject.GetAccountsDataTable(null, null, at).Rows.Cast<DataRow>().Select(r => (string)r["Accnt_Name"]);
            Assert.Contains(bank.AccntName, accounts(AccountType.B_AND_CC));
            Assert.DoesNotContain(inv.AccntName, accounts(AccountType.B_AND_CC));
            Assert.Contains(inv.AccntName, accounts(AccountType.Investment));
            Assert.DoesNotContain(bank.AccntName, accounts(AccountType.Investment));
            Assert.Contains(inv.AccntName, accounts(AccountType.ALL));
            Assert.Contains(bank.AccntName, accounts(AccountType.ALL));
            // columns that select nothing leave every account
            Assert.Equal(DbManager.TheObject.GetAccountsDataTable(null, null, AccountType.ALL).Rows.Count,
                DbManager.TheObject.GetAccountsDataTable(inv, new[] { AccountCols.ACCNT_NAME }, AccountType.ALL).Rows.Count);

            // Each account type offers only its own transaction types in the filter list.
            Func<AccountType, IEnumerable<string>> types = at =>
                DbManager.TheObject.GetTrnsactnColValues(TransactionCols.TRNSTYPE, at).Rows.Cast<DataRow>().Select(r => (string)r[0]);
            Assert.Contains("CHECK", types(AccountType.B_AND_CC));
            Assert.DoesNotContain("BUY", types(AccountType.B_AND_CC));
            Assert.Contains("BUY", types(AccountType.Investment));
            Assert.DoesNotContain("CHECK", types(AccountType.Investment));

            Assert.Contains("XYZFX", DbManager.TheObject.GetTickers(null).Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // The bank account is listed among banks that have accounts.
            Assert.Contains(bank.AccntName, DbManager.TheObject.GetBanksWithAccounts().Rows.Cast<DataRow>().Select(r => (string)r["Accnt_Name"]));
        }

        [Fact]
        public void RepairBalanceCarriesTheEnteredEndingBalanceBack()
        {
            AccountParams ap = Helpers.LoadedAccount("bank.ofx", AccountType.Banking, 1204.30m);

            // A return of 0 means success, and all 3 rows received a balance.
            Assert.Equal(0, DbManager.TheObject.InitializeBalance(ap, 1000m, null, out DateTime lastdt, out int rows));

            Assert.Equal(new DateTime(2026, 11, 3), lastdt);
            Assert.Equal(3, rows);
            DataTable dt = Helpers.Transactions(ap, out decimal sum);
            // Working backwards from 1000: B3 holds 1000, B2 is 1000 + 250.50 = 1250.50, and B1 is
            // 1250.50 - 1500 = -249.50.
            Assert.Equal(new[] { 1000m, 1250.50m, -249.50m }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Balance"])));

            // with no new transaction, updating the balance keeps the last one
            Assert.Equal(0, DbManager.TheObject.UpdateBalance(ap, null, out decimal end, out rows));
            // With no new rows, the ending balance is B3's 1000 and no rows are updated.
            Assert.Equal((1000m, 0), (end, rows));
        }

        [Fact]
        public void LaterStatementWhoseBalanceDiffersFromTheRunningBalanceIsRepairedToIt()
        {
            string org = Helpers.Unique("ORG"), acct = Helpers.Unique("ACC");
            AccountParams ap = Helpers.AddBankAndAccount(org, acct, AccountType.Banking);
            Helpers.WithInitBalance(1204.30m, () => Helpers.LoadOfxFile(Helpers.OfxFile("bank.ofx", org, acct), new List<string>()));
            var msgs = new List<string>();

            // Only the statement's BALAMT is changed, so the calculated 1124.55 no longer matches
            // it.
            Helpers.LoadOfxFile(Helpers.OfxFile("bank_next.ofx", org, acct, ("<BALAMT>1124.55", "<BALAMT>1200.00")), msgs);

            Assert.Contains("Calculated balance (1124.55) not equal to OFX given balance (1200.00). Effecting Balance Repair", msgs);
            Assert.Contains("Established balance for account: " + ap.AccntName, msgs);
            // The repair works backwards from 1200: B4 gives 1200 - 20.25 = 1179.75, B3 gives
            // 1179.75 + 100 = 1279.75, B2 gives 1279.75 + 250.50 = 1530.25, and B1 gives 1530.25 -
            // 1500 = 30.25.
            Assert.Equal(new[] { 1200m, 1179.75m, 1279.75m, 1530.25m, 30.25m },
                Helpers.Transactions(ap, out decimal sum).Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Balance"])));
        }

        [Fact]
        public void FailedBalanceCheckDeletesTheRowsAfterTheLastBalanceDate()
        {
            AccountParams ap = Helpers.LoadedAccount("bank.ofx", AccountType.Banking, 1204.30m);
            // a balance the database cannot hold exactly (a double has no room for its cents) fails the read-back check
            var trns = new List<Transaction>
            {
                new BankTransaction { AccountId = ap.AccountId, trans_id = "X1", trans_type = "DEP", trans_date = new DateTime(2026, 12, 1), amount = 1234567890123456.78m, name = "BIG" },
            };
            // The oversized amount is stored as one row, which the balance check then reads back.
            Assert.Equal(1, DbManager.TheObject.InsertFinancialTrsnactns(ap, trns));

            // A return of 1 means the balance check failed.
            Assert.Equal(1, DbManager.TheObject.UpdateBalance(ap, null, out decimal end, out int rows));

            Assert.Equal(new[] { "B3", "B2", "B1" }, Ids(Helpers.Transactions(ap, out decimal sum)));
            // The count is read straight from the table and returned by SQLite as a long, and it
            // shows X1 removed.
            Assert.Equal(0L, Helpers.DbValue($"select count(*) from BankTrnactns where AccountID={ap.AccountId} and TrnsID='X1'"));
        }

        [Fact]
        public void SuppressionEntriesKeepTransactionsOutOfBalancesAndHandRowsToTheView()
        {
            AccountParams ap = Helpers.LoadedAccount("bank.ofx", AccountType.Banking, 1204.30m);
            // The shared suppression settings are kept so the finally block can put them back for
            // later tests.
            TransactionSuppressSec original = Config.TransactionSuppress;
            // adding the account registered its entry, with nothing suppressed
            Assert.True(Config.TransactionSuppress.HasEntry(ap.AccountId));
            Assert.Null(Config.TransactionSuppress.GetTransactionSupressVals(ap.AccountId, TransSuprsAttribs.no_balance));
            try
            {
                // the user edits the entry in BankViewConfig.xml; the program reads it at its next start
                string file = _fx.DataFolder + "BankViewConfig.xml";
                // Writing the configuration first means the file contains this account's entry to
                // edit.
                Config.WriteConfig();
                XElement root = XElement.Load(file);
                XElement trnsid = root.Element("TransactionSuppress").Elements("Account")
                    .Single(a => (string)a.Attribute("id") == ap.AccountId.ToString()).Element("TrnsID");
                trnsid.Value = "B2";
                trnsid.SetAttributeValue("no_balance", "y");
                trnsid.SetAttributeValue("no_display", "True");
                // The edited XML is read as a new suppression section, as at a restart.
                Config.TransactionSuppress = new TransactionSuppressSec(root);

                Assert.Equal(0, DbManager.TheObject.InitializeBalance(ap, 1204.30m, "B2", out DateTime lastdt, out int rows));
                // B2 is suppressed from balances, so only the other 2 rows are counted.
                Assert.Equal(2, rows);
                // B3 holds 1204.30 and B2 is 1204.30 + 250.50 = 1454.80. B2's own 1500 is not
                // applied, so B1 also shows 1454.80.
                Assert.Equal(new[] { 1204.30m, 1454.80m, 1454.80m },
                    Helpers.Transactions(ap, out decimal sum).Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Balance"])));

                var trns = new List<Transaction>
                {
                    new BankTransaction { AccountId = ap.AccountId, trans_id = "B20", trans_type = "DEP", trans_date = new DateTime(2026, 12, 1), amount = 5m },
                    new BankTransaction { AccountId = ap.AccountId, trans_id = "B6", trans_type = "DEP", trans_date = new DateTime(2026, 12, 2), amount = 7m },
                };
                DbManager.TheObject.InsertFinancialTrsnactns(ap, trns);
                Assert.Equal(0, DbManager.TheObject.UpdateBalance(ap, "B2", out decimal end, out rows));
                // The result 1211.30 is 1204.30 plus B6's 7, so B20's 5 is not added while the
                // "B2" entry is in place.
                Assert.Equal(1211.30m, end);

                string[] display = Assert.Single(Config.TransactionSuppress.GetTransactionSupressVals(ap.AccountId, TransSuprsAttribs.no_display));
                // The no_display entry comes back as the column name followed by the value.
                Assert.Equal(new[] { "TrnsID", "B2" }, display);
            }
            finally
            {
                // Restores the settings in finally, so an assertion failure cannot leave B2
                // suppressed for other tests.
                Config.TransactionSuppress = original;
            }
        }
    }
}
