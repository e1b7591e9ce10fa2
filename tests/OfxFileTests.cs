/*
 * Tests OFX statement loading by converting each file to XML and passing it to
 * BV_Manager.ProcessOfxFile through Helpers, then reading the stored rows back with
 * Helpers.Transactions. Each test gives its bank Org and account id unique names, so rows stored
 * by other tests in the shared database do not mix in. The first load into an account is expected
 * to raise the initial-balance event exactly once, and WithInitBalance answers it. Later loads are
 * expected to raise it zero times and carry the running balance on from the stored rows. Progress
 * messages are collected into a list, and the last one reports how many transactions were entered.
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
    /// <summary>Load an OFX file (job 6) and convert an OFX file to XML (job 7).</summary>
    [Collection("BankView")]
    public class OfxFileTests
    {
        /// <summary>
        /// The fixture is only taken so that xUnit creates the shared BankView setup before these
        /// tests run.
        /// </summary>
        public OfxFileTests(BankViewFixture fx) { }

        /// <summary>
        /// Compares whole columns in the order the query returns its rows, newest first, so a
        /// missing, extra or reordered row fails as well as a wrong value.
        /// </summary>
        private static void AssertRows(DataTable dt, string balanceCol, params (string id, decimal amount, decimal balance)[] expected)
        {
            // Bank and card views name their columns Amount and Balance, while the investment view
            // uses Total and Cash Balance, so the amount column is chosen from the balance
            // column's name.
            string amountCol = balanceCol == "Balance" ? "Amount" : "Total";
            Assert.Equal(expected.Select(e => e.id), dt.Rows.Cast<DataRow>().Select(r => (string)r["TrnsID"]));
            Assert.Equal(expected.Select(e => e.amount), dt.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r[amountCol])));
            Assert.Equal(expected.Select(e => e.balance), dt.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r[balanceCol])));
        }

        [Fact]
        public void BankStatementInSgmlIsStoredOnceAndTheNextStatementCarriesTheBalanceOn()
        {
            string org = Helpers.Unique("BNK"), acct = Helpers.Unique("CHK");
            AccountParams ap = Helpers.AddBankAndAccount(org, acct, AccountType.Banking);
            var msgs = new List<string>();
            Tuple<int, AccountParams> r = null;

            // a posted date may be a date alone; the program may run where the decimal separator is a comma
            string file = Helpers.OfxFile("bank.ofx", org, acct, ("<DTPOSTED>20261110120000", "<DTPOSTED>20261110"));
            // The load runs under the de-DE culture, where the decimal separator is a comma, and
            // WithInitBalance returns 1 because the first load raised the initial-balance event
            // once.
            Assert.Equal(1, Helpers.WithInitBalance(1204.30m, () => r = Helpers.InCulture("de-DE", () => Helpers.LoadOfxFile(file, msgs))));
            Assert.Equal(3, r.Item1);
            Assert.Equal(ap.AccountId, r.Item2.AccountId);
            Assert.Contains("Account Determined as " + ap.AccntName, msgs);
            Assert.Equal("Entered 3 transactions from " + ap.AccntName, msgs.Last());
            DataTable dt = Helpers.Transactions(ap, out decimal sum);
            // Balances run backwards from the entered ending balance: B3 holds 1204.30, B2 is
            // 1204.30 + 250.50 = 1454.80, and B1 is 1454.80 - 1500 = -45.20.
            AssertRows(dt, "Balance", ("B3", -250.50m, 1204.30m), ("B2", 1500m, 1454.80m), ("B1", -45.20m, -45.20m));
            // The sum adds the amounts of all rows: -250.50 + 1500 - 45.20 = 1204.30.
            Assert.Equal(1204.30m, sum);
            // Row 0 is B3, the newest row, which is the check.
            Assert.Equal("1001", dt.Rows[0]["Check Nmbr"]);
            Assert.Equal("CHECK", dt.Rows[0]["Transaction Type"]);

            // the same file again adds nothing
            msgs.Clear();
            // A second load of the same statement finds every FITID already stored, so nothing is
            // entered and the balance event is not raised.
            Assert.Equal(0, Helpers.WithInitBalance(0m, () => r = Helpers.LoadOfxFile(Helpers.OfxFile("bank.ofx", org, acct), msgs)));
            Assert.Equal(0, r.Item1);
            Assert.Equal("Entered 0 transactions from " + ap.AccntName, msgs.Last());

            // a later statement: its one known row is skipped, the new ones carry the balance on
            Assert.Equal(0, Helpers.WithInitBalance(0m, () => r = Helpers.LoadOfxFile(Helpers.OfxFile("bank_next.ofx", org, acct), msgs)));
            Assert.Equal(2, r.Item1);
            // The new rows continue from B3's stored 1204.30: B4 gives 1204.30 - 100 = 1104.30,
            // and B5 gives 1104.30 + 20.25 = 1124.55.
            AssertRows(Helpers.Transactions(ap, out sum), "Balance", ("B5", 20.25m, 1124.55m), ("B4", -100m, 1104.30m),
                ("B3", -250.50m, 1204.30m), ("B2", 1500m, 1454.80m), ("B1", -45.20m, -45.20m));
        }

        [Fact]
        public void CreditCardStatementInXmlIsStored()
        {
            string org = Helpers.Unique("CCB"), acct = Helpers.Unique("CC");
            AccountParams ap = Helpers.AddBankAndAccount(org, acct, AccountType.CreditCard);
            var msgs = new List<string>();
            Tuple<int, AccountParams> r = null;

            // A card balance may be negative, and -20 is entered as the ending balance.
            Assert.Equal(1, Helpers.WithInitBalance(-20m, () => r = Helpers.LoadOfxFile(Helpers.OfxFile("creditcard.ofx", org, acct), msgs)));
            Assert.Equal(2, r.Item1);
            Assert.Equal("Entered 2 transactions from " + ap.AccntName, msgs.Last());
            // Working backwards, C1's balance is -20 - 10 = -30.
            AssertRows(Helpers.Transactions(ap, out decimal sum), "Balance", ("C2", 10m, -20m), ("C1", -30m, -30m));
        }

        [Fact]
        public void InvestmentStatementStoresTradesIncomeCashTransferSecuritiesAndCashBalance()
        {
            string org = Helpers.Unique("BRK"), acct = Helpers.Unique("INV");
            AccountParams ap = Helpers.AddBankAndAccount(org, acct, AccountType.Investment);
            var msgs = new List<string>();
            Tuple<int, AccountParams> r = null;

            // trade and price dates may be dates alone
            string file = Helpers.OfxFile("investment.ofx", org, acct, ("<DTTRADE>20261112120000", "<DTTRADE>20261112"), ("<DTPRICEASOF>20261130120000", "<DTPRICEASOF>20261130"));
            // Only the trade and price-date edits are applied, and the account's balances are
            // started at 302.55.
            Assert.Equal(1, Helpers.WithInitBalance(302.55m, () => r = Helpers.LoadOfxFile(file, msgs)));
            Assert.Equal(4, r.Item1);
            Assert.Equal("Entered 4 transactions from " + ap.AccntName, msgs.Last());
            DataTable dt = Helpers.Transactions(ap, out decimal sum);
            // Cash Balance runs forward from the transfer: I4 gives 1000, I1 gives 1000 - 504.95 =
            // 495.05, I2 gives 495.05 - 205 = 290.05, and I3 gives 290.05 + 12.50 = 302.55.
            AssertRows(dt, "Cash Balance", ("I3", 12.50m, 302.55m), ("I2", -205m, 290.05m), ("I1", -504.95m, 495.05m), ("I4", 1000m, 1000m));
            // The cash transfer row is listed under the ticker "Cash", next to the security
            // tickers.
            Assert.Equal(new[] { "ABC", "XYZFX", "ABC", "Cash" }, dt.Rows.Cast<DataRow>().Select(x => (string)x["Ticker"]));
            Assert.Equal(new[] { "DIV", "BUY", "BUY", "CREDIT" }, dt.Rows.Cast<DataRow>().Select(x => (string)x["Transaction Type"]));
            // Units is compared as a double, since 20.5 has an exact binary form.
            Assert.Equal(20.5, Convert.ToDouble(dt.Rows[1]["Units"]));
            Assert.Equal("Mutual Fund", dt.Rows[1]["Security Type"]);
            Assert.Equal("ABC Corp", dt.Rows[2]["Investment"]);
            Assert.Equal(4.95m, Convert.ToDecimal(dt.Rows[2]["Commission"]));

            // Tickers come back one per security, ordered alphabetically, and include the Cash
            // entry.
            var tickers = DbManager.TheObject.GetTickers(new TransactnSetParams { listAccountID = new List<int> { ap.AccountId } });
            Assert.Equal(new[] { "ABC", "Cash", "XYZFX" }, tickers.Rows.Cast<DataRow>().Select(x => (string)x[0]));
            // The column is read directly from the table, because no view shows it.
            Assert.Equal("CASH", Helpers.DbValue($"select SubAccntFund from InvstTrnactns where AccountID={ap.AccountId} and TrnsID='I4'"));

            // a statement may lack its transaction list, its position list, its security list or its balance
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "investment.ofx"));
            // Builds an edit that replaces everything from "<TAG>" through the end of "</TAG>"
            // with nothing. The closing tag's length is tag.Length + 3, for "</" and ">"; for
            // INVBAL that is 6 + 3 = 9. The span is found in the unedited template text.
            Func<string, (string, string)> without = tag => (text.Substring(text.IndexOf("<" + tag + ">"), text.IndexOf("</" + tag + ">") - text.IndexOf("<" + tag + ">") + tag.Length + 3), "");
            // These loads reuse an account whose balance is already set, so no initial-balance
            // handler is attached. The stored transactions are not entered again.
            Assert.Equal(0, Helpers.LoadOfxFile(Helpers.OfxFile("investment.ofx", org, acct, without("INVTRANLIST")), msgs).Item1);
            Assert.Equal("Entered 0 transactions from " + ap.AccntName, msgs.Last());
            // All three edits apply to one file, so positions, securities and balance are missing
            // together.
            Assert.Equal(0, Helpers.LoadOfxFile(Helpers.OfxFile("investment.ofx", org, acct, without("INVPOSLIST"), without("SECLISTMSGSRSV1"), without("INVBAL")), msgs).Item1);
            Assert.Equal("Entered 0 transactions from " + ap.AccntName, msgs.Last());
        }

        [Fact]
        public void UnknownBankUnknownAccountAndInactiveAccountAreReportedAndStoreNothing()
        {
            string org = Helpers.Unique("UNK"), acct = Helpers.Unique("CHK");
            var msgs = new List<string>();

            // With an unknown Org, the count is -1 and no account is returned.
            Tuple<int, AccountParams> r = Helpers.LoadOfxFile(Helpers.OfxFile("bank.ofx", org, acct), msgs);
            Assert.Equal(-1, r.Item1);
            Assert.Null(r.Item2);
            Assert.Contains("Bank Not in", msgs.Last());

            AccountParams ap = Helpers.AddBankAndAccount(org, acct, AccountType.Banking);
            msgs.Clear();
            // The bank is now known, but the OFX account id matches no account, which also gives
            // -1.
            r = Helpers.LoadOfxFile(Helpers.OfxFile("bank.ofx", org, "OTHER" + acct), msgs);
            Assert.Equal(-1, r.Item1);
            Assert.Equal("OfxAccount Number OTHER" + acct + " Not in DatabaseName", msgs.Last());

            // The real load gives the account three rows, so the check below can show that the
            // inactive account gains none.
            Helpers.WithInitBalance(1204.30m, () => Helpers.LoadOfxFile(Helpers.OfxFile("bank.ofx", org, acct), msgs));
            // the Accounts tab's Save Account Changes with Active unchecked
            AccountParams inactive = new AccountParams(ap) { IsActive = false };
            BankParams bp = new BankParams(BV_Manager.TheObject.GetBankParams(ap.BankId));
            // Builds the account from ap with IsActive false and saves it together with the stored
            // bank, as that button does.
            Assert.True(BV_Manager.TheObject.ModifyAccountAndBankEntry(inactive, bp) > 0);
            msgs.Clear();
            r = Helpers.LoadOfxFile(Helpers.OfxFile("bank_next.ofx", org, acct), msgs);
            Assert.Equal(0, r.Item1);
            Assert.Equal(ap.AccntName + " Is Not An Active Account. No Transactions Entered", msgs.Last());
            // B4 and B5 from bank_next.ofx were not stored, so the count stays at 3.
            Assert.Equal(3, Helpers.Transactions(ap, out decimal sum).Rows.Count);
        }

        [Fact]
        public void ConvertWritesAParseableXmlFileBesideTheInput()
        {
            // The Org and account placeholders are replaced, so the converted output can be
            // checked for CONVORG.
            string input = Helpers.OfxFile("bank.ofx", "CONVORG", "CONVACCT");

            string output = OfxConvert.ConvertOfxSgmlToXml_File(input);

            // The output is written to the input's folder, named after the input file with
            // "_XML.xml" added.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(input), "bank_XML.xml"), output);
            XElement ofx = XElement.Load(output);
            Assert.Equal("OFX", ofx.Name.LocalName);
            Assert.Equal("CONVORG", ofx.Descendants("ORG").Single().Value);
            Assert.Equal(new[] { "B1", "B2", "B3" }, ofx.Descendants("STMTTRN").Select(t => t.Element("FITID").Value));
            // The amount is kept as the file's own text, so it stays "1204.30" and is not
            // reformatted as a number.
            Assert.Equal("1204.30", ofx.Descendants("BALAMT").Single().Value);
            // the input is closed again
            Assert.DoesNotContain(input, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
        }
    }
}
