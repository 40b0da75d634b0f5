/*
 * Adapts one Action<object> to WPF's ICommand so a view can bind a command to a delegate.
 * CanExecute returns true for every parameter, so bound controls stay enabled.
 */
using System;

namespace PririTra
{
    public class DelegateCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object> _action;

        public DelegateCommand(Action<object> action)
        {
            _action = action;
        }

        public void Execute(object parameter)
        {
            _action(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}
