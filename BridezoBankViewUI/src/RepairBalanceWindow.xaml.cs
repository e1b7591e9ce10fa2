/*
 * One window instance, hidden and shown again, bound to the shared RepairBalanceViewModel. Its
 * constructor subscribes to the view model's events, so the view model decides when the window
 * opens, and each result appears in a message box. Closing is turned into hiding so the instance
 * and its subscriptions stay alive.
 */
using log4net;
using Bridezo.BankView;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Ink;

namespace Bridezo.BankViewUI
{
	/// <summary>
	/// Interaction logic for RepairBalanceWindow.xaml
	/// </summary>
	public partial class RepairBalanceWindow: System.Windows.Window, INotifyPropertyChanged
	{
		ILog _logger;
		static RepairBalanceWindow _rbw;
		
		private RepairBalanceWindow()
		{
			this.InitializeComponent();
			_logger = LogManager.GetLogger("RepairBalanceWindow");

			this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			this.DataContext = RepairBalanceViewModel.GetObject;
			RepairBalanceViewModel rbvm = RepairBalanceViewModel.GetObject;
			rbvm.FinishedBalanceRepairEvent += BalanceRepairResultDisplay;
			// Opened modally (a window left open from a repair is hidden first, as ShowDialog needs),
			// so InitBalance reads the updated row count after the balance is entered; the window's
			// hiding ends ShowDialog.
			rbvm.OpenBalanceRepairWindowEvent += () => { _rbw?.Hide(); _rbw?.ShowDialog(); };
		}

		public static RepairBalanceWindow Get_Object
		{
			get
			{
				if (_rbw == null)
				{
					_rbw = new RepairBalanceWindow();
				}
				return _rbw;
			}
		}

		public void RepairBalance_Handler(object sender, RoutedEventArgs e)
		{
			_logger.Debug("In RepairBalanceWindow.RepairBalance_Handler()");
			// The binding updates only when called explicitly, so this is the only point where the
			// typed text reaches BalanceInput and runs the repair; text that does not convert sets
			// a validation error instead.
			textboxEnterBalance.GetBindingExpression(TextBox.TextProperty).UpdateSource();
			if (!Validation.GetHasError(textboxEnterBalance))
			{
				// The window hides only when the value was accepted.
				WindowClosing(this, new System.ComponentModel.CancelEventArgs());
			}
		}

		public void DisplayWindow()
		{
			// Show is modeless, so the caller continues while the window is open.
			_rbw?.Show();	// does not take control (or focus) away from hardcopy mode
			_rbw?.Activate();	// Brings window to focus
		}

		private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancelling the close keeps _rbw usable for the next DisplayWindow call.
			e.Cancel = true;
			_rbw.Hide();
		}

		private void BalanceRepairResultDisplay(string msg)
		{
			MessageBox.Show(msg);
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
