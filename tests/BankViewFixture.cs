/*
 * One data folder for the whole run, as the program has one: the library's folders, Config,
 * DbManager and BV_Manager are process-wide. The fixture makes a fresh folder holding only the
 * shipped defaults (and a rolled log file), points the library's App.config settings at it, and
 * starts the library the way App.StartupAction does. Each test then uses its own bank and account.
 */
using System;
using System.IO;
using Xunit;

namespace Bridezo.BankView.Tests
{
    public class BankViewFixture
    {
        public string Root { get; }
        public string DataFolder { get; }
        public BV_Manager Manager { get; }

        public BankViewFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "bankview-tests-" + Guid.NewGuid().ToString("N"));
            DataFolder = Path.Combine(Root, "Data") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(DataFolder);
            string shipped = Path.Combine(AppContext.BaseDirectory, "Data");
            foreach (string f in new[] { "BankViewConfig_Default.xml", "BankView_Sqlite_Default.db" })
                File.Copy(Path.Combine(shipped, f), DataFolder + f);
            File.WriteAllText(DataFolder + "BankView.log.1", "rolled log");

            string config = Path.Combine(Root, "app.config");
            File.WriteAllText(config,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                $"<add key=\"ProgramDataFolder\" value=\"{DataFolder}\" />" +
                $"<add key=\"ProgramApplicationFolder\" value=\"{Root}{Path.DirectorySeparatorChar}\" />" +
                $"<add key=\"DatabaseFilesFolder\" value=\"{DataFolder}\" />" +
                $"<add key=\"LogArchiveFolder\" value=\"{DataFolder}LogArchive{Path.DirectorySeparatorChar}\" />" +
                "</appSettings></configuration>");
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
            // DatabaseInstance in the shipped config is relative to the folder the program starts in.
            Directory.SetCurrentDirectory(Root);

            InitApp.TheObject.ManageDefaultDataFiles();
            InitApp.TheObject.ManageLogFiles();
            Manager = BV_Manager.TheObject;
        }
    }

    [CollectionDefinition("BankView")]
    public class BankViewCollection : ICollectionFixture<BankViewFixture> { }
}
