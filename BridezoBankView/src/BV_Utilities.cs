/*
 * Static helpers shared across the application. On first use of any member, the static constructor
 * reads four folder paths from appSettings and expands environment variables in them; because
 * ExpandEnvironmentVariables throws on null, a missing setting makes the type fail to initialise.
 * The remaining methods strip whitespace from strings, normalise database cell values, read and
 * write whole files, and look up an enum member's Description attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Reflection;
using System.Configuration;
using log4net;

namespace Bridezo.BankView
{
    public static class BV_Utilities
    {
        static BV_Utilities()
        {
            _logger = LogManager.GetLogger(typeof(BV_Utilities));
            _logger.Debug("In BV_Utilities");

            PROGRAM_DATA_FOLDER = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["ProgramDataFolder"]);
            PROGRAM_APPLICATION_FOLDER = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["ProgramApplicationFolder"]);
            DATABASE_FILES_FOLDER = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["DatabaseFilesFolder"]);
            LOG_ARCHIVE_FOLDER = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["LogArchiveFolder"]);

            _logger.Debug("PROGRAM_DATA_FOLDER = " + PROGRAM_DATA_FOLDER + "; " + "PROGRAM_APPLICATION_FOLDER = " +
               PROGRAM_APPLICATION_FOLDER + ";");
        }

        public static string PROGRAM_DATA_FOLDER;
        public static string PROGRAM_APPLICATION_FOLDER;
        public static string DATABASE_FILES_FOLDER;
        public static string LOG_ARCHIVE_FOLDER;

        public static string CONFIG_FILE_NAME = "BankViewConfig.xml";

        private static ILog _logger;

        public const string SQLite_DATE_FORMAT = "yyyy-MM-dd";

        public const string OFX_DATETIME_FORMAT = "yyyyMMddHHmmss";
        public const string OFX_DATE_FORMAT = "yyyyMMdd";
        public const string OFX_TIME_FORMAT = "HHmmss";

        /// <summary>
        /// Null or empty input returns null, not an empty string. Example: "a b\r\n" gives "ab"
        /// with rmvspaces true and "a b" with rmvspaces false.
        /// </summary>
        public static string editedAppend(string s, bool rmvspaces)
        {
            string rval = null;
            if (!string.IsNullOrEmpty(s))
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in s)
                {
                    editedAppend(c, sb, rmvspaces);
                }
                rval = sb.ToString();
            }

            return rval;
        }

        /// <summary>
        /// Carriage return, line feed and tab are always dropped; a space is dropped only when
        /// rmvspaces is true.
        /// </summary>
        public static void editedAppend(char k, StringBuilder sb, bool rmvspaces)
        {
            bool altrun = (k == '\r' || k == '\n' || k == '\t');
            if (rmvspaces)
            {
                altrun = altrun || k == ' ';
            }
            if (!altrun)
            {
                sb.Append(k);
            }
        }

        public static string TrimSpecial(string s)
        {
            s = s.Trim();
            s = s.Trim(new char[] { (char)0x09, (char)0x0A, (char)0x0B, (char)0x0C, (char)0x0D });
            return s;
        }

        /// <summary>
        /// Any non-string value, including DBNull and numbers, becomes null, and so does an empty
        /// string. A whitespace-only string trims to "", not null.
        /// </summary>
        public static string ProcessString(object o)
        {
            string s = o as string;
            string rval = null;
            if (!string.IsNullOrEmpty(s))
            {
                rval = s.Trim();
            }
            return rval;

        }

        /// <summary>
        /// Encoding.ASCII turns every byte above 0x7F into '?', so non-ASCII files need the
        /// overload that takes an encoding.
        /// </summary>
        public static string ReadFile(string filename)
        {
            return ReadFile(filename, Encoding.ASCII);
        }

        public static string ReadFile(string filename, Encoding enc)
        {
            StringBuilder sb = new StringBuilder();
            using (StreamReader sr = new StreamReader(filename, enc))
            {
                int i;
                while ((i = sr.Read()) != -1)
                {
                    char c = (char)i;
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A missing directory is created first, and an IOException during creation is rethrown as
        /// BankViewException. An existing file is overwritten, and StreamWriter's default UTF-8
        /// encoding without a byte-order mark is used.
        /// </summary>
        public static void WriteFile(string filepath, string data)
        {
            _logger.Info("Writing File to " + filepath);

            FileInfo fi = new FileInfo(filepath);
            string dir = fi.DirectoryName;
            DirectoryInfo di = new DirectoryInfo(dir);
            if (!di.Exists)
            {
                _logger.Info("Directory " + dir + " does not exist. Will try to create");
                try { di.Create(); }
                catch (IOException ioe)
                {
                    _logger.Info("Directory " + dir + " cannot be created");
                    throw new BankViewException(ioe.Message);
                }
            }

            using (StreamWriter sw = new StreamWriter(filepath))
            {
                sw.Write(data);
                sw.Flush();
                sw.Close();
            }
        }

        /// <summary>
        /// The member is found by matching its name to ToString(), so a value that names no single
        /// member, such as a combination of flags, makes First throw InvalidOperationException. A
        /// member without the attribute throws an Exception naming the enum type.
        /// </summary>
        public static string GetEnumDescription(Enum en)
        {
            Type type = en.GetType();
            MemberInfo memInfo = type.GetMembers().First(mi => mi.Name == en.ToString());
            DescriptionAttribute attr = memInfo.GetCustomAttribute<DescriptionAttribute>();
            if (attr == null)
            {
                throw new Exception("No DescriptionAttribute for " + type.ToString());
            }
            return attr.Description;
        }
    }
}
