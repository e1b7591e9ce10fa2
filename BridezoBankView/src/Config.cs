/*
 * Loads the XML configuration once, in the static constructor, and exposes three section wrappers
 * that are all built over the same in-memory tree. AddAccount and AddTransactionSuppress append
 * default elements to that tree, then rebuild the matching wrapper so that its id lookup sees the
 * new entry. Nothing reaches disk until WriteConfig saves the whole tree. If loading fails, the
 * static constructor throws and every later use of Config raises TypeInitializationException.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using log4net;

namespace Bridezo.BankView
{
    public static class Config
    {
        static ILog _logger;

        static XElement _configroot = null;
        static string _configpath;

        static Config()
        {
            _logger = LogManager.GetLogger(typeof(Config));
            // mode is fixed and is only written to the log.
            string mode = "Release";
            _configpath = BV_Utilities.PROGRAM_DATA_FOLDER + BV_Utilities.CONFIG_FILE_NAME;
            _logger.Debug("MODE = " + mode);
            _logger.Debug("_configpath = " + _configpath);

            // Throws if the file is missing or is not well-formed XML. Because this runs in a
            // static constructor, the failure leaves Config unusable for the rest of the process.
            _configroot = XElement.Load(_configpath);

            AppSettings = new AppSettingsSec(_configroot);
            Accounts = new AccountsConfigSec(_configroot);
            TransactionSuppress = new TransactionSuppressSec(_configroot);
        }

        public static AppSettingsSec AppSettings;
        public static AccountsConfigSec Accounts;
        public static TransactionSuppressSec TransactionSuppress;

        public static void AddAccount(AccountParams ap)
        {
            string msg = null;
            // An id that is already present is only logged, so repeated calls add at most one
            // element per account.
            if (!Accounts.HasEntry(ap.AccountId))
            {
                XElement account = new XElement("Account",
                                new XAttribute("id", ap.AccountId.ToString()),
                                new XAttribute("name", ap.AccntName),
                                new XElement(AccountElems.FirstTimeDownload.ToString(), "true"),
                                new XElement(AccountElems.BalanceIsRunning.ToString(), "false"),
                                new XElement("NoBalanceCheck", "false"),
                                new XElement(AccountElems.TRNUID.ToString(), "0")
                                );
                // Requires an Accounts element directly under the root. Element returns null
                // otherwise, and the Add call would throw.
                XElement accountsElem = _configroot.Element("Accounts");
                accountsElem.Add(account);

                // The wrapper's id map is filled only when it is constructed, so it must be
                // rebuilt for HasEntry and the indexers to see the new account.
                Accounts = new AccountsConfigSec(_configroot);

                msg = "Added Account: " + ap.AccntName;

            }
            else
            {
                msg = "Account " + ap.AccntName + " already in Config";
            }

            _logger.Info(msg);

        }

        public static void AddTransactionSuppress(AccountParams ap)
        {
            string msg = null;
            if (!TransactionSuppress.HasEntry(ap.AccountId))
            {
                // Both flags start as "n", so the new account suppresses nothing.
                // GetTransactionSupressVals treats only Y or TRUE as set.
                XElement trnssupres = new XElement("Account",
                            new XAttribute("id", ap.AccountId.ToString()),
                            new XElement("TrnsID",
                                    new XAttribute("no_balance", "n"),
                                    new XAttribute("no_display", "n")
                                ));


                XElement trnssuprsElem = _configroot.Element("TransactionSuppress");
                trnssuprsElem.Add(trnssupres);

                TransactionSuppress = new TransactionSuppressSec(_configroot);
                msg = "Added TransactionSupress Element: " + ap.AccntName;
            }
            else
            {
                msg = "TransactionSupress Element " + ap.AccntName + " already in Config";
            }

            _logger.Info(msg);

        }


        public static void WriteConfig()
        {
            FileInfo fi = new FileInfo(_configpath);
            string shortname = fi.Name;
            // The whole tree is written to tempconfig.xml in the same folder first, so an
            // exception while writing leaves the existing file untouched. Only after that is the
            // old file deleted and the temporary file moved into its place.
            string tmpfilename = _configpath.Replace(shortname, "tempconfig.xml");
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            using (XmlWriter xw = XmlWriter.Create(tmpfilename, xws))
            {
                _configroot.Save(xw);
                xw.Flush();
                xw.Close();
            }
            
            File.Delete(_configpath);

            File.Move(tmpfilename, _configpath);

            _logger.Info("Config File Written");

        }

    }
}
