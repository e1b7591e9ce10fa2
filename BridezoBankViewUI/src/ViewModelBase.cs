/*
 * Base for view models that share the manager singletons, a static database name from config and a
 * message event. Derived classes build DataViews from DbManager tables and can append a Boolean
 * "Selected" column, whose index is recorded in SelectColIndex for binding. The profile methods
 * read the account id from the AccountID column of a grid row, call a manager and report success or failure
 * through DisplayMessageEvent.
 */
using log4net;
using System;
using System.Windows.Input;
using System.ComponentModel;
using System.Data;
using Bridezo.BankView;

namespace Bridezo.BankViewUI
{
    public class ViewModelBase: INotifyPropertyChanged
    {
		protected ILog _logger;
		protected BV_Manager _bvm;
		protected DbManager _dbm;
		protected OfxTrans _ofxTrans;

		private static string _dbname;
		private ICommand _closeApplication;
		private int _selectcolindex;
		public event Action<string, string> DisplayMessageEvent;

		protected ViewModelBase()
		{
			// Shuts down the whole application whatever parameter the command receives.
			_closeApplication = new CommandDelegate((x) => { System.Windows.Application.Current.Shutdown(); });

			string dbname = Config.AppSettings[AppElems.DatabaseName];

			// _dbname is static, so each new view model writes the same shared name from config
			// again.
			DbName = dbname.Trim();

			_bvm = BV_Manager.TheObject;
			_dbm = DbManager.TheObject;
			_ofxTrans = OfxTrans.TheObject;
		}
		
		public string DbName
		{
			get { return ViewModelBase._dbname; }
			private set { ViewModelBase._dbname = value; }
		}

		/// <summary>
		/// Passes straight through to the OfxTrans singleton, so every view model shares this
		/// setting.
		/// </summary>
		public bool WriteOFRequestResponseFile
		{
			get
			{
				return OfxTrans.TheObject.WriteOFXRequestResponse;
			}

			set
			{
				OfxTrans.TheObject.WriteOFXRequestResponse = value;
			}
		}

		public ICommand CloseApplication
		{
			get { return _closeApplication; }
		}

		public int SelectColIndex		// used for binding
		{
			get
			{
				return _selectcolindex;
			}
			private set
			{
				_selectcolindex = value;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public string GetFileLoadDirectory()
        {
			// Falls back to the program data folder when the OFX file folder setting is null or
			// empty.
			string directory = Config.AppSettings[AppElems.OfxFileDirectory];
			if (string.IsNullOrEmpty(directory))
			{
				directory = BV_Utilities.PROGRAM_DATA_FOLDER;
            }
			return directory;
		}
		
		public void GetBankProfile(DataRowView rowview)
		{
			// The row's AccountID column holds the account id, whose bank is profiled.
			int bankid = _bvm.GetAccountParams(Convert.ToInt32(rowview.Row["AccountID"])).BankId;
			string dest = null;
			bool success = _bvm.GetBankProfile(bankid, out dest);
			// Invoked without a null check, so a DisplayMessageEvent subscriber must exist before
			// this is called.
			DisplayMessageEvent((success ?
				"Profile Downloaded to " + dest :
				"Profile Could Not Be Accessed. See Log File"),
				"Profile Message");
		}

		public void GetAccountProfile(DataRowView rowview)
		{
			// The AccountID column holds the account id; the success message names the program
			// data folder because WriteAccountInfo returns no path.
			int acntid = Convert.ToInt32(rowview.Row["AccountID"]);
			bool success = _ofxTrans.WriteAccountInfo(acntid);
			DisplayMessageEvent((success ?
				"Profile Downloaded to " + BV_Utilities.PROGRAM_DATA_FOLDER :
				"Profile Could Not Be Accessed. See Log File"),
				"Profile Message");
		}

		protected void FireDisplayMessage(string s1, string s2)
		{
			if (DisplayMessageEvent != null)
			{
				DisplayMessageEvent(s1, s2);
			}
		}

		// Updates this.SelectColIndex for binding
		protected DataView LoadAccountsView(bool defaultSelect, AccountType accnt_type)
		{
			return LoadAccountsView(defaultSelect, accnt_type, true);
		}

		protected DataView LoadAccountsView(bool defaultSelect, AccountType accnt_type, bool addSelection)
		{
			DataTable dt = _dbm.GetAccountsDataTable(null, null, accnt_type);
			DataView dv = null;
			if (addSelection)
			{
				dv = CreateDataViewSelectColFromTable(dt, defaultSelect);
				// The new column is appended last, so a table with 10 query columns has 11 after
				// the add, and SelectColIndex becomes 10.
				this.SelectColIndex = dt.Columns.Count - 1;
			}
			else
            {
				// SelectColIndex keeps its earlier value on this path.
				dv = new DataView(dt);
            }
			return dv;
		}

		protected DataView LoadBanksView()
		{
			return new DataView(_dbm.GetBanksWithAccounts());
		}

		protected DataView LoadTransTypeView(AccountType accnt_type)
        {
			DataTable dt_trans_type = _dbm.GetTrnsactnColValues(TransactionCols.TRNSTYPE, accnt_type);
			// Every transaction code row starts out selected.
			return CreateDataViewSelectColFromTable(dt_trans_type, true);
        }

		// Currency tickers for a downloaded transactn_set
		protected DataView LoadTickersView(TransactnSetParams tp)
		{
			DataTable dt_tickers = _dbm.GetTickers(tp);
			return CreateDataViewSelectColFromTable(dt_tickers, true);
		}

		/// <summary>
		/// Changes dt itself, and both existing and new rows take defaultSelect; adding a second
		/// "Selected" column to the same table throws DuplicateNameException, so a table can pass
		/// through here only once.
		/// </summary>
		private DataView CreateDataViewSelectColFromTable(DataTable dt, bool defaultSelect)
		{
			DataColumn dc_selected = new DataColumn("Selected", typeof(Boolean));
			dc_selected.DefaultValue = defaultSelect;
			dt.Columns.Add(dc_selected);
			return new DataView(dt);
		}
	}
}
