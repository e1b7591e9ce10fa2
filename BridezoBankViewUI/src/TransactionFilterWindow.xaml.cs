/*
 * Keeps one lazily created filter window, bound to the shared TransactionFilterViewModel, and ties
 * its visibility to the main screen's tab control. A tab change hides the window on any tab past
 * the second and shows it again on the first two, unless the user closed it. Closing is cancelled
 * and turned into a hide, with a flag so that later tab switches leave it hidden.
 */
using log4net;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Bridezo.BankViewUI
{
    /// <summary>
    /// Interaction logic for TransactionFilterWindow.xaml
    /// </summary>
    public partial class TransactionFilterWindow : Window, INotifyPropertyChanged
    {
        private ILog _logger;

        #region Private Members

        /// <summary>
        /// The only instance, created on the first read of TFW and never cleared.
        /// </summary>
        private static TransactionFilterWindow _tfw;

        /// <summary>
        /// Set when the user closes the window and cleared only by DisplayWindow.
        /// </summary>
        private bool _windowIsClosed;

        private string _curTabName;

        #endregion

        #region Public Members

        public static bool IsTFWInstantiated() => _tfw != null;

        // There should only ever be a single Instance of this type. 
        // You need to get it using the following property. 
        // This guarantees that only 1 instance of type TransactionFilterWindow can ever be instantiated
        public static TransactionFilterWindow TFW 
        {
            get 
            {
                if (_tfw == null) 
                {
                    _tfw = new TransactionFilterWindow();
                }

                return _tfw;
            }
        }
        #endregion

        #region ctor & Properties & Methods

        private TransactionFilterWindow()
        {
            _logger = LogManager.GetLogger(nameof(TransactionFilterWindow));

            InitializeComponent();
            DataContext = TransactionFilterViewModel.TheObject;

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public string TabName {
            get => _curTabName; 
            
            set 
            {
                _curTabName = value;
                this.OnPropertyChanged(nameof(TabName));
            }
        }
        public void TabWindowTabChangeHandler(object sender, SelectionChangedEventArgs args)
        {
            // Assumes the sender is a TabControl whose items are TabItems; otherwise the casts
            // throw.
            TabItem selectedTabItem = (TabItem)((TabControl)sender).SelectedItem;

            TabName = selectedTabItem.Name;

            // The index value is zero based: We are looking for the 3rd tab, which is actually index value 2!
            if (((TabControl)sender).SelectedIndex > 1)
            {
                // An index greater than one means the third tab or later, so index 2 hides the
                // window.
                _tfw?.Hide();
                return;
            }

            // A window the user closed stays hidden until DisplayWindow is called directly.
            if (_windowIsClosed == false)
            {
                DisplayWindow();
            }
        }

        public void DisplayWindow()
        {
            _tfw?.Show();
            _tfw?.Activate();

            _windowIsClosed = false;
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the instance alive, because WPF cannot show a window again once it
            // has closed.
            e.Cancel = true;
            _tfw.Hide();
            _windowIsClosed = true; // We'll use this when switching between tabs.
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
