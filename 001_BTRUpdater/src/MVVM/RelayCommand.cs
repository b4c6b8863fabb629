/*
 * Wraps delegates as a WPF ICommand so view models can bind buttons and menu items to methods.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace BTRUpdater.MVVM
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            this.execute = execute;
            this.canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // Without a predicate the command is always enabled.
            return this.canExecute == null || this.canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwarding to RequerySuggested makes WPF re-query CanExecute on its own input and
            // focus changes, so no manual raise is needed.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // Does not check CanExecute first.
            execute(parameter);
        }
    }
}
