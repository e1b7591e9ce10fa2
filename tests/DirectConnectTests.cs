using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace Bridezo.BankView.Tests
{
    /// <summary>Add a bank and an account (job 2) and download transactions (job 5) through the stand-in server.</summary>
    [Collection("BankView")]
    public class DirectConnectTests
    {
        /// <summary>
        /// Taking the fixture ties these tests to the data folder and library start-up that
        /// BankViewFixture performs once for the collection.
        /// </summary>
        public DirectConnectTests(BankViewFixture fx) { }

        /// <summary>
        /// Returns column col of each row from Helpers.Transactions, in row order, and discards the
        /// sum. Investment accounts are read through their Cash Balance column instead.
        /// </summary>
        private static decimal[] Balances(AccountParams ap, string col = "Balance") =>
            Helpers.Transactions(ap, out decimal sum).Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r[col])).ToArray();

        [Fact]
        public void AccountsAddedOverHttpsAreDownloadedWithTheirBalancesAndLaterDownloadsCarryThemOn()
        {
            using var bank = new StandIn();
            var msgs = new List<string>();
            BankParams bp = Helpers.AddBank(bank.Org, "1001", bank.HttpsUrl("/testbank"));
            AccountParams chk = Helpers.AddAccount(bp, "12345", AccountType.Banking, "alice", "secret-a", null, msgs);
            AccountParams cc = Helpers.AddAccount(bp, "4111", AccountType.CreditCard, "bob", "secret-b", null, msgs);
            AccountParams inv = Helpers.AddAccount(bp, "777", AccountType.Investment, "carol", "secret-c", "INV-" + bank.Acct, msgs);

            Assert.Contains("Signon Validated for " + inv.AccntName, msgs);
            Assert.Contains("Account " + chk.AccntName + " Added", msgs);
            Assert.Equal(("12345", "CHK-" + bank.Acct), (chk.AccntNmbr, chk.OfxAccntId));
            Assert.Equal("CC-" + bank.Acct, cc.OfxAccntId);
            BankParams stored = BV_Manager.TheObject.GetBankParams(bp.BankId);
            // An ofxfail of "0" together with xml in both formats records that the bank was
            // reached over OFX 2.x.
            Assert.Equal(("0", "xml", "xml"), (stored.ofxfail, stored.rqstfrmt, stored.replyfrmt));
            Assert.True(Config.Accounts.HasEntry(chk.AccountId));

            var balances = new Dictionary<int, decimal> { [chk.AccountId] = 1204.30m, [cc.AccountId] = -20m, [inv.AccountId] = 302.55m };
            msgs.Clear();
            int total = 0;
            Assert.Equal(3, Helpers.WithInitBalance(ap => balances[ap.AccountId], () =>
                total = BV_Manager.TheObject.ImportTransactions(new List<int> { chk.AccountId, cc.AccountId, inv.AccountId }, Helpers.Progress(msgs))));
            // The entered count in the messages is a running total across the accounts: 3 checking
            // rows, then 2 card rows, then 4 investment rows give 3, 5 and 9. This matches the
            // nine rows read back below.
            Assert.Equal(9, total);
            Assert.Contains("Entered 3 total transactions from " + chk.AccntName, msgs);
            Assert.Contains("Entered 9 total transactions from " + inv.AccntName, msgs);
            Assert.Equal(new[] { 1204.30m, 1454.80m, -45.20m }, Balances(chk));
            Assert.Equal(new[] { -20m, -30m }, Balances(cc));
            Assert.Equal(new[] { 302.55m, 290.05m, 495.05m, 1000m }, Balances(inv, "Cash Balance"));
            Assert.Equal("ABC", Helpers.Transactions(inv, out decimal s).Rows[0]["Ticker"]);

            // the bank posts a new transaction: the next download stores it alone and carries the balance on
            bank.Edit("\"balance\": 1204.30,", "\"balance\": 1104.30,");
            bank.Edit("{ \"fitId\": \"B1\",", "{ \"fitId\": \"B4\", \"date\": \"20261202\", \"kind\": \"DEBIT\", \"amount\": -100.00, \"name\": \"POWER CO\" },\n{ \"fitId\": \"B1\",");
            msgs.Clear();
            Assert.Equal(0, Helpers.WithInitBalance(0m, () =>
                total = BV_Manager.TheObject.ImportTransactions(new List<int> { chk.AccountId }, Helpers.Progress(msgs))));
            // Only B4 is counted, because the transactions stored by the first download are not
            // entered a second time.
            Assert.Equal(1, total);
            Assert.Contains("Established balance for account: " + chk.AccntName, msgs);
            // Rows come newest first, each holding the balance after that transaction: the new
            // -100.00 debit takes 1204.30 to 1104.30, which is the bank's edited ledger balance.
            Assert.Equal(new[] { 1104.30m, 1204.30m, 1454.80m, -45.20m }, Balances(chk));
        }

        [Fact]
        public void AnOfx1ServerRefusingXmlIsAnsweredInSgml()
        {
            using var bank = new StandIn();
            var msgs = new List<string>();
            BankParams bp = Helpers.AddBank(bank.Org + "-OLD", "2002", bank.HttpUrl("/oldbank"));
            AccountParams sav = Helpers.AddAccount(bp, "55", AccountType.Banking, "erin", "secret-e", null, msgs);

            Assert.Equal(("0", "sgml"), (BV_Manager.TheObject.GetBankParams(bp.BankId).ofxfail, BV_Manager.TheObject.GetBankParams(bp.BankId).rqstfrmt));
            Assert.Equal("OLD-" + bank.Acct, sav.OfxAccntId);
            Helpers.WithInitBalance(75m, () => BV_Manager.TheObject.ImportTransactions(new List<int> { sav.AccountId }, Helpers.Progress(msgs)));
            Assert.Equal(new[] { 75m, 100m }, Balances(sav));
        }

        [Fact]
        public void RefusedBanksAndAccountsAndSkippedDownloadsSayWhy()
        {
            using var bank = new StandIn();
            var shown = new List<string>();
            Action<string, string> display = (msg, title) => shown.Add(msg);
            BV_Manager.TheObject.BVM_DisplayMessageEvent += display;
            try
            {
                BankParams bp = Helpers.AddBank(bank.Org, "1001", bank.HttpsUrl("/testbank"));
                // A second bank with the same Org and FID is refused, and the reason reaches the
                // display event rather than the return value.
                Assert.False(BV_Manager.TheObject.AddBank(new BankParams { fi_name = "Again", org = bank.Org, fid = "1001" }));
                Assert.StartsWith("Bank add failed\nBank with same Org, FID already in defined:", shown.Last().Replace("\r", ""));
            }
            finally
            {
                // Unsubscribing in finally keeps later tests from adding their messages to this
                // list.
                BV_Manager.TheObject.BVM_DisplayMessageEvent -= display;
            }

            var msgs = new List<string>();
            // each of these accounts is stored, with downloads disabled
            using var other = new StandIn();
            BankParams wrong = Helpers.AddBank(other.Org, "1001", other.HttpsUrl("/testbank"));
            // A wrong password still stores the account, but the bank is marked with an ofxfail of
            // "1".
            AccountParams ap = Helpers.AddAccount(wrong, "1", AccountType.Banking, "alice", "not-her-password", "CHK-" + other.Acct, msgs);
            Assert.Contains(msgs, m => m.StartsWith("Unable to connect to " + ap.AccntName + " with given Logon and Password"));
            Assert.Equal("1", BV_Manager.TheObject.GetBankParams(wrong.BankId).ofxfail);

            // The N and U suffixes keep each Org unique, because a repeated Org and FID would be
            // refused as shown above.
            BankParams nocreds = Helpers.AddBank(bank.Org + "N", "1001", bank.HttpsUrl("/testbank"));
            msgs.Clear();
            Helpers.AddAccount(nocreds, "2", AccountType.Banking, null, null, "CHK-" + bank.Acct, msgs);
            Assert.Contains(msgs, m => m.StartsWith("Logon and/or Password not provided."));

            msgs.Clear();
            // A bank with no URL cannot be connected to, so the account added below is stored
            // without any download.
            BankParams nourl = Helpers.AddBank(bank.Org + "U", "1001", null);
            AccountParams offline = Helpers.AddAccount(nourl, "3", AccountType.Banking, "alice", "secret-a", "CHK-" + bank.Acct, msgs);
            Assert.Contains(msgs, m => m.StartsWith("Could not establish Direct Connect connection to " + nourl.fi_name));

            // an account made inactive on the Accounts tab, and one whose bank is not OFX-working, are skipped
            using var third = new StandIn();
            BankParams ok = Helpers.AddBank(third.Org, "1001", third.HttpsUrl("/testbank"));
            AccountParams chk = Helpers.AddAccount(ok, "4", AccountType.Banking, "alice", "secret-a", null, msgs);
            Helpers.WithInitBalance(1204.30m, () => BV_Manager.TheObject.ImportTransactions(new List<int> { chk.AccountId }, Helpers.Progress(msgs)));
            Assert.True(BV_Manager.TheObject.ModifyAccountAndBankEntry(new AccountParams(chk) { IsActive = false }, new BankParams(ok)) > 0);
            msgs.Clear();
            // Nothing is entered, and the two reasons appear in the order the ids are given: first
            // the inactive account, then the account whose bank has no URL.
            Assert.Equal(0, BV_Manager.TheObject.ImportTransactions(new List<int> { chk.AccountId, offline.AccountId }, Helpers.Progress(msgs)));
            Assert.Equal(chk.AccntName + " Is Not An Active Account", msgs[0]);
            Assert.StartsWith("OFX Download Not Available For " + offline.AccntName, msgs[1]);
        }
    }
}
