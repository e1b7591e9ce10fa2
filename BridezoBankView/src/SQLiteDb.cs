/*
 * SQLite implementation of the `DbManager` hooks. The constructor opens one connection, stores it
 * in the base class, and registers this instance; every later command, query and transaction runs
 * on that connection. Because the SQLite adapter returns the Date column as text, result tables
 * are passed through `NormalizeTableColTypes`, which adds a real `DateTime` column.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data.Common;
using System.Data;

namespace Bridezo.BankView
{
    public class SQLiteDb : DbManager
    {
        /// <summary>
        /// The single open connection shared by every method; it is released only by
        /// `CloseConnection`.
        /// </summary>
        SQLiteConnection _dbconn;

        public SQLiteDb()
        {
            _logger = log4net.LogManager.GetLogger(typeof(SQLiteDb));
            _logger.Debug("In SQLiteDb");

            _dateformat = "yyyy-MM-dd";

            // The data source is the `DatabaseInstance` setting, and `FOREIGN KEYS=true` turns on
            // foreign key enforcement for this connection.
            string cstr = "Data Source=" + Config.AppSettings[AppElems.DatabaseInstance] + "; FOREIGN KEYS=true";

            _dbconn = new SQLiteConnection(cstr);

            _dbconn.Open();

            // The base class is given the same connection object, so work done through either
            // reference uses one connection.
            dbconn = _dbconn; //base class property

            _logger.Debug(_dbconn.ConnectionString);

            _theObject = this; //base class property
        }

        public override void CloseConnection()
        {
            _dbconn.Dispose();
        }

        protected override DataTable NormalizeTableColTypes(DataTable dt)
        {
            //the DataTable returned by the sqlite adapter does not
            //know that the column "Date" is of type System.DateTime -
            //it is of type string. We are going to change
            //that here.
            dt.Columns["Date"].ColumnName = "sDate";
            // After the rename, a new "Date" column of type `DateTime` is added, so callers keep
            // reading "Date" while the original text stays in "sDate". The table must already
            // contain a column named "Date", and each value must be a non-null string for the cast
            // below.
            DataColumn dcol = new DataColumn("Date", typeof(System.DateTime));
            dt.Columns.Add(dcol);

            foreach (DataRow row in dt.Rows)
            {
                string sdate = (string)row["sDate"];
                row["Date"] = ConvertToDateTime(sdate);
            }

            return dt;
        }

        /// <summary>
        /// Runs the query inside a new transaction and commits it. If anything throws, the
        /// transaction is rolled back (when one was started), the error is logged, and -1 is
        /// returned instead of propagating the exception.
        /// </summary>
        protected override int ExecuteSqlTransaction(string qry)
        {
            int ret = -1;
            SQLiteTransaction trns = null;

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
        /// Every parameter must be a `SQLiteParameter`, because each one is cast before it is
        /// added; a null transaction leaves the command outside any transaction. Returns the
        /// `ExecuteNonQuery` count.
        /// </summary>
        protected override int ExecuteSqlCommand(string ctext, CommandType ctype = CommandType.Text, DbTransaction sqlTrans = null, List<DbParameter> sqlparams = null)
        {
            SQLiteCommand cmd = new SQLiteCommand();

            cmd.Connection = _dbconn;
            cmd.Transaction = (SQLiteTransaction)sqlTrans;
            cmd.CommandType = ctype;
            cmd.CommandText = ctext;

            if (sqlparams != null)
            {
                foreach (DbParameter param in sqlparams)
                {
                    cmd.Parameters.Add((SQLiteParameter)param);
                }
            }

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Fills a new `DataTable` through a `SQLiteDataAdapter`. Failures are logged and then
        /// rethrown unchanged.
        /// </summary>
        protected override DataTable getDbTable(string qry, DbTransaction sqlTrans = null)
        {
            SQLiteCommand cmd = new SQLiteCommand();

            cmd.Transaction = (SQLiteTransaction)sqlTrans;
            cmd.Connection = _dbconn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = qry;

            SQLiteDataAdapter da = new SQLiteDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                DataTable ret = new DataTable();
                da.Fill(ret);

                return ret;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                _logger.Error(ex.StackTrace);
                throw;
            }
        }

        private DateTime ConvertToDateTime(string sdate)
        {
            //Apparently the sqlite adapter fills the
            //Date column of type datetime in the form yyyy-mm-dd. Thus we have to
            //convert it to a valid datetime variable.

            //no error checking
            string[] spts = sdate.Split(new[] { '-' });
            // The three parts from the split are taken as year, month and day in that order; the
            // `DateTime` constructor throws if they form no valid date.
            int year = Convert.ToInt32(spts[0]);
            int month = Convert.ToInt32(spts[1]);
            int day = Convert.ToInt32(spts[2]);

            return new DateTime(year, month, day);
        }

        protected override string AddRowLimitToSelectQry(string baseqry, int limitnmbr)
        {
            // Appends the SQLite limit clause to the end of the query; for example, "select * from
            // t" with 5 becomes "select * from t limit 5".
            return baseqry + string.Format(" limit {0}", limitnmbr);
        }
        protected override string GetNullChooseFunctionName()
        {
            // Returns SQLite's two-argument function that gives its second argument when the first
            // is NULL.
            return "IFNULL";
        }
    }

}
