/*
 * Lazily created single view model for the starting share balance grid. It loads that table once
 * through _dbm and exposes it as a DataView, along with a save command that writes edited rows back.
 */
using System;
using System.Data;
using System.Windows.Input;

namespace Bridezo.BankViewUI
{
    public class StartingShareBalanceViewModel : ViewModelBase
    {
        private static StartingShareBalanceViewModel _ssbvm;
        private DataView _dataviewSSB;
        private ICommand _saveSSBdvCMD;

        public static StartingShareBalanceViewModel TheObject
        {
            // Created on first read and reused on every later read.
            get { return _ssbvm != null ? _ssbvm : _ssbvm = new StartingShareBalanceViewModel(); }
        }

        private StartingShareBalanceViewModel()
        {
            _saveSSBdvCMD = new CommandDelegate(x => SaveSSB_Dataview(x));
            DataTable dtSSB = _dbm.GetStartingShareBalanceTable();
            // The grid edits the rows of dtSSB through this view, so changes land in that loaded
            // table.
            _dataviewSSB = new DataView(dtSSB);
        }

        public DataView SSB_DataView
        {
            get { return _dataviewSSB; }
        }

        public ICommand SaveSSBdvCMD
        {
            get{ return _saveSSBdvCMD; }
        }

        /// <summary>
        /// Writes each edited Starting Shares value; a row that fails SSB_ValidationRules (a
        /// stock's shares must be whole) keeps its error and is not written.
        /// </summary>
        private void SaveSSB_Dataview(object o)
        {
            foreach (DataRow dr in _dataviewSSB.Table.Rows)
            {
                if (dr.RowState == DataRowState.Modified && !dr.HasErrors)
                {
                    _dbm.UpdateStartingShares(Convert.ToInt32(dr["AccountID"]), (string)dr["SecID"], (string)dr["SecIdType"],
                        (decimal)dr["StartingShares"]);
                    dr.AcceptChanges();
                }
            }
        }
    }
}
