/*
 * Adapts two delegates to WPF's ICommand so a view model can bind a control to an action. WPF
 * re-evaluates CanExecute whenever CommandManager raises RequerySuggested, which happens on input
 * and focus changes. No other code here raises the event.
 */
using System;
using System.Windows.Input;

namespace driver_config_common.MVVM
{
    /// <summary>
    /// Command that runs its action with the command parameter, while its predicate allows it.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // A null predicate means the command is always enabled.
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            // Runs without consulting the predicate; a bound WPF control asks CanExecute before
            // invoking.
            execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers go onto the static CommandManager event instead of a field of this command.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
