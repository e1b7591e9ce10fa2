/*
 * Window that shows and edits starting share balances in a grid bound to the shared
 * StartingShareBalanceViewModel. GetSSBWindow creates a single instance lazily and returns it on
 * every later call. The Save button's Command runs the view model's SaveSSBdvCMD, and its Click
 * runs SaveSSBData.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bridezo.BankViewUI
{
    /// <summary>
    /// Interaction logic for StartingShareBalanceWindow.xaml
    /// </summary>
    public partial class StartingShareBalanceWindow : Window
    {
        private static StartingShareBalanceWindow _ssbWindow;

        private StartingShareBalanceWindow()
        {
            InitializeComponent();
            
            // The DataContext is the view model's single instance, so the grid always shows the
            // same loaded DataView.
            DataContext = StartingShareBalanceViewModel.TheObject;
        }

        public static StartingShareBalanceWindow GetSSBWindow
        {
            get { return _ssbWindow != null ? _ssbWindow : _ssbWindow = new StartingShareBalanceWindow(); }
        }

        /// <summary>
        /// Runs on the Save button's Click event, in addition to the button's Command binding.
        /// </summary>
        public void SaveSSBData(object sender, RoutedEventArgs args)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(dgtcSBB); i++)
            {
                Visual childVisual = (Visual)VisualTreeHelper.GetChild(dgtcSBB, i);
                Type type = childVisual.GetType();
                if (type == typeof(TextBox))
                {
                    if (((TextBox)childVisual).Name == "textboxSSB")
                    {
                    }
                }
            }
        }
    }
}
