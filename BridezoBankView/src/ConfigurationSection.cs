/*
 * Wraps sections of the loaded XML configuration tree in dictionary lookups that are built once,
 * at construction. AppSettingsSec maps each AppSettings child name to its text.
 * ConfigurationSection maps the integer id attribute of each child of a named section to that
 * element, and BanksConfigSec and AccountsConfigSec add enum-keyed indexers over it that read or
 * write child element text. TransactionSuppressSec keeps a two-level map from account id to child
 * element name to element, and reads Y/N-style flags from attributes. Setters change the shared
 * XElement tree in place, so a later Config.WriteConfig saves them, but the maps do not track
 * elements added afterwards.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using log4net;

namespace Bridezo.BankView
{
    public class AppSettingsSec
    {
        private XElement _configroot = null;
        private XElement _appsettings = null;
        private Dictionary<string, string> _map = new Dictionary<string, string>();

        /// <summary>
        /// If there is no AppSettings element, the map stays empty. Any read then throws
        /// KeyNotFoundException, and any write fails because _appsettings is null.
        /// </summary>
        internal AppSettingsSec(XElement configroot)
        {
            _configroot = configroot;
            _appsettings = _configroot.Element("AppSettings");

            if (_appsettings != null)
            {
                FillMap();
            }
        }

        /// <summary>
        /// Reading a setting that is absent from the file throws KeyNotFoundException, and an empty
        /// element reads as null. Writing updates both the map and the XML element, and the element
        /// must already exist, because Element returns null for a missing one.
        /// </summary>
        public string this[AppElems elem]
        {
            get
            {
                return _map[elem.ToString()];
            }
            set
            {
                // Address the string in the Config File
                _map[elem.ToString()] = value;
                _appsettings.Element(elem.ToString()).Value = value;
            }
        }

        private void FillMap()
        {
            foreach (XElement appselem in _appsettings.Elements())
            {
                // A repeated element name makes Dictionary.Add throw ArgumentException, so each
                // setting may appear only once in the section.
                _map.Add(appselem.Name.LocalName, string.IsNullOrEmpty(appselem.Value) ? null : appselem.Value);
            }
        }

    }

    public class ConfigurationSection
    {
        private XElement _configroot = null;
        private XElement _sectionElem = null;
        protected static ILog _logger;
        protected Dictionary<int, XElement> _map = new Dictionary<int, XElement>();

        public ConfigurationSection(XElement configroot, string section_name)
        {
            // The logger is static and shared by every subclass. Each construction reassigns it,
            // always under Config's type.
            _logger = LogManager.GetLogger(typeof(Config));
            _configroot = configroot;
            _sectionElem = _configroot.Element(section_name);

            if (_sectionElem != null)
            {
                FillMap();
            }
        }

        public bool HasEntry(int id)
        {
            return _map.ContainsKey(id);
        }

        /// <summary>
        /// True only when the id is known and its element has a child named exactly after the enum
        /// member.
        /// </summary>
        protected bool ContainsElement(int id, Enum cx)
        {
            if (!HasEntry(id))
            {
                return false;
            }

            if (_map[id].Element(cx.ToString()) == null)
            {
                return false;
            }

            return true;
        }
        private void FillMap()
        {
            foreach (XElement banksElem in _sectionElem.Elements())
            {
                // Every child must carry an id attribute that parses as an int. A missing
                // attribute throws NullReferenceException, non-numeric text throws
                // FormatException, and a repeated id throws ArgumentException from Add.
                int id = int.Parse(banksElem.Attribute(Attributes.id.ToString()).Value);
                _map.Add(id, banksElem);
            }
        }


    }


    public class BanksConfigSec : ConfigurationSection
    {
        public BanksConfigSec(XElement configroot) : base(configroot, "Banks")
        {

        }

        // Using the index syntax to set and get
        public string this[int id, BankElems cx]
        {
            get
            {
                // Unknown ids and missing children read as null, while an existing but empty child
                // reads as an empty string. The setter needs both the id and the child to exist,
                // and throws otherwise.
                if (!ContainsElement(id, cx))
                {
                    return null;
                }

                return _map[id].Element(cx.ToString()).Value;
            }
            set
            {
                _map[id].Element(cx.ToString()).Value = value;
            }
        }

        public string this[int id, Attributes cx]
        {
            get
            {

                // Unknown ids give null. A known id whose element lacks the requested attribute
                // throws NullReferenceException.
                if (_map.ContainsKey(id))
                {
                    return _map[id].Attribute(cx.ToString()).Value;
                }

                return null;
            }
        }
    }

    public class AccountsConfigSec : ConfigurationSection
    {
        public AccountsConfigSec(XElement configroot) : base(configroot, "Accounts")
        {

        }

        // Using the index syntax to set and get
        public string this[int id, AccountElems cx]
        {
            get
            {
                string value;

                // Defaults apply only when the child exists but is empty. A missing child or an
                // unknown id still gives null.
                if (!ContainsElement(id, cx))
                {
                    return null;
                }

                value = _map[id].Element(cx.ToString()).Value;

                // If not set, use standard default
                if (string.IsNullOrEmpty(value))
                {
                    // bool.ToString() is capitalised. For example, an empty BalanceIsRunning reads
                    // as "False", while Config.AddAccount writes the lowercase "false".
                    switch (cx)
                    {
                        case AccountElems.BalanceIsRunning:
                            value = false.ToString();
                            break;
                        case AccountElems.FirstTimeDownload:
                            value = true.ToString();
                            break;
                        case AccountElems.TRNUID:
                            value = "0";
                            break;
                        default:
                            value = null;
                            break;
                    }
                }

                return value;
            }
            set
            {
                // Address the string in the Config File
                _map[id].Element(cx.ToString()).Value = value;
                _logger.Debug(string.Format("Setting Accounts Config id={0}, element {1} to {2}", id, cx.ToString(), value));
            }
        }

        public string this[int id, Attributes cx]
        {
            get
            {

                // Same rule as the Banks version: null for an unknown id, and an exception when
                // the attribute is absent.
                if (_map.ContainsKey(id))
                {
                    return _map[id].Attribute(cx.ToString()).Value;
                }

                return null;
            }
        }
    }

    /// <summary>
    /// Stands apart from ConfigurationSection because each account holds several named children,
    /// each with its own flag attributes, rather than one element per id.
    /// </summary>
    public class TransactionSuppressSec
    {
        private XElement _configroot = null;
        private XElement _sectionElem = null;
        private ILog _logger;
        // In many cases where a double set of indexes are needed, I end up wit a Dictionary<Key,Dictionary<>> 
        // but a Dictionary<Key, Object> similar to what is used elsewhere needs an additional layer of abstraction
        // so this is essential a Dictionary<Key, Class_with_a_Dictionary<Key, Value>>
        private Dictionary<int, Dictionary<string, XElement>> _map = new Dictionary<int, Dictionary<string, XElement>>();

        public TransactionSuppressSec(XElement configroot)
        {
            _logger = LogManager.GetLogger(typeof(TransactionSuppressSec));
            _configroot = configroot;
            _sectionElem = _configroot.Element("TransactionSuppress");
            if (_sectionElem != null)
            {
                FillMap();
            }
        }

        public bool HasEntry(int id)
        {
            return _map.ContainsKey(id);
        }

        /// <summary>
        /// Returns a fresh array, so changing it does not affect the map. The order follows the
        /// dictionary's enumeration.
        /// </summary>
        public int[] GetAllAccountIds()
        {
            int[] ids = new int[_map.Keys.Count];
            _map.Keys.CopyTo(ids, 0);
            return ids;
        }

        public string this[int id, TransSuprsCols c, TransSuprsAttribs cx]
        {
            get
            {
                if (_map.ContainsKey(id))
                {
                    // An unknown id gives null. A known id with no child named after c, or a child
                    // without the cx attribute, throws KeyNotFoundException or
                    // NullReferenceException respectively.
                    return _map[id][c.ToString()].Attribute(cx.ToString()).Value;
                }
                else
                {
                    return null;
                }

            }
        }

        // Methods to support special use cases for retrieve
        public List<string[]> GetTransactionSupressVals(int accountId, TransSuprsAttribs tsa)
        {
            // Returns null both for an unknown account and when no child is flagged, and never
            // returns an empty list. Each result is a pair holding the element name and the
            // element text. For example, a TrnsID child with no_display="y" and text ABC, queried
            // for no_display, yields ["TrnsID", "ABC"].
            List<string[]> ret = null;

            if (!_map.ContainsKey(accountId))
            {
                return null;
            }

            Dictionary<string, XElement> acct_trnssupr = _map[accountId];
            foreach (string key in acct_trnssupr.Keys)
            {
                // The comparison is upper-cased, so "y", "Y", "true" and "True" all count as set.
                // A child without the attribute throws NullReferenceException.
                string flag = acct_trnssupr[key].Attribute(tsa.ToString()).Value.ToUpper();
                if (flag == "Y" || flag == (bool.TrueString.ToUpper()))
                {
                    if (ret == null)
                    {
                        ret = new List<string[]>();
                    }
                    // Add a two element array of strrings
                    string[] two_strngs = new string[2];
                    two_strngs[0] = key.ToString();
                    two_strngs[1] = acct_trnssupr[key].Value.ToString();

                    ret.Add(two_strngs);
                }
            }
            return ret;
        }

        private void FillMap()
        {
            //< TransactionSuppress >
            //< !-- Allows the excluding accounts but Balance From/To, Retrieve etc -->                            
            //     < Account id = "0" >
            //                  < TrnsID no_balance = "n" no_display = "n" />
            //< /Account>
            foreach (XElement trnssupres in _sectionElem.Elements())
            {
                Dictionary<string, XElement> acct_trnssupr = new Dictionary<string, XElement>();

                // The string cast turns a missing id attribute into null, and int.Parse then
                // throws ArgumentNullException.
                int id = int.Parse((string)trnssupres.Attribute("id"));

                foreach (XElement suppr_by in trnssupres.Elements())
                {
                    // Keys are the full element name, which carries a namespace prefix in
                    // {namespace}local form if the element has one. A repeated child name within
                    // one Account throws ArgumentException.
                    acct_trnssupr.Add(suppr_by.Name.ToString(), suppr_by);
                }

                _map.Add(id, acct_trnssupr);
            }
        }

    }

}
