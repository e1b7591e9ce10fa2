/*
 * Sets up the application's working files at startup from a lazily created single instance.
 * ManageDefaultDataFiles places the configuration file, then reads the configured database type
 * and places the matching database file. Each file is handled by one helper that either keeps an
 * existing working copy or promotes a shipped default copy to the working name. ManageLogFiles
 * moves rolled-over log files from the program data folder into a log archive folder, renaming
 * them by date so they don't collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Bridezo.BankView
{
    public class InitApp
    {
        /// <summary>
        /// The single instance is created on first access, and every later access returns that same
        /// object.
        /// </summary>
        public static InitApp TheObject
        {
            get
            {
                return _theObject ?? (_theObject = new InitApp());
            }
        }
        private InitApp()
        {
            _logger = LogManager.GetLogger(typeof(InitApp));
            _pgrCounter = 1;
        }

        public void ManageDefaultDataFiles()
        {
            _logger.Info("in  ManageDefaultDataFiles()");
            // The configuration file is handled before the database type is read from settings,
            // and it is looked up in the program data folder rather than the database folder.
            ManageDefaultDataFilesEngine(BV_Utilities.CONFIG_FILE_NAME, "BankViewConfig_Default.xml", false);
            // The type is lower-cased, so "SQLite" and "SqlServer" also match; any other value
            // places no database file at all.
            string dbtype = Config.AppSettings[AppElems.DatabaseType].ToLower();
            _logger.Info("dbtype= "+ dbtype + " ");

            if (dbtype == "sqlite")
                ManageDefaultDataFilesEngine("BankView_Sqlite.db", "BankView_Sqlite_Default.db");

            if(dbtype == "sqlserver")
                ManageDefaultDataFilesEngine(SqlServerDb.SQLSERVER_DB_FILENAME, "BankViewSqlServerDb_Default.mdf");
        }

        /// <summary>
        /// Four cases: only the working file exists, so nothing changes; both exist, so the default
        /// is deleted; only the default exists, so it is renamed to the working name; neither
        /// exists, so an exception is thrown.
        /// </summary>
        private void ManageDefaultDataFilesEngine(string persistentFileName, string defaultFileName, bool isDataBase = true)
        {
            _logger.Info("In ManageDefaultDataFilesEngine()");
            string persistentfolder = BV_Utilities.PROGRAM_DATA_FOLDER;

            if (isDataBase)
                persistentfolder = BV_Utilities.DATABASE_FILES_FOLDER;

            string persistfile = persistentfolder + persistentFileName;
            bool peresitFileExists = File.Exists(persistfile);
            _logger.Debug("persistfile= " + persistfile + " ");
            _logger.Debug(string.Format("persist_exits= {0} ", peresitFileExists));

            string defaultfile = persistentfolder + defaultFileName;
            bool defltFileExixts = File.Exists(defaultfile);
            _logger.Debug("defaultfile= " + defaultfile + " ");
            _logger.Debug(string.Format("default_exists= {0} ", defltFileExixts));

            // The two flags were read before any file is touched, so the checks below still see
            // the original state even after the delete.
            if (!defltFileExixts & peresitFileExists)
            {
                _logger.Debug("found " + persistfile + " ");
            }
            else if (defltFileExixts & peresitFileExists)
            {
                _logger.Debug(defaultfile + " and " + persistfile + " exist");
                FileInfo delf = new FileInfo(defaultfile);
                delf.Delete();
                _logger.Debug("Deleted " + defaultfile);
            }

            if (defltFileExixts && !peresitFileExists)
            {
                _logger.Debug(persistfile + " does not exist");
                FileInfo newFile = new FileInfo(defaultfile);
                newFile.MoveTo(persistfile);
                _logger.Debug("renamed " + defaultFileName + " to " + persistentFileName);
            }

            if (!defltFileExixts && !peresitFileExists)
                throw new Exception("No Existing or Default File found in "
                    + BV_Utilities.PROGRAM_DATA_FOLDER);
        }

        public void ManageLogFiles()
        {
            if (!Directory.Exists(BV_Utilities.LOG_ARCHIVE_FOLDER))
                Directory.CreateDirectory(BV_Utilities.LOG_ARCHIVE_FOLDER);

            // The pattern also matches the active "BankView.log".
            var files = Directory.EnumerateFiles(BV_Utilities.PROGRAM_DATA_FOLDER, "BankView.log*");
            foreach (string fileloc in files)
            {
                FileInfo fileinfo = new FileInfo(fileloc);
                string filename = fileinfo.Name;

                int firstDotIndex = filename.IndexOf('.');
                int lastDotIndex = filename.LastIndexOf('.');

                // A name with a single dot, such as "BankView.log", is left in place; only
                // suffixed names, such as "BankView.log.1", are archived.
                if (firstDotIndex != lastDotIndex)
                {
                    DateTime date;
                    bool isDate = DateTime.TryParse(filename.Substring(lastDotIndex, filename.Length - lastDotIndex), out date);
                    // A suffix that doesn't parse as a date is replaced with today's
                    // year-month-day, without zero padding.
                    if (!isDate)
                    {
                        string strYr = DateTime.Now.Year.ToString();
                        string strMo = DateTime.Now.Month.ToString();
                        string strDay = DateTime.Now.Day.ToString();

                        filename = filename.Remove(lastDotIndex);
                        filename = filename + "." + strYr + "-" + strMo + "-" + strDay;
                    }

                    string newfilename = filename;

                    // On a clash the counter is appended to the growing name, so X is tried, then
                    // X.1, then X.1.2.
                    int cnt = 1;
                    while (File.Exists(BV_Utilities.LOG_ARCHIVE_FOLDER + newfilename))
                    {
                        filename += string.Format(".{0}", cnt);
                        newfilename = filename;
                        cnt++;
                    }

                    File.Move(fileloc, BV_Utilities.LOG_ARCHIVE_FOLDER+newfilename);
                    _logger.Debug("Moved "+newfilename+" to "+BV_Utilities.LOG_ARCHIVE_FOLDER);
                }
            }
        }
        /// <summary>
        /// instance of myself
        /// </summary>
        private static InitApp _theObject = null;
        private ILog _logger;
        private StreamWriter _writer;
        private IProgress<Tuple<double, string>> _pgr;

        private double _pgrCounter = 1;

    }
}
