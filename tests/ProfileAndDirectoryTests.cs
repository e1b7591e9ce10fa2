/*
 * Tests saving account and bank edits, fetching bank and account profiles, and reading the bank
 * directory, with a local OFX server started by StandIn answering the network calls. Save
 * reproduces one Save Account Changes press: it applies an edit to account and bank objects built
 * from the current ones, saves them, and returns the one message shown. After each save, the tests
 * read the account and bank again through BV_Manager, so the stored values are compared rather
 * than the edited objects. The directory test points the shared BankDirectoryUrl setting at the
 * local server and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Bridezo.BankView.Tests
{
    /// <summary>Modify an account (job 3), bank and account profiles (job 9) and the bank directory (job 13), through the stand-in.</summary>
    [Collection("BankView")]
    public class ProfileAndDirectoryTests
    {
        /// <summary>
        /// Gives access to the shared DataFolder, where profile request and response files are
        /// written.
        /// </summary>
        private readonly BankViewFixture _fx;

        public ProfileAndDirectoryTests(BankViewFixture fx) { _fx = fx; }

        /// <summary>Save Account Changes for one row of the accounts grid, as AccountsViewModel.SaveAccountChanges reads it.</summary>
        private static string Save(AccountParams ap, BankParams bp, Action<AccountParams, BankParams> edit)
        {
            var shown = new List<string>();
            Action<string, string> display = (msg, title) => shown.Add(msg);
            // IsActive is taken from ap here, so the edit starts from the stored state.
            AccountParams row = new AccountParams(ap) { IsActive = ap.IsActive };
            BankParams bank = new BankParams(bp);
            edit(row, bank);
            // The handler is attached only for this call and detached in finally, so other tests'
            // saves are not recorded here.
            BV_Manager.TheObject.BVM_DisplayMessageEvent += display;
            try { BV_Manager.TheObject.ModifyAccountAndBankEntry(row, bank); }
            finally { BV_Manager.TheObject.BVM_DisplayMessageEvent -= display; }
            // Exactly one message is expected per save, and carriage returns are removed so the
            // Contains checks work whichever line endings the message uses.
            return Assert.Single(shown).Replace("\r", "");
        }

        [Fact]
        public void ModifiedCredentialsAreCheckedBySignOnAndTheOtherFieldsAreSaved()
        {
            // Disposing at the end of the test stops the server.
            using var standin = new StandIn();
            BankParams bp = Helpers.AddBank(standin.Org, "1001", standin.HttpsUrl("/testbank"));
            // The account is added with a password the server rejects, and its OFX account id
            // follows the server data file's "CHK-" form.
            AccountParams ap = Helpers.AddAccount(bp, "9", AccountType.Banking, "alice", "mistyped", "CHK-" + standin.Acct, new List<string>());
            Func<AccountParams> account = () => BV_Manager.TheObject.GetAccountParams(ap.AccountId);
            Func<BankParams> bank = () => BV_Manager.TheObject.GetBankParams(bp.BankId);
            // The test expects the failed sign-on while adding to leave the bank's ofxfail at "1".
            Assert.Equal("1", bank().ofxfail);

            // the right password, with OFX working checked
            string msg = Save(account(), bank(), (a, b) => { a.Pswrd = "secret-a"; b.ofxfail = "0"; });
            Assert.Contains("Changed sign-in credentials for " + ap.AccntName + " Validated.", msg);
            // The new password is stored, and the bank's ofxfail flag is cleared to "0" together
            // with it.
            Assert.Equal(("secret-a", "0"), (account().Pswrd, bank().ofxfail));

            msg = Save(account(), bank(), (a, b) => a.Pswrd = "wrong-again");
            Assert.Contains("Logon credentials for " + ap.AccntName + " are Invalid", msg);
            // A rejected password is not saved, and the earlier one remains.
            Assert.Equal("secret-a", account().Pswrd);

            msg = Save(account(), bank(), (a, b) => b.ofxurl = standin.HttpUrl("/testbank"));
            Assert.Contains("does not provide secure data transport", msg);
            // A plain HTTP URL is refused, and the stored HTTPS URL stays.
            Assert.Equal(standin.HttpsUrl("/testbank"), bank().ofxurl);

            // Org, FID, OFX account number and Active (an account with no transactions yet)
            msg = Save(account(), bank(), (a, b) => { a.OfxAccntId = "NEW-ID"; a.IsActive = false; b.org = standin.Org + "X"; b.fid = "1002"; });
            Assert.Contains(ap.AccntName + " Account Updated", msg);
            Assert.Equal(("NEW-ID", false), (account().OfxAccntId, account().IsActive));
            Assert.Equal((standin.Org + "X", "1002"), (bank().org, bank().fid));

            // a bank id that is not stored is neither read nor updated
            Assert.Null(DbManager.TheObject.GetBankDataRow(-5));
            // Updating a bank id that is not stored is expected to return -1.
            Assert.Equal(-1, DbManager.TheObject.UpdateBankTable(new BankParams(bank()) { BankId = -5 }));
        }

        [Fact]
        public void BankAndAccountProfilesAreWrittenToTheDataFolder()
        {
            using var standin = new StandIn();
            BankParams bp = Helpers.AddBank(standin.Org, "1001", standin.HttpsUrl("/testbank"));
            AccountParams ap = Helpers.AddAccount(bp, "8", AccountType.CreditCard, "bob", "secret-b", null, new List<string>());
            Func<string, string[]> files = pattern => Directory.GetFiles(_fx.DataFolder, pattern);
            // Other tests write to the same folder, so existing profile files are counted first
            // and only the increase is checked.
            int profiles = files("*_PROFILE_*_PROFILE_Response.xml").Length;

            Assert.True(BV_Manager.TheObject.GetBankProfile(bp.BankId, out string folder));
            Assert.Equal(_fx.DataFolder, folder);
            Assert.Equal(profiles + 1, files("*_PROFILE_*_PROFILE_Response.xml").Length);
            // The profile file is written even though the general request and response logging
            // flag is off.
            Assert.False(OfxTrans.TheObject.WriteOFXRequestResponse);

            Assert.True(OfxTrans.TheObject.WriteAccountInfo(ap.AccountId));
            string reply = Assert.Single(files(ap.AccntName + "_ACCOUNTINFO_*_Response.xml"));
            // The ACCTID in the reply comes from the server's data file for this card account.
            Assert.Equal("CC-" + standin.Acct, XElement.Load(reply).Descendants("CCACCTFROM").Single().Element("ACCTID").Value);
            Assert.Contains("<ACCTINFORQ>", File.ReadAllText(Assert.Single(files(ap.AccntName + "_ACCOUNTINFO_*_Request.xml"))));
            // An account id that is not stored gives false.
            Assert.False(OfxTrans.TheObject.WriteAccountInfo(-5));

            BankParams offline = Helpers.AddBank(standin.Org + "Z", "1001", null);
            // A bank with no OFX URL cannot be asked for a profile, so the call gives false.
            Assert.False(BV_Manager.TheObject.GetBankProfile(offline.BankId, out folder));
        }

        [Fact]
        public void BankDirectoryListsLooksUpAndSearchesAndItsNewBanksAreStoredOnce()
        {
            using var standin = new StandIn();
            string original = Config.AppSettings[AppElems.BankDirectoryUrl];
            // Checks the configured value before replacing it, so the finally block restores a
            // real HTTPS address.
            Assert.StartsWith("https://", original);
            Config.AppSettings[AppElems.BankDirectoryUrl] = standin.HttpUrl("/api.php?");
            try
            {
                List<BankParams> all = OfxTrans.TheObject.DwnlBankConnectionDataFromOfxHome(OfxHomeDwnldType.ALL);
                // All three directory entries come back in the server's order, and entry 102's
                // fields are checked in full below.
                Assert.Equal(new[] { "101", "102", "103" }, all.Select(b => b.institution_id));
                BankParams old = all[1];
                Assert.Equal((standin.Org + " Old Bank", "2002", standin.Org + "-OLD", "https://127.0.0.1/oldbank", "1"),
                    (old.fi_name, old.fid, old.org, old.ofxurl, old.ofxfail));
                Assert.Equal(("2 Elm Street", "Shelbyville", "IL", "62565", "555-0200"), (old.address, old.city, old.state, old.zipcode, old.phone));
                Assert.Equal(3, OfxTrans.TheObject.DwnlBankConnectionDataFromOfxHome(OfxHomeDwnldType.DUMP).Count);
                // A search term finds only the one entry whose data matches "credit".
                Assert.Equal("103", Assert.Single(OfxTrans.TheObject.DwnlBankConnectionDataFromOfxHome(OfxHomeDwnldType.SEARCH_TERM, "credit")).institution_id);
                Assert.Equal(standin.Org + " Old Bank", Assert.Single(OfxTrans.TheObject.DwnlBankConnectionDataFromOfxHome(OfxHomeDwnldType.LOOKUP_NMBR, "102")).fi_name);

                Helpers.AddBank(standin.Org, "1001", null);
                // The bank added on the previous line is expected to match one directory entry by
                // Org and FID, so only 2 of the 3 are inserted.
                Assert.Equal(2, DbManager.TheObject.InsertMultipleBankTableEntries(all));
                // A second insert of the same list finds every entry present and adds none.
                Assert.Equal(0, DbManager.TheObject.InsertMultipleBankTableEntries(all));
                Assert.True(DbManager.TheObject.IsBankInDB(standin.Org + "-CU", "3003"));
            }
            finally
            {
                Config.AppSettings[AppElems.BankDirectoryUrl] = original;
            }
        }
    }
}
