/*
 * Wraps an Action as an ICommand that can always execute; Execute passes its parameter straight to
 * the action.
 */
using System;
using System.Windows.Input;

namespace Bridezo.BankViewUI
{
	public class CommandDelegate: System.Windows.Input.ICommand
	{
		public event EventHandler CanExecuteChanged;

		public CommandDelegate(Action<object> a)
		{
			_action = a;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			_action(parameter);
		}

		Action<Object> _action;
	}
}
