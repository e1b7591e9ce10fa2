/*
 * What the tests do the way the program does it: add a bank and an account as AccountsViewModel
 * does for a "User Supplied Bank", load an OFX file as TransactionFilterViewModel does, and collect
 * the progress messages the program shows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using Bridezo.BankViewSupplemental;
using Xunit;

namespace Bridezo.BankView.Tests
{
    public static class Helpers
    {
        private static int _count;

        /// <summary>A name no other test uses, for its own bank Org and account id.</summary>
        public static string Unique(string prefix) => prefix + Interlocked.Increment(ref _count) + Guid.NewGuid().ToString("N").Substring(0, 6);

        public static SynchronousProgress<Tuple<double, string>> Progress(List<string> messages)
        {
            var progress = new SynchronousProgress<Tuple<double, string>>();
            progress.ProgressChanged += (s, t) => messages.Add(t.Item2);
            return progress;
        }

        public static AccountParams AddBankAndAccount(string org, string acctid, AccountType type)
        {
            BankParams bp = AddBank(org, "1001", null);
            return AddAccount(bp, acctid, type, null, null, acctid, new List<string>());
        }

        public static BankParams AddBank(string org, string fid, string url)
        {
            BankParams bp = new BankParams { fi_name = org + " Bank", org = org, fid = fid, ofxurl = url, routing_nmbr = "123456789" };
            Assert.True(BV_Manager.TheObject.AddBank(bp));
            return bp;
        }

        /// <summary>The account part of AccountsViewModel.AddAccount; an empty OFX account id is looked up.</summary>
        public static AccountParams AddAccount(BankParams bp, string number, AccountType type, string logon, string password,
            string ofxid, List<string> messages)
        {
            AccountParams ap = new AccountParams
            {
                AccntName = bp.org + " " + type + " " + number, BankId = bp.BankId, AccntNmbr = number, OfxAccntId = ofxid,
                UserId = logon, Pswrd = password, AccntTypeName = type.ToString()
            };
            Assert.True(BV_Manager.TheObject.AddAccount(ap, Progress(messages)));
            return BV_Manager.TheObject.GetAccountParams(ap.AccountId);
        }

        /// <summary>A copy of a test OFX file in a folder of its own, for the given Org and account id.</summary>
        public static string OfxFile(string name, string org, string acctid, params (string from, string to)[] edits)
        {
            string dir = Path.Combine(Path.GetTempPath(), "bankview-ofx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", name));
            string path = Path.Combine(dir, name);
            text = text.Replace("TESTORG", org).Replace("TESTACCT", acctid);
            foreach (var (from, to) in edits) text = text.Replace(from, to);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A new account of its own bank, loaded with a test OFX file and its balance initialised.</summary>
        public static AccountParams LoadedAccount(string file, AccountType type, decimal balance)
        {
            string org = Unique("ORG"), acct = Unique("ACC");
            AccountParams ap = AddBankAndAccount(org, acct, type);
            Assert.Equal(1, WithInitBalance(balance, () => LoadOfxFile(OfxFile(file, org, acct), new List<string>())));
            return ap;
        }

        /// <summary>As TransactionFilterViewModel.ReadOFXFilePreProcess: convert, then process.</summary>
        public static Tuple<int, AccountParams> LoadOfxFile(string file, List<string> messages)
        {
            string xml = OfxConvert.ConvertOfxSgmlToXml_File(file);
            return BV_Manager.TheObject.ProcessOfxFile(xml, Progress(messages));
        }

        /// <summary>
        /// Answers the first load's BVM_InitBalanceEvent as the Repair Balance window does, with the
        /// ending balance the user enters; returns how often it was raised.
        /// </summary>
        public static int WithInitBalance(decimal balance, Action action) => WithInitBalance(ap => balance, action);

        public static int WithInitBalance(Func<AccountParams, decimal> balance, Action action)
        {
            int raised = 0;
            Action<AccountParams, int[]> handler = (ap, rows) =>
            {
                raised++;
                Assert.Equal(0, DbManager.TheObject.InitializeBalance(ap, balance(ap), null, out DateTime lastdt, out rows[0]));
            };
            BV_Manager.TheObject.BVM_InitBalanceEvent += handler;
            try { action(); }
            finally { BV_Manager.TheObject.BVM_InitBalanceEvent -= handler; }
            return raised;
        }

        public static DataTable Transactions(AccountParams ap, out decimal sum, TransactnSetParams tp = null)
        {
            tp = tp ?? new TransactnSetParams();
            tp.AccountType = ap.AccntType == AccountType.Investment ? AccountType.Investment : AccountType.B_AND_CC;
            tp.listAccountID = new List<int> { ap.AccountId };
            return DbManager.TheObject.GetFinancialTrsactnsMltplAccnts(tp, out sum);
        }

        /// <summary>Runs the action as on a machine set to the given locale.</summary>
        public static T InCulture<T>(string name, Func<T> action)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(name);
            try { return action(); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        /// <summary>Reads one value straight from the program's database file.</summary>
        public static object DbValue(string sql)
        {
            using (var conn = new SQLiteConnection("Data Source=" + Config.AppSettings[AppElems.DatabaseInstance]))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(sql, conn))
                    return cmd.ExecuteScalar();
            }
        }
    }
}
