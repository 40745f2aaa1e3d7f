/*
 * Wraps delegates as a WPF ICommand. Execute first calls the optional confirm function and runs
 * the action only if it returns true. CanExecute is true when there is no predicate.
 */
using System;
using System.Windows.Input;


namespace WinConfiguratorWPF.Command
{
    public class CommandSync : ICommand
    {
        private readonly Func<object, bool> _confirm;

        /// <summary>
        /// Adapts a parameterless action by ignoring the command parameter; such a command is
        /// always executable and never asks for confirmation.
        /// </summary>
        public CommandSync(Action executeDelegate) : this((o) => executeDelegate(), (o) => true, null)
        {
        }

        public CommandSync(Action<object> executeDelegate, Predicate<object> canExecuteDelegate = null, Func<object, bool> confirm = null)
        {
            CanExecuteDelegate = canExecuteDelegate;
            ExecuteDelegate = executeDelegate;
            _confirm = confirm;
        }


        public Predicate<object> CanExecuteDelegate { get; }

        public Action<object> ExecuteDelegate { get; }

        public bool CanExecute(object parameter)
        {
            return CanExecuteDelegate?.Invoke(parameter) ?? true;
        }

        /// <summary>
        /// Subscribers are handed to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own input events and the command never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            var isIExecute = _confirm == null || _confirm(parameter);
            if (isIExecute) ExecuteDelegate?.Invoke(parameter);
        }
    }
}
