/*
 * SQL Server implementation of the `DbManager` hooks. The constructor first connects to master to
 * check whether the database named in `_db` is attached. If it is not, it attaches the database
 * file from the program's database folder, checks again, and throws on failure. Only then does it
 * open the working connection, which it shares with the base class and uses for every later
 * command, query and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data;

namespace Bridezo.BankView
{
    public class SqlServerDb : DbManager
    {
        SqlConnection _dbconn;
        /// <summary>
        /// Fixed file name of the database file; it is joined to
        /// `BV_Utilities.DATABASE_FILES_FOLDER` to build the path used when attaching.
        /// </summary>
        public static string SQLSERVER_DB_FILENAME = "BankViewSqlServerDb.mdf";

        public SqlServerDb()
        {
            _logger = log4net.LogManager.GetLogger(typeof(SqlServerDb));
            _logger.Debug("In SqlServerDb");

            _dateformat = "yyyyMMdd";

            string datasource = Config.AppSettings[AppElems.DatabaseInstance];

            //Make sure there exists the db for BankView mentioned in the connection
            //string that we are about to open here. If not then try to attach.
            if (!IsDbAttached(datasource))
            {
                AttachDatabase(datasource);

                // The second check confirms that the attach actually took effect; if it did not,
                // construction fails with an exception and no connection is opened.
                if (!IsDbAttached(datasource))
                {
                    string message = "Failed to attach " + _db + " database";
                    _logger.Info(message);
                    throw new Exception(message);
                }
            }

            _logger.Info("Connecting to BankView db");

            _dbconn = new SqlConnection();
            _dbconn.ConnectionString = GetConnectionString(datasource, _db);

            _dbconn.Open();

            dbconn = _dbconn; //base class property

            _logger.Debug("Connection String to BankView db = " + _dbconn.ConnectionString);

            _theObject = this; //base class property
        }

        string GetConnectionString(string datasource, string dbname)
        {
            // `Trusted_Connection=sspi` uses Windows integrated authentication, so no user name or
            // password is placed in the string.
            return "Data Source=" + datasource + "; Trusted_Connection=sspi; database=" + dbname;
        }

        bool IsDbAttached(string datasource)
        {
            _logger.Debug("Checking attach status of " + _db + " database");
            //To check attach on BankView db we must first connect to
            //master, after which we can check if BankView is attached
            //in which case the query below will return a database id
            string cmastr = GetConnectionString(datasource, "master");
            _logger.Debug("Connection Str= " + cmastr + " ");

            using (SqlConnection cnc = new SqlConnection(cmastr))
            {
                cnc.Open();

                SqlCommand commnd = new SqlCommand();
                commnd.Connection = cnc;
                string qry = "select db_id(@dbname)";
                commnd.CommandText = qry;
                commnd.Parameters.AddWithValue("@dbname", (object)_db ?? DBNull.Value);

                // `db_id` yields NULL when no database has that name, and `ExecuteScalar` surfaces
                // that as `DBNull`; any other value means the database is attached.
                if (commnd.ExecuteScalar() is DBNull == false)
                {
                    _logger.Info(_db + " database is attached to sql server");
                    return true;
                }
                else
                {
                    _logger.Info(_db + " database is not attached to sql server");
                    return false;
                }
            }
        }

        void AttachDatabase(string datasource)
        {
            _logger.Info("Attempting to attach " + _db + " database to sql server ");
            //For the time being we are assuming that the db FILENAME is fixed ...
            string dbfile = BV_Utilities.DATABASE_FILES_FOLDER + SqlServerDb.SQLSERVER_DB_FILENAME;
            _logger.Debug("dbfile = " + dbfile);

            // Doubling `]` keeps the name valid inside the bracketed identifier, and doubling `'`
            // on the next line keeps the path valid inside the `N'...'` string literal.
            string dbname = (_db ?? string.Empty).Replace("]", "]]");
            string dbfilesql = dbfile.Replace("'", "''");

            // `CREATE DATABASE ... FOR ATTACH` registers the existing file with the server; the
            // command runs on its own connection to master and is disposed afterwards.
            string attachqry = "USE [master] " +
                                      "CREATE DATABASE [" + dbname + "] ON " +
                                      "( FILENAME = N'" + dbfilesql + "' ) " +
                                      "FOR ATTACH";
            _logger.Debug("attach_qry = " + attachqry);

            string cmastr = GetConnectionString(datasource, "master");

            using (SqlConnection cnc = new SqlConnection(cmastr))
            {
                cnc.Open();

                SqlCommand commnd = new SqlCommand();
                commnd.Connection = cnc;
                commnd.CommandText = attachqry;
                int ret = commnd.ExecuteNonQuery();

                // The return value is only logged; a failed attach is detected by the caller's
                // second `IsDbAttached` check, or by an exception thrown from `ExecuteNonQuery`.
                _logger.Debug(string.Format("return from attach query is {0}", ret));
            }
        }

        public override void CloseConnection()
        {
            _dbconn.Dispose();
        }

        /// <summary>
        /// Works the same way as the SQLite version: it commits on success, and on any exception it
        /// rolls back, logs, and returns -1 instead of throwing.
        /// </summary>
        protected override int ExecuteSqlTransaction(string qry)
        {
            int ret = -1;
            SqlTransaction trns = null;

            try
            {
                trns = _dbconn.BeginTransaction();
                ret = ExecuteSqlCommand(qry, trns);
                trns.Commit();
            }
            catch (Exception ex)
            {
                trns?.Rollback();
                _logger.Error(ex.Message);
                _logger.Error(ex.StackTrace);
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// Every parameter must be a `SqlParameter`, because each one is cast before it is added.
        /// Returns the `ExecuteNonQuery` count.
        /// </summary>
        protected override int ExecuteSqlCommand(string ctext, CommandType ctype = CommandType.Text, DbTransaction sqlTrans = null, List<DbParameter> sqlparams = null)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = _dbconn;
            cmd.Transaction = (SqlTransaction)sqlTrans;
            cmd.CommandType = ctype;
            cmd.CommandText = ctext;

            if (sqlparams != null)
            {
                foreach (DbParameter param in sqlparams)
                {
                    cmd.Parameters.Add((SqlParameter)param);
                }
            }

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Unlike the SQLite version, there is no catch here, so adapter exceptions reach the
        /// caller without being logged.
        /// </summary>
        protected override DataTable getDbTable(string qry, DbTransaction sqlTrans = null)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.Transaction = (SqlTransaction)sqlTrans;
            cmd.Connection = _dbconn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = qry;

            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = cmd;

            DataTable ret = new DataTable();
            da.Fill(ret);

            return ret;
        }

        protected override string AddRowLimitToSelectQry(string baseqry, int limitnmbr)
        {
            //must remove the select first - add it it back in later
            baseqry = baseqry.ToLower();

            int index = baseqry.IndexOf("select");
            // Removes the first occurrence of "select" and puts it back with a top clause; for
            // example, "SELECT * FROM T" with 10 becomes "select top(10)  * from t". If the query
            // has no "select", `IndexOf` returns -1 and `Remove` throws
            // `ArgumentOutOfRangeException`.
            baseqry = baseqry.Remove(index, 6); // 6 = length of "select"
            baseqry = string.Format("select top({0}) ", limitnmbr) + baseqry;

            return baseqry;
        }

        protected override string GetNullChooseFunctionName()
        {
            // Returns SQL Server's two-argument function that gives its second argument when the
            // first is NULL.
            return "ISNULL";
        }

        protected override DataTable NormalizeTableColTypes(DataTable dt)
        {
            //the DataTable returned by the sqlserver adapter is
            //returned unchanged.
            return dt;
        }
    }
}
