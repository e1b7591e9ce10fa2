/*
 * Tests the Starting Share Balances table for one loaded investment account and saves an edited
 * starting share count as the view model does.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Bridezo.BankView.Tests
{
    /// <summary>Starting Share Balances (job 10).</summary>
    [Collection("BankView")]
    public class StartingShareBalanceTests
    {
        public StartingShareBalanceTests(BankViewFixture fx) { }

        /// <summary>
        /// The table covers every account in the shared database, so rows are filtered by this
        /// account's name.
        /// </summary>
        private static DataRow[] Rows(AccountParams ap) =>
            DbManager.TheObject.GetStartingShareBalanceTable().Rows.Cast<DataRow>().Where(r => (string)r["Accnt_Name"] == ap.AccntName).ToArray();

        [Fact]
        public void EachSecurityOfAnAccountHasARowAndAnEditedStartingShareCountIsSaved()
        {
            AccountParams ap = Helpers.LoadedAccount("investment.ofx", AccountType.Investment, 302.55m);

            DataRow[] rows = Rows(ap);
            // There is one row per security, including Cash, newest first by TrnsDate.
            Assert.Equal(new[] { "XYZFX", "ABC", "Cash" }, rows.Select(r => (string)r["Ticker"]));
            Assert.Equal(new[] { "2026-11-12", "2026-11-05", "2026-11-01" }, rows.Select(r => (string)r["TrnsDate"]));
            // A freshly loaded account starts every security at 0 shares.
            Assert.All(rows, r => Assert.Equal(0m, Convert.ToDecimal(r["StartingShares"])));

            // as StartingShareBalanceViewModel.SaveSSB_Dataview writes an edited row
            DataRow abc = rows[1];
            // The row is keyed by account id, SecID and SecIdType, and one updated row is
            // expected.
            Assert.Equal(1, DbManager.TheObject.UpdateStartingShares(Convert.ToInt32(abc["AccountID"]), (string)abc["SecID"],
                (string)abc["SecIdType"], 25m));

            // Only the ABC row changes, and the other two stay at 0.
            Assert.Equal(new[] { 0m, 25m, 0m }, Rows(ap).Select(r => Convert.ToDecimal(r["StartingShares"])));
        }
    }
}
