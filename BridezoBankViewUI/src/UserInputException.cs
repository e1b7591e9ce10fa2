/*
 * Exception types for the bank view UI. UserInputException carries a message plus the brush and
 * font weight to show it with, which default to red and bold.
 */
using System;
using System.Windows.Media;
using System.Windows;

public class BankViewUIException : Exception
{
    public BankViewUIException() : base() { }
    public BankViewUIException(string s) : base(s) { }
}

public class UserInputException : BankViewUIException
{
    private SolidColorBrush _scb;
    private FontWeight _fw;

    public SolidColorBrush FontColor { get { return _scb; } set { _scb = value; } }
    public FontWeight Font_Weight { get { return _fw; } set { _fw = value; } }

    public UserInputException(string msg) : base(msg)
    { 
        FontColor = Brushes.Red; Font_Weight = FontWeights.Bold;
    }

    /// <summary>
    /// Chains to the one-argument constructor first, then overwrites its red and bold defaults with
    /// the given values.
    /// </summary>
    public UserInputException(string msg, SolidColorBrush scb, FontWeight fw):this(msg)
    {
        FontColor = scb; Font_Weight = fw;
    }
}
