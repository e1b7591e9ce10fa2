/*
 * Checks the files the first start is expected to leave in the shared data folder, and what
 * ManageDefaultDataFiles does on a later start.
 */
using System;
using System.IO;
using Xunit;

namespace Bridezo.BankView.Tests
{
    /// <summary>
    /// Tests in this xUnit collection share BankViewFixture and never run in parallel with each
    /// other.
    /// </summary>
    [Collection("BankView")]
    public class StartTests
    {
        private readonly BankViewFixture _fx;

        public StartTests(BankViewFixture fx) { _fx = fx; }

        [Fact]
        public void FirstStartPutsDefaultsInPlaceArchivesLogsAndOpensTheDatabase()
        {
            string data = _fx.DataFolder;
            // The paths are joined by plain concatenation, so DataFolder must end with a directory
            // separator.
            Assert.True(File.Exists(data + "BankViewConfig.xml"));
            Assert.True(File.Exists(data + "BankView_Sqlite.db"));
            // The _Default files are expected to be gone once they have been put in place.
            Assert.False(File.Exists(data + "BankViewConfig_Default.xml"));
            Assert.False(File.Exists(data + "BankView_Sqlite_Default.db"));
            Assert.False(File.Exists(data + "BankView.log.1"));
            // The earlier log is expected in LogArchive, not beside the current log.
            Assert.Single(Directory.GetFiles(data + "LogArchive", "BankView.log.*"));

            Assert.Equal("sqlite", Config.AppSettings[AppElems.DatabaseType]);
            Assert.NotNull(_fx.Manager);
            Assert.NotNull(DbManager.TheObject.GetAllBankProfiles(false));
        }

        [Fact]
        public void LaterStartKeepsTheDataAndFailsWithoutAnyDatabaseFile()
        {
            string data = _fx.DataFolder;
            string db = data + "BankView_Sqlite.db";
            // The size is recorded so the check below can show the kept database was not replaced
            // by the default.
            long size = new FileInfo(db).Length;
            // a new build drops the defaults beside the kept files again
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "BankView_Sqlite_Default.db"), data + "BankView_Sqlite_Default.db");
            InitApp.TheObject.ManageDefaultDataFiles();
            // A default file dropped beside an existing database is removed, and the database is
            // kept.
            Assert.False(File.Exists(data + "BankView_Sqlite_Default.db"));
            Assert.Equal(size, new FileInfo(db).Length);

            File.Move(db, db + ".away");
            try
            {
                // With no database file and no default file, the call throws.
                Exception e = Assert.ThrowsAny<Exception>(() => InitApp.TheObject.ManageDefaultDataFiles());
                Assert.Contains("No Existing or Default File found", e.Message);
            }
            finally
            {
                // The database is moved back in finally, so later tests in the collection still
                // open it.
                File.Move(db + ".away", db);
            }
        }
    }
}
