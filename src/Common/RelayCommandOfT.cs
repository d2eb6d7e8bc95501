/*
 * Wraps an Action<T> as a WPF command that can always run. A parameter that is not a T, including
 * null, reaches the action as default(T), and CanExecuteChanged simply forwards to
 * CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace Draberia.Common
{
    /// <summary>
    /// Command that hands its parameter, cast to T, to the action.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter is T value ? value : default(T));
    }
}
