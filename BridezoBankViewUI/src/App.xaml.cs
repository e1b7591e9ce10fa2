/*
 * Sets up logging and process-wide exception traps, then wires events from the singleton view
 * models and manager to UI handlers and opens the tab window as the main window. Long operations
 * raise a begin event that carries a SynchronousProgress. The handler opens a progress window on
 * its own STA thread with its own dispatcher and subscribes to the reports, and the matching end
 * event closes that window. The field _pbw is shared across threads: the progress thread sets it
 * and clears it, and the UI thread polls it. On exit, manager cleanup runs before log4net shuts
 * down.
 */
using Bridezo.BankView;
using Bridezo.BankViewSupplemental;
using log4net;
using log4net.Config;
using System;
using System.Configuration;
using System.Threading;
using System.Windows;

namespace Bridezo.BankViewUI
{

	public partial class App : Application
	{
		// log4net logger
		private ILog _logger;
		// Needed to work with background thread used to open Progress Bar Window (PBW) when processing
		// transactions
		// Progress Bar window variables
		private ProgressBarWindow _pbw;
		/// <summary>
		/// Last positive progress value reported, so a report with zero or less leaves the bar
		/// where it was.
		/// </summary>
		private double _progressValue;
		/// <summary>
		/// Last non-empty message reported, so a report with an empty message keeps the previous
		/// text.
		/// </summary>
		private string _progressMessage;
		/// <summary>
		/// Hosts the progress window's dispatcher loop. It is a background thread, so it does not
		/// keep the process alive.
		/// </summary>
		private Thread _pbwthread;
		/// <summary>
		/// Milliseconds slept after each progress update and before closing the window. It is set
		/// to 2000 in StartupAction.
		/// </summary>
		private int _pbwSleepTime;

		private TransactionFilterViewModel _tfvm;
		private TabWindow _tabwindow;   // MainWindow for this application
		private RepairBalanceWindow _rbw;

		/// <summary>
		/// Handler launching when progrem is starting. Minimal startup actions executed here The Application StartUp actions 
		/// executed in the AppStartUp method.
		/// </summary>
		/// 
		protected override void OnStartup(StartupEventArgs e)
		{
			// Logging must be configured first, because every later step and the catch block write
			// through _logger.
			try
			{
				string progDataFolder = ConfigurationManager.AppSettings["ProgramDataFolder"];
				// The folder setting is joined to the file name with no separator, so it needs a
				// trailing backslash. Environment variables in it, such as %APPDATA%, are
				// expanded. The path must be in GlobalContext before XmlConfigurator.Configure
				// reads the log4net configuration.
				GlobalContext.Properties["LogFile"] = Environment.ExpandEnvironmentVariables(progDataFolder + "BankView.log");
				XmlConfigurator.Configure();
				_logger = LogManager.GetLogger(typeof(App));

				//Before AppStartUp()
				_logger.Info("In App.OnStartup()");

				// Catches exceptions from any thread, not only the UI dispatcher.
				AppDomain.CurrentDomain.UnhandledException +=
					(s, ex) => { GeneralExceptionHandler(s, ex); };

				// UI-thread exceptions arrive here first. Marking them handled keeps them from
				// reaching the AppDomain handler.
				DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(DispUnhandledExceptionHandler);

				// The base call raises the Startup event, which App.xaml routes to AppStartUp.
				base.OnStartup(e);
			}
			catch (Exception ex)
			{
				// The failure may come before the logger was taken.
				_logger = _logger ?? LogManager.GetLogger(typeof(App));
				_logger.Fatal("Cannot Load Application");
				_logger.Fatal(ex.Message);
				_logger.Fatal(ex.StackTrace);
				if (ex.InnerException != null)
				{
					_logger.Fatal("\n\nInner Exception Data:");
					_logger.Fatal(ex.InnerException.Message);
					_logger.Fatal(ex.InnerException.StackTrace);
				}
				MessageBox.Show("Applicaion Cannot Load. See Log File for Details\nPress OK to End");
				// Ends the process at once with code -1, so the Exit event and AppExitHandler
				// never run.
				Environment.Exit(-1);
			}
		}

		// Main Application Startup
		private void AppStartUp(object sender, StartupEventArgs e)
		{
			_logger.Debug("In AppStartUp");
			_progressValue = 0;
			StartupAction();
		}

		//-----------------------------------------------------------------------
		/// <summary>
		/// Actions to be taken on start up
		/// </summary>
		private void StartupAction()
		{

			// Data and log files are prepared before any view model singleton is touched.
			InitApp.TheObject.ManageDefaultDataFiles();
			InitApp.TheObject.ManageLogFiles();

			_tfvm = TransactionFilterViewModel.TheObject;
			// Transaction reads and account entry (see avm below) share these handlers, so both
			// drive the single window held in _pbw.
			_tfvm.TransactionReadBeginEvent += BeginProgressReportHandler;
			_tfvm.TransactionReadCompletedEvent += EndProgessReportHandler;
			_tfvm.OFXFileReadRequestEvent += OfxFileRequestHandler;
			_tfvm.DisplayMessageEvent += VMMessageHandler;

			BV_Manager man = BV_Manager.TheObject;
			// Forwards the account and row indexes to InitBalanceHandler, which moves the work
			// onto the UI thread.
			man.BVM_InitBalanceEvent += (AccountParams x, int[] y) => { InitBalanceHandler(x, y); };
			man.BVM_DisplayMessageEvent += VMMessageHandler;

			AccountsViewModel avm = AccountsViewModel.TheObject;
			avm.BeginAccountEntryEvent += BeginProgressReportHandler;
			avm.EndAccountEntryEvent += EndProgessReportHandler;
			avm.DisplayMessageEvent += VMMessageHandler;

			_pbwSleepTime = 2000;

			// The App class does not have a MainWindow (property is null). This is the window that opens first
			// and serves as the basis for the calculation of ActualWidth, ActualHeight. Needed because tab window size is
			// bound to the MainWindow
			LaunchTabWindow();
			_rbw = RepairBalanceWindow.Get_Object;
		}


		private void LaunchTabWindow()
		{
			_tabwindow = new TabWindow();
			MainWindow = _tabwindow;
			_tabwindow.Show();
		}

		/// <summary>
		/// Mostly for logging
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		/// <remarks>
		/// Note that this works regardless of the shutdown "Mode". App.xaml sets
		/// ShutdownMode.OnMainWindowClose: the Repair Balance and Control Panel windows only hide
		/// when closed, so the last window never closes.
		/// </remarks>
		private void AppExitHandler(object sender, ExitEventArgs args)
		{
			// List of Calls to BV_Manger to clean and/or save data
			BV_Manager.TheObject.Cleanup();

			//After Main.Window.OnExit()
			_logger.Info("App Closed");
			// Flushes and closes the appenders. It comes last so that "App Closed" is written.
			LogManager.Shutdown();
		}

		/// <summary>
		/// Trapping uncaught dispatcher exceptions. Generally unrecoverable just shut the program down.
		/// </summary>
		/// 
		private void DispUnhandledExceptionHandler(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			MessageBox.Show($"Unhandled Exception:\nThe Application will close when OK is pushed\n\nSee log file for details");
			_logger.Fatal(e.Exception.Message + Environment.NewLine + e.Exception.StackTrace);
			if (e.Exception.InnerException != null)
				_logger.Fatal(e.Exception.InnerException.Message + Environment.NewLine + e.Exception.InnerException.StackTrace);
			// Marking the exception handled stops the process from crashing. Shutdown then takes
			// the normal exit path, which raises Exit and runs AppExitHandler cleanup.
			e.Handled = true;
			Shutdown();
		}

		/// <summary>
		/// For AppDomain.CurrentDomain.UnhandledException
		/// have to manually close app
		/// </summary>
		private void GeneralExceptionHandler(object sender, UnhandledExceptionEventArgs ex)
		{
			string msg = "AppDomain UnhandledException";
			MessageBox.Show(msg);
			_logger.Fatal(msg);
			_logger.Fatal(((Exception)ex.ExceptionObject).Message);
			_logger.Fatal(((Exception)ex.ExceptionObject).StackTrace);
			if (((Exception)ex.ExceptionObject).InnerException != null)
			{
				_logger.Fatal(((Exception)ex.ExceptionObject).InnerException.Message);
				_logger.Fatal(((Exception)ex.ExceptionObject).InnerException.StackTrace);
			}
			Shutdown();
		}

		// Pops a message box with msg in the VM
		private void VMMessageHandler(string msg, string title)
		{
			MessageBox.Show(msg, title);
		}

		private void InitBalanceHandler(AccountParams ap, int[] rows)
		{
			// The event may be raised off the UI thread. Invoke blocks the raiser until
			// InitBalance has finished on the UI thread.
			Dispatcher.Invoke(() => { RepairBalanceViewModel.GetObject.InitBalance(ap, rows); });
		}


		//-----------------------------------------------------------------------
		/// <summary>
		/// Open ProgressBarWindow (PBW), which will display progress as transactions as being processed
		/// have to run object in another thread like this:
		/// http://stackoverflow.com/questions/6580973/wpf-show-innner-window-dlg-inside-an-mvvm-pattern
		/// </summary>

		private void OpenPBW()
		{
			_logger.Debug("In OpenPBW");
			// -1 marks that there is no tab window, and the progress window is then centered on
			// screen instead.
			double left = (_tabwindow == null) ? -1 : _tabwindow.Left;
			double top = (_tabwindow == null) ? -1 : _tabwindow.Top;
			_progressValue = 0;
			// The window gets its own thread and dispatcher, so it keeps repainting while the UI
			// thread is busy with the long operation.
			_pbwthread = new Thread(() =>
			{
				// First create a window and run it
				_pbw = new ProgressBarWindow();
				if ((left != -1) && (top != -1))
				{
					_pbw.WindowStartupLocation = WindowStartupLocation.Manual;
					_pbw.Left = left;
					_pbw.Top = top;
				}
				else
					_pbw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				_pbw.Topmost = false;
				_pbw.Show();
				// Shutting down this dispatcher when the window closes lets Dispatcher.Run return,
				// so the thread can end.
				_pbw.Closed += (x, y) => { _pbw.Dispatcher.InvokeShutdown(); };
				System.Windows.Threading.Dispatcher.Run();
			});
			_pbwthread.Name = "pbw_thread";
			// WPF windows must be created on an STA thread.
			_pbwthread.SetApartmentState(ApartmentState.STA);
			_pbwthread.IsBackground = true;
			_pbwthread.Start();

			// Need to wait until window is actually ready
			while (_pbw == null)
			{
				// Spins until the new thread assigns _pbw. That happens at construction, before
				// Show, so later Invoke calls on its Dispatcher have a target.
				Thread.Yield();
			}
			_logger.Debug($"Opened PBW on thread id = {_pbwthread.ManagedThreadId}");
		}
		//-----------------------------------------------------------------------
		/// <summary>
		/// Close ProgressBarWindow
		/// </summary>
		///

		private void ClosePBW()
		{
			ClosePBW(null);
		}

		/// <summary>
		/// Allows an action to take place before closing PBW
		/// </summary>
		/// <param name="act"></param>
		private void ClosePBW(System.Action act)
		{
			_logger.Debug("In ClosePBW");
			// _pbw is null when no window is open, so closing is then a no-op.
			if (_pbw != null)
			{
				if (act != null)
				{
					// The action runs on the calling thread before the close is queued.
					act();
				}
				// Invoke blocks the caller. ApplicationIdle priority lets pending progress updates
				// render first, and the sleep then keeps the final message visible for 2 seconds
				// before the window closes and _pbw is cleared on the progress thread.
				_pbw.Dispatcher.Invoke(() =>
				{
					_logger.Debug($"Closing PBW on thread id = {Thread.CurrentThread.ManagedThreadId}");
					Thread.Sleep(_pbwSleepTime);
					_pbw.Close();
					_pbw = null;
				}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
			}
		}

		// Launches PBW when processing transactions
		private void BeginProgressReportHandler(SynchronousProgress<Tuple<double, string>> progress)
		{
			OpenPBW();
			// Each begin adds this callback to the progress object it was handed.
			progress.ProgressChanged += ProgressReportCallback;
		}

		private void EndProgessReportHandler()
		{
			ClosePBW();
		}

		//-----------------------------------------------------------------------
		/// <summary>
		/// Handler for Request to open OFX file for loading. File passed (in param) is obtained from file open dialog.
		/// </summary>
		/// <param name="param"></param>
		/// 
		private void OfxFileRequestHandler(object param)
		{
			string fileName = (string)param;
			// Configure %programfiles% standard file open dialog box  
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
			{
				InitialDirectory = _tfvm.GetFileLoadDirectory(),
				Filter = "OFX Files|*.xml;*.ofx;*.qfx",
				Multiselect = false
			};
			if (dialog.ShowDialog() == true)
			{
				// The file is handed to the view model before its folder is saved.
				TransactionFilterViewModel.TheObject.ReadOFXFilePreProcess(dialog.FileName);
				System.IO.FileInfo fi = new System.IO.FileInfo(dialog.FileName);
				// Stores the chosen file's folder under OfxFileDirectory.
				Config.AppSettings[AppElems.OfxFileDirectory] = fi.DirectoryName;
			}
			else
			{
				// Cancelling the dialog also ends here, because ShowDialog returns false.
				string msg = $"File Dialog Failed to Load";
				MessageBox.Show(msg);
				_logger.Info(msg);
			}
		}
		//-----------------------------------------------------------------------
		/// <summary>
		/// Different thread Ok due to a synchronous callback from Progress<>
		/// SynchronousProgress meets requirement
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="t"></param>

		private void ProgressReportCallback(object sender, Tuple<double, string> t)
		{
			// For example, (0.4, "") moves the bar to 0.4 and keeps the old message, while (0,
			// "Done") keeps the bar and changes the message.
			if (t.Item1 > 0)
				_progressValue = t.Item1;
			if (!string.IsNullOrEmpty(t.Item2))
				_progressMessage = t.Item2;

			// Send priority together with Invoke blocks the reporting thread through both the
			// update and the sleep, so each report holds up the work for about 2 seconds.
			_pbw.Dispatcher.Invoke(() =>
			{
				_pbw.prgsbrTrnsLd.Value = _progressValue;
				_pbw.txtblkTrnsLd.Text = _progressMessage;
				_logger.Info(_progressMessage);
				Thread.Sleep(_pbwSleepTime);
			},System.Windows.Threading.DispatcherPriority.Send);
		}
	}
}
