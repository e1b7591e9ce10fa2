/*
 * Window that App opens on its own thread while a long operation runs; App's progress callback
 * writes the bar's value and the message.
 */
using System.Windows;

namespace Bridezo.BankViewUI
{
    public partial class ProgressBarWindow : Window
    {
        public ProgressBarWindow()
        {
            InitializeComponent();
        }
    }
}
