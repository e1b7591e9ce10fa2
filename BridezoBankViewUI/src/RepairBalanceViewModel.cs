/*
 * Singleton view model that holds one account and, when a balance value is written into it, passes
 * that balance to DbManager.InitializeBalance for that account. The account is set in one of two
 * ways. InitBalance marks the run as an initialization and raises the event that opens the window.
 * BalanceDataRowView looks the account up from a grid row instead. Writing BalanceInput runs the
 * repair at once, reports the outcome through FinishedBalanceRepairEvent and clears the initialize
 * flag, so _ap must already be set before that write.
 */
using log4net;
using System;
using Bridezo.BankView;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Windows;
using System.Collections.Generic;

namespace Bridezo.BankViewUI
{
	public class RepairBalanceViewModel: INotifyPropertyChanged
    {
		ILog _logger;

		AccountParams _ap;
		string _accountname;
		decimal _balanceinput;
		/// <summary>
		/// True only between InitBalance and the next RepairBalance; it selects the "Initialize" or
		/// "Repair" wording in the log and in the result message.
		/// </summary>
		bool _isBalInit;

		static RepairBalanceViewModel _theObject;
		private int _updatedRows;

		/// <summary>
		/// Creates the single shared instance on first read; the window binds to this same instance
		/// and subscribes to its events.
		/// </summary>
		public static RepairBalanceViewModel GetObject
		{
			get
			{
				if (_theObject == null)
				{
					_theObject = new RepairBalanceViewModel();
				}
				return _theObject;
			}
		}

		private RepairBalanceViewModel()
        {
			_isBalInit = false;
			_logger = LogManager.GetLogger(typeof(RepairBalanceViewModel));
		}

		public DataRowView BalanceDataRowView
		{
			set
			{
				// The row's AccountID column holds the account id; no other column of the row is
				// read.
				int acntid = Convert.ToInt32(value.Row["AccountID"]);
				_ap = BV_Manager.TheObject.GetAccountParams(acntid);
				BalanceAccountName = _ap.AccntName;
				OnPropertyChanged("BalanceDataRowView");
			}
		}

		public string BalanceAccountName
		{
			get
			{
				return _accountname;
			}
			set
			{
				_accountname = value;
				OnPropertyChanged("BalanceAccountName");
			}
		}
		
		public decimal BalanceInput
		{
			// There is no getter, so the binding can only write; each write runs the repair
			// against whatever account _ap holds at that moment.
			set
			{
				_balanceinput = value;
				_updatedRows = RepairBalance(_ap, _balanceinput);
			}
		}

		public event Action OpenBalanceRepairWindowEvent;
		public event Action<string> FinishedBalanceRepairEvent;

		/// <summary>
		/// rows must have at least one element; rows[0] receives _updatedRows as it stands once the
		/// open handlers return.
		/// </summary>
		public void InitBalance(AccountParams ap, int[] rows)
		{
			_isBalInit = true;
			_ap = ap;
			// A window closed without a balance leaves no rows updated.
			_updatedRows = 0;
			BalanceAccountName = ap.AccntName;
			// Raised without a null check, so a subscriber (the window's constructor adds one)
			// must exist before this call.
			OpenBalanceRepairWindowEvent();
			rows[0] = _updatedRows;
		}

		private int RepairBalance(AccountParams ap, decimal balance)
		{
			DbManager dbm = DbManager.TheObject;
			string accaction = (_isBalInit ? "Initialize" : "Repair");
			_logger.Info($"Trying to {accaction} Balance for {ap.AccntName} input balance={balance}");

			// get 'trsnsactn_supression' required for filtering
			string query;
			// Only the second value of the first suppression row is used as the filter query; a
			// null grid means no filter is passed.
			List<string[]> suppressgrid = Config.TransactionSuppress.GetTransactionSupressVals(ap.AccountId, TransSuprsAttribs.no_balance);
			if (suppressgrid != null)
            {
				query = suppressgrid[0][1];
            }
			else
            {
				query = null;
            }

			DateTime lsd;
			int updatedrows;

			// A result of 0 means success; lsd and updatedrows are filled by InitializeBalance.
			int result  = dbm.InitializeBalance(ap, balance, query, out lsd, out updatedrows);

			string msg = null;
			if (result == 0)
			{
				// Transaction views are refreshed only on success, so they show the new balance.
				TransactionFilterViewModel.TheObject.UpdateViews();
				msg = $"Balance {accaction} for {ap.AccntName} succeded. " +
					$"Ending Balance set to {balance}|| Last Statement Date Affected = {lsd}|| Rows Updated = {updatedrows}";
			}
			else
			{
				msg = $"Balance {accaction} for {ap.AccntName} failed";
			}
			// Also raised without a null check, so the window must already be subscribed.
			FinishedBalanceRepairEvent(msg);
			_logger.Info(msg);
			// Reset here so the next balance entered counts as a repair unless InitBalance runs
			// again.
			_isBalInit = false;
			return updatedrows;
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
    }
}
